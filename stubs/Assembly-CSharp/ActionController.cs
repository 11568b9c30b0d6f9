// Stand-in for the game's ActionController: only the members the plug-in uses.
public class ActionController : Il2CppSystem.Object
{
    public void UseComputer(Interactable what, NewNode where, Actor who) { }
}
