// Stand-in for the game's FurnitureClass: only the members the plug-in uses.
using UnityEngine;
public class FurnitureClass : ScriptableObject
{
    public Vector2 objectSize;
}
