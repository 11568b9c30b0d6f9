// Stand-in for the game's MapController: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class MapController : MonoBehaviour
{
    public static MapController Instance;
    public MapRoute playerRoute;
    public List<MapButtonController> buttons = new();
    // A route is found to a node that the path finder has on its map, else there is none.
    public void PlotPlayerRoute(NewNode newDestination, bool updateUI, NewGameLocation newDestinationLocation)
        => playerRoute = newDestination != null && PathFinder.Instance != null && PathFinder.Instance.nodeMap.ContainsValue(newDestination)
            ? new MapRoute { end = newDestination, destination = newDestinationLocation } : null;
    public Vector3 centredOn;
    public void CentreOnNodeCoordinate(Vector3 nodeCoord, bool instant, bool showPointer) { centredOn = nodeCoord; }
    public class MapRoute : Il2CppSystem.Object
    {
        public NewNode end;
        public NewGameLocation destination;
        public PathData pathData;
        public int routeCursor;
        public NewGameLocation GetDestinationLocation() => destination;
    }
    public class PathData : Il2CppSystem.Object
    {
        public List<NewNode.NodeAccess> accessList = new();
    }
}
