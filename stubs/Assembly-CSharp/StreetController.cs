// Stand-in for the game's StreetController (a street is a place): only the members the plug-in uses.
public class StreetController : NewGameLocation
{
}
