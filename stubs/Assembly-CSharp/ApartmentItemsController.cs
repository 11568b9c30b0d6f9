// Stand-in for the game's ApartmentItemsController (the decor items list): only the members the plug-in uses.
using TMPro;
using UnityEngine;
public class ApartmentItemsController : MonoBehaviour
{
    public enum TabState { all, storage }
    public TMP_InputField searchInputField;
    public WindowContentController wcc;
    public TabState tabState;
    public bool isSetup;
    private void OnEnable() { }
    private void OnDisable() { }
    public void UpdateListDisplay() { }
    public void PlaceObject() { }
    public void SetTabState(int newState) { tabState = (TabState)newState; }
}
