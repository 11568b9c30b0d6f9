// Stand-in for the game's AIGoalPreset: only the members the plug-in uses.
using UnityEngine;
public class AIGoalPreset : ScriptableObject { }
