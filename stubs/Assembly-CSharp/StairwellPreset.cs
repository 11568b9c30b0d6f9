// Stand-in for the game's StairwellPreset (stairs and elevator settings): only the members the plug-in uses.
using UnityEngine;
public class StairwellPreset : ScriptableObject
{
    public float elevatorMaxSpeed;
    public float elevatorAcceleration;
    public float liftDelay;
}
