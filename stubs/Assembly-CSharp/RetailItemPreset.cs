// Stand-in for the game's RetailItemPreset (how an item is sold): only the members the plug-in uses.
using UnityEngine;
public class RetailItemPreset : ScriptableObject
{
    public enum MenuCategory { none, food, Value }
    public enum DesireCategory { none, food }
    public MenuCategory menuCategory;
    public DesireCategory desireCategory;
}
