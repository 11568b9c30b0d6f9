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
    public System.Collections.Generic.List<InteractablePreset> listed = new();
    // Lists the items the shop may place: allowed in the shop and spawnable.
    public void UpdateListDisplay()
    {
        listed.Clear();
        var all = Toolbox.Instance?.objectPresetDictionary;
        if (all != null) foreach (var kv in all) if (kv.Value != null && kv.Value.allowInApartmentShop && kv.Value.spawnable) listed.Add(kv.Value);
    }
    public void PlaceObject() { }
    public void SetTabState(int newState) { tabState = (TabState)newState; }
}
