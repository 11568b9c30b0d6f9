// Stand-in for the game's map button (one place on the map): only the members the plug-in uses.
using UnityEngine;
public class MapButtonController : MonoBehaviour
{
    public NewGameLocation gameLocation;
}
