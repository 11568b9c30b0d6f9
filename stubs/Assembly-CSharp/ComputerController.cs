// Stand-in for the game's ComputerController (a cruncher's screen): only the members the plug-in uses.
using UnityEngine;
public class ComputerController : MonoBehaviour
{
    public Human loggedInAs;
    public void UpdateCursor() { }
    public void OnClickOnOSElement() { }
    public void SetComputerApp() { }
    public void OnAppLoaded() { }
    public void OnAppExit() { }
}
