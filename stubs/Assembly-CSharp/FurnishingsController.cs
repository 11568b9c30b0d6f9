// Stand-in for the game's FurnishingsController (the furniture list): only the members the plug-in uses.
using TMPro;
using UnityEngine;
public class FurnishingsController : MonoBehaviour
{
    public enum TabState { all, owned }
    public TMP_InputField searchInputField;
    public WindowContentController wcc;
    public TabState tabState;
    public bool isSetup;
    private void OnEnable() { }
    private void OnDisable() { }
    public void UpdateListDisplay() { }
    public void SetSelected() { }
    public void SetTabState(int newState) { tabState = (TabState)newState; }
}
