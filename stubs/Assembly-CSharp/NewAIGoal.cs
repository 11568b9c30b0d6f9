// Stand-in for the game's NewAIGoal (one goal of a citizen's AI): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
public class NewAIGoal : Il2CppSystem.Object
{
    public AIGoalPreset preset;
    public NewAIController aiController;
    public float priority;
    public List<NewAIAction> actions = new List<NewAIAction>();
    public void UpdatePriority(bool now) { }
}
