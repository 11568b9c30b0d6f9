// Stand-in for the game's RestartSafeController (settings kept across a restart): only the members the plug-in uses.
using UnityEngine;
public class RestartSafeController : MonoBehaviour
{
    public static RestartSafeController Instance;
    public string cityName;
}
