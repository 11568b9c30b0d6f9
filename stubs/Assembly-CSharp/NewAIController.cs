// Stand-in for the game's NewAIController (a citizen's AI): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class NewAIController : MonoBehaviour
{
    public List<NewAIGoal> goals = new List<NewAIGoal>();
    public bool ko;
    public bool restrained;
    public NewAIAction currentAction;
    public void AITick(bool now, bool force) { }
    public void AnswerDoor(NewDoor door, NewAddress place, Actor knocker) { }
}
