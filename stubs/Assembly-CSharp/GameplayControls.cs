// Stand-in for the game's GameplayControls (tuning values): only the members the plug-in uses.
using UnityEngine;
public class GameplayControls : MonoBehaviour
{
    public static GameplayControls Instance;
    public float playerEnergyRate;
    public float playerTirednessRate;
    public float cameraCaptureMaxTime;
    public int cameraCaptureMemory;
    public int buildingCallLogMax;
    public float captureInterval;
}
