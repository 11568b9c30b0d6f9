// Stand-in for the game's BuildingPreset: only what the plug-in uses.
using UnityEngine;
public class BuildingPreset : ScriptableObject { }
