// Stand-in for the game's CitizenBehaviour: only the members the plug-in uses.
using UnityEngine;
public class CitizenBehaviour : MonoBehaviour
{
    public void GameWorldCheck() { }
}
