// Stand-in for the game's ViewportMouseOver (whether the mouse is over a view): only the members the plug-in uses.
using UnityEngine;
public class ViewportMouseOver : MonoBehaviour
{
    public bool isOver;
}
