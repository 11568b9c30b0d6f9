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
    public System.Collections.Generic.List<FurniturePreset> listed = new();
    // Lists the furniture that can be bought.
    public void UpdateListDisplay()
    {
        listed.Clear();
        var all = Toolbox.Instance?.allFurniture;
        for (int i = 0; all != null && i < all.Count; i++) if (all[i] != null && all[i].purchasable) listed.Add(all[i]);
    }
    public void SetSelected() { }
    public void SetTabState(int newState) { tabState = (TabState)newState; }
}
