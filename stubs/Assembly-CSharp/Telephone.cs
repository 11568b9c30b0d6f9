// Stand-in for the game's Telephone (one phone of the city): only the members the plug-in uses.
public class Telephone : Il2CppSystem.Object
{
    public Interactable interactable;
    public string numberString;
}
