// Stand-in for the game's CitySaveData: only the nested save record the plug-in uses.
using Il2CppSystem.Collections.Generic;
public class CitySaveData : Il2CppSystem.Object
{
    public class HumanCitySave : Il2CppSystem.Object
    {
        public List<int> favAddresses = new();
        public List<int> favCat = new();
    }
}
