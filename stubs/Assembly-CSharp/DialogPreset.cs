// Stand-in for the game's DialogPreset (a dialog option): only what the plug-in uses.
using UnityEngine;
public class DialogPreset : ScriptableObject { }
