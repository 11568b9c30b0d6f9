// Stand-in for the game's CityTile (a block of the city grid): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
public class CityTile : Il2CppSystem.Object
{
    public List<NewTile> outsideTiles = new();
}
