// Stand-in for the game's NewFloor: only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class NewFloor : MonoBehaviour
{
    public List<NewAddress> addresses = new List<NewAddress>();
}
