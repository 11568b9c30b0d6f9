// Stand-in for the game's PasscodesEntryController (one row of the passcodes list): only the members the plug-in uses.
using UnityEngine;
public class PasscodesEntryController : MonoBehaviour
{
    public GameplayController.Passcode passcode;
    public Human human;
    public NewAddress address;
    public NewRoom room;
    public Interactable interactable;
}
