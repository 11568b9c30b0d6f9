// Stand-in for the game's InteractablePreset: only the members the plug-in uses.
using UnityEngine;
public class InteractablePreset : ScriptableObject
{
    public GameObject prefab;
    public bool allowInApartmentShop;
    public bool allowInApartmentStorage;
    public bool spawnable;
    public bool readingEnabled;
    public RetailItemPreset retailItem;
    public class InteractionAction : Il2CppSystem.Object
    {
        public string interactionName;
    }
}
