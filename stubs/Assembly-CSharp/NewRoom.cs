// Stand-in for the game's NewRoom: only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class NewRoom : MonoBehaviour
{
    public NewGameLocation gameLocation;
    public HashSet<NewNode> nodes = new HashSet<NewNode>();
    public GameplayController.Passcode passcode;
}
