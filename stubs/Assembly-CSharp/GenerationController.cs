// Stand-in for the game's GenerationController: only the members the plug-in uses.
using UnityEngine;
public class GenerationController : MonoBehaviour
{
    public static GenerationController Instance;
    public System.Collections.Generic.List<NewFloor> updatedFloors = new();
    public void UpdateGeometryFloor(NewFloor editFloor, string debug) { updatedFloors.Add(editFloor); }
}
