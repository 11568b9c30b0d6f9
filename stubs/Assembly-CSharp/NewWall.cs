// Stand-in for the game's NewWall: only the members the plug-in uses.
using UnityEngine;
public class NewWall : MonoBehaviour
{
    public NewNode node;
    public NewWall otherWall;
}
