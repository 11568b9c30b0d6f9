// Stand-in for the game's ComputerLogin (a cruncher's login app): only the members the plug-in uses.
using System.Linq;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class ComputerLogin : MonoBehaviour
{
    public bool correct;
    public bool inputCodeActive;
    public ComputerOSMultiSelect loginSelection;
    // Right when the digits typed are the selected user's passcode.
    public void SubmitCode()
    {
        var code = loginSelection?.selected?.option?.human?.passcode;
        correct = code != null && inputCode != null && inputCode.SequenceEqual(code.GetDigits());
    }
    public void OnNewUserSelected() { }
    public List<int> inputCode;
    public void OnInputCode(List<int> code, float delay) { inputCode = code; inputCodeActive = true; }
}
