// Stand-in for the game's DecorController (the decor list): only the members the plug-in uses.
using TMPro;
using UnityEngine;
public class DecorController : MonoBehaviour
{
    public enum DecorType { wallpaper, floor, ceiling }
    public TMP_InputField searchInputField;
    public WindowContentController wcc;
    public DecorType decorType;
    public bool isSetup;
    private void OnEnable() { }
    private void OnDisable() { }
    private void OnDestroy() { }
    public void SetSelected() { }
    public void SetDecorType(int newType) { decorType = (DecorType)newType; }
}
