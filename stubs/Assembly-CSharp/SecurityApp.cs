// Stand-in for the game's SecurityApp (the camera app of a computer): only the members the plug-in uses.
using UnityEngine;
public class SecurityApp : MonoBehaviour
{
    public float camUpdateTimer;
    public void Update() { if (camUpdateTimer <= 0f) camUpdateTimer = 1f; else camUpdateTimer -= Time.deltaTime; }
}
