// Stand-in for the game's GameMessageController: only the nested enum the plug-in uses.
using UnityEngine;
public class GameMessageController : MonoBehaviour
{
    public enum PingOnComplete { none, disabled }
}
