// Stand-in for the game's InterfaceControls: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class InterfaceControls : MonoBehaviour
{
    public static InterfaceControls Instance;
    public RectTransform hudCanvasRect;
    public List<IconConfig> iconReference = new();
    public enum Icon { custom, person, Telephone }
    public class IconConfig : Il2CppSystem.Object
    {
        public Icon iconType;
        public Sprite sprite;
    }
}
