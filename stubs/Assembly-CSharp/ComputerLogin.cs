// Stand-in for the game's ComputerLogin (a cruncher's login app): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class ComputerLogin : MonoBehaviour
{
    public bool correct;
    public bool inputCodeActive;
    public ComputerOSMultiSelect loginSelection;
    public void SubmitCode() { }
    public void OnNewUserSelected() { }
    public List<int> inputCode;
    public void OnInputCode(List<int> code, float delay) { inputCode = code; inputCodeActive = true; }
}
