// Stand-in for the game's Elevator (one lift car): only the members the plug-in uses.
using UnityEngine;
public class Elevator : Il2CppSystem.Object
{
    public StairwellPreset preset;
    public Transform spawnedObject;
    public bool isMoving;
    public float desiredY;
    public float currentSpeed;
    public int currentFloor;
    public void ElevatorUpdate() { }
}
