// Stand-in for the game's MapController: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class MapController : MonoBehaviour
{
    public static MapController Instance;
    public MapRoute playerRoute;
    public List<MapButtonController> buttons = new();
    public void PlotPlayerRoute(NewNode newDestination, bool updateUI, NewGameLocation newDestinationLocation) { }
    public void CentreOnNodeCoordinate(Vector3 nodeCoord, bool instant, bool showPointer) { }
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
