// Stand-in for the game's AudioEvent (a sound event preset): only what the plug-in uses.
using UnityEngine;
public class AudioEvent : ScriptableObject { }
