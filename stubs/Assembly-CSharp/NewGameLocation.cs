// Stand-in for the game's NewGameLocation (a place: address or street): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class NewGameLocation : MonoBehaviour
{
    public NewBuilding building;
    public NewAddress thisAsAddress;
    public StreetController thisAsStreet;
    public List<NewRoom> rooms = new List<NewRoom>();
    public List<NewNode.NodeAccess> entrances = new List<NewNode.NodeAccess>();
    public List<NewNode> nodes = new List<NewNode>();
    public NewNode anchorNode;
    public NewNode.NodeAccess GetMainEntrance() => entrances.Count > 0 ? entrances[0] : null;
}
