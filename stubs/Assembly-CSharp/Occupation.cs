// Stand-in for the game's Occupation (a person's job): only the members the plug-in uses.
public class Occupation : Il2CppSystem.Object
{
    public Company employer;
}
