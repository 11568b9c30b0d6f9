// Stand-in for the game's SyncDiskPreset (a sync disk sold in shops): only its type is used.
using UnityEngine;
public class SyncDiskPreset : ScriptableObject
{
}
