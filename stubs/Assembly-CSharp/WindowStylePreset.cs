// Stand-in for the game's WindowStylePreset (how a window looks and what buttons it has): only the members the plug-in uses.
using UnityEngine;
public class WindowStylePreset : ScriptableObject
{
    public bool pinnable;
}
