// Stand-in for the game's MurderPreset: only the members the plug-in uses.
using UnityEngine;
public class MurderPreset : ScriptableObject
{
    public float minimumTimeBetweenMurders;
    public float kidnapperTimeUntilKill;
}
