// Stand-in for the game's EvidencePreset: only what the plug-in uses.
using UnityEngine;
public class EvidencePreset : ScriptableObject { }
