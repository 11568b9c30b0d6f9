// Stand-in for the game's Actor (base of every person): only the members the plug-in uses.
using UnityEngine;
public class Actor : MonoBehaviour
{
    public NewAIController ai;
}
