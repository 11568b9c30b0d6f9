// Stand-in for the game's GenerationController: only the members the plug-in uses.
using UnityEngine;
public class GenerationController : MonoBehaviour
{
    public static GenerationController Instance;
    public void UpdateGeometryFloor(NewFloor editFloor, string debug) { }
}
