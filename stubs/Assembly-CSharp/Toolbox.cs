// Stand-in for the game's Toolbox (game-wide lookups and helpers): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class Toolbox : MonoBehaviour
{
    public static Toolbox Instance;
    public Dictionary<Il2CppSystem.Type, Dictionary<string, Il2CppSystem.Object>> resourcesCache = new Dictionary<Il2CppSystem.Type, Dictionary<string, Il2CppSystem.Object>>();
    public Dictionary<RoomClassPreset, List<FurniturePreset>> furnitureRoomTypeRef = new Dictionary<RoomClassPreset, List<FurniturePreset>>();
    public List<FurniturePreset> allFurniture = new List<FurniturePreset>();
    public Dictionary<string, InteractablePreset> objectPresetDictionary = new Dictionary<string, InteractablePreset>();
    public List<AddressPreset> allAddressPresets = new List<AddressPreset>();
    public Vector2 RotateVector2CW(Vector2 v, float degrees)
    {
        double r = -degrees * System.Math.PI / 180.0, c = System.Math.Cos(r), s = System.Math.Sin(r);
        return new Vector2((float)(v.x * c - v.y * s), (float)(v.x * s + v.y * c));
    }
}
