// Stand-in for the game's RoutineControls (shared AI routine settings): only the members the plug-in uses.
using UnityEngine;
public class RoutineControls : MonoBehaviour
{
    public static RoutineControls Instance;
    public AIGoalPreset answerDoorGoal;
}
