// Stand-in for the game's EvidenceLocationalControls (a place card's map buttons): only the members the plug-in uses.
using UnityEngine;
public class EvidenceLocationalControls : MonoBehaviour
{
    public InfoWindow parentWindow;
    public void OnPlotRoute() { }
    public void OnFastTravel() { }
    public void OnLocateOnMap() { }
    public void OnNewRoutePlotted() { }
}
