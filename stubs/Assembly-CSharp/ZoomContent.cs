// Stand-in for the game's ZoomContent (a zoomable, scrollable view such as the case board): only the members the plug-in uses.
using UnityEngine;
using UnityEngine.UI;
public class ZoomContent : MonoBehaviour
{
    public ScrollRect scroll;
    public ViewportMouseOver viewportMouseOver;
    public float zoom = 1f;
    public float zoomStep; // the wheel's zoom this frame, as a test sets it
    // Zooms only while the mouse is over the view.
    public void LateUpdate() { if (viewportMouseOver != null && viewportMouseOver.isOver) zoom += zoomStep; }
}
