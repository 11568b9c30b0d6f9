// Stand-in for the game's ZoomContent (a zoomable, scrollable view such as the case board): only the members the plug-in uses.
using UnityEngine;
using UnityEngine.UI;
public class ZoomContent : MonoBehaviour
{
    public ScrollRect scroll;
    public ViewportMouseOver viewportMouseOver;
    public void LateUpdate() { }
}
