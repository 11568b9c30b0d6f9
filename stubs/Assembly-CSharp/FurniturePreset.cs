// Stand-in for the game's FurniturePreset: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class FurniturePreset : ScriptableObject
{
    public class SubObject : Il2CppSystem.Object
    {
        public string parent;
        public InteractablePreset preset;
        public Vector3 localPos;
    }
    public bool purchasable;
    public List<FurnitureClass> classes = new();
    public List<SubObject> subObjects = new();
}
