// Stand-in for the game's AddressPreset: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class AddressPreset : ScriptableObject
{
    public bool needsPassword;
    public int maxInstances;
    public List<BuildingPreset> limitToBuildings = new();
}
