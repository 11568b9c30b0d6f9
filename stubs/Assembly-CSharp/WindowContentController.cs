// Stand-in for the game's WindowContentController (the pages of a window): only the members the plug-in uses.
using UnityEngine;
public class WindowContentController : MonoBehaviour
{
    public InfoWindow window;
    public int page;
    public void SetPage(int newPage, bool instant) { page = newPage; }
}
