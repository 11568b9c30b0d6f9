// Stand-in for the game's NewDoor: only the members the plug-in uses.
using UnityEngine;
public class NewDoor : MonoBehaviour
{
    public bool isLocked;
    public NewWall wall;
}
