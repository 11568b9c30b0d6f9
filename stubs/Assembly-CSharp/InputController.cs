// Stand-in for the game's InputController: only the members the plug-in uses.
using UnityEngine;
public class InputController : MonoBehaviour
{
    public static InputController Instance;
    public bool mouseInputMode;
    private void Update() { }
}
