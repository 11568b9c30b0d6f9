// Stand-in for the game's NewTile (a tile of the city grid): only the members the plug-in uses.
using UnityEngine;
public class NewTile : MonoBehaviour
{
    public StreetController streetController;
}
