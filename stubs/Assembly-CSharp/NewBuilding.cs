// Stand-in for the game's NewBuilding: only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class NewBuilding : MonoBehaviour
{
    public int buildingID;
    public bool isPlayerEditedName;
    public BuildingPreset preset;
    public Dictionary<int, NewFloor> floors = new Dictionary<int, NewFloor>();
    public StreetController street;
    public NewWall mainEntrance;
    public CityTile cityTile;
    public List<TelephoneController.PhoneCall> callLog = new List<TelephoneController.PhoneCall>();
}
