// Stand-in for the game's NewAIAction (one step of an AI goal): only the members the plug-in uses.
public class NewAIAction : Il2CppSystem.Object
{
    public NewAIGoal goal;
    public bool forceRun;
}
