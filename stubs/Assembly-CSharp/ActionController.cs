// Stand-in for the game's ActionController: only the members the plug-in uses.
public class ActionController : Il2CppSystem.Object
{
    // The player sits at the computer unless a citizen is at its usage point.
    public void UseComputer(Interactable what, NewNode where, Actor who)
    {
        if (what.IsUsagePointOccupiedByCitizen(0, out _)) return;
        var p = who?.TryCast<Player>();
        if (p != null) p.computerInteractable = what;
    }
}
