// Stand-in for the game's KeypadController: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class KeypadController : MonoBehaviour
{
    public bool isTelephone;
    public bool inputCodeActive;
    public bool correct;
    public InfoWindow parentWindow;
    private void OnEnable() { }
    public void SubmitCode() { }
    public List<int> inputCode;
    public void OnInputCode(List<int> code) { inputCode = code; inputCodeActive = true; }
}
