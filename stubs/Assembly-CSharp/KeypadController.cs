// Stand-in for the game's KeypadController: only the members the plug-in uses.
using System.Linq;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class KeypadController : MonoBehaviour
{
    public bool isTelephone;
    public bool inputCodeActive;
    public bool correct;
    public InfoWindow parentWindow;
    private void OnEnable() { }
    // Right when the digits typed are those of the code behind the thing the window was opened for.
    public void SubmitCode()
    {
        var code = parentWindow?.passedInteractable?.GetPasswordSource();
        correct = code != null && inputCode != null && inputCode.SequenceEqual(code.GetDigits());
    }
    public List<int> inputCode;
    public void OnInputCode(List<int> code) { inputCode = code; inputCodeActive = true; }
}
