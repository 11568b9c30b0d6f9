// Stand-in for the game's PlayerApartmentController (decor and furniture placement): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class PlayerApartmentController : MonoBehaviour
{
    public class FurniturePlacement : Il2CppSystem.Object { public FurniturePreset preset; public int angle; public List<NewNode> coversNodes = new List<NewNode>(); }
    public bool furniturePlacementMode;
    public bool isPlacementValid;
    public FurniturePlacement furnPlacement;
    public NewNode placementNode;
    public NewRoom furnPlacementRoom;
    public List<Material> cloneMaterials = new List<Material>();
    public Color placementValidLerpColour;
    public void Update() { }
}
