// Stand-in for the game's RoomClassPreset (a kind of room): only the members the plug-in uses.
using UnityEngine;
public class RoomClassPreset : ScriptableObject
{
    public string presetName;
}
