// Stand-in for the game's BioScreenController (the location screen): only the members the plug-in uses.
using UnityEngine;
public class BioScreenController : MonoBehaviour
{
    public ButtonController editDecorButton;
    public void UpdateDecorEditButton() { }
    public void DecorEditButton() { }
}
