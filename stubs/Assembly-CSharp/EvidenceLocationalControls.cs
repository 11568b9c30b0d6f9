// Stand-in for the game's EvidenceLocationalControls (a place card's map buttons): only the members the plug-in uses.
using UnityEngine;
public class EvidenceLocationalControls : MonoBehaviour
{
    public InfoWindow parentWindow;
    public void OnPlotRoute() { }
    // Auto travel follows the route plotted, if there is one.
    public void OnFastTravel() { var r = MapController.Instance?.playerRoute; if (r != null) Player.Instance?.ExecuteAutoTravel(r.end, false); }
    public void OnLocateOnMap() { }
    public void OnNewRoutePlotted() { }
}
