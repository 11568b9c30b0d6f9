// Stand-in for the game's Game (global options): only the members the plug-in uses.
using UnityEngine;
public class Game : MonoBehaviour
{
    public static Game Instance;
    public bool enableRegularMurderCases;
}
