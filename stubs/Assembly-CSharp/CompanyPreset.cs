// Stand-in for the game's CompanyPreset: only what the plug-in uses.
using UnityEngine;
public class CompanyPreset : ScriptableObject { }
