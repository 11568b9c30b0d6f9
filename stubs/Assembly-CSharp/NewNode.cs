// Stand-in for the game's NewNode (one square of the walkable grid): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class NewNode : Il2CppSystem.Object
{
    public class NodeAccess : Il2CppSystem.Object { public NewNode fromNode; public NewNode toNode; }
    public NewGameLocation gameLocation;
    public bool noAccess;
    public Vector3 nodeCoord;
    public Vector3 position;
    public List<Vector3> walkableNodeSpace = new List<Vector3>();
    public List<Interactable> interactables = new List<Interactable>();
}
