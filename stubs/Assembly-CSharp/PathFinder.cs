// Stand-in for the game's PathFinder: only the members the plug-in uses (the node map).
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class PathFinder : MonoBehaviour
{
    public static PathFinder Instance;
    public Dictionary<Vector3, NewNode> nodeMap = new Dictionary<Vector3, NewNode>();
}
