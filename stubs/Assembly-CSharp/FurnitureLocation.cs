// Stand-in for the game's FurnitureLocation (a placed piece of furniture): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class FurnitureLocation : Il2CppSystem.Object
{
    public int id;
    public FurniturePreset furniture;
    public GameObject spawnedObject;
    public List<Interactable> integratedInteractables = new();
    public List<Interactable> spawnedInteractables = new();
}
