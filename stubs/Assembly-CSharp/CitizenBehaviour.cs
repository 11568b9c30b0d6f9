// Stand-in for the game's CitizenBehaviour: only the members the plug-in uses.
using UnityEngine;
public class CitizenBehaviour : MonoBehaviour
{
    // The player's part of the check: the surroundings' alertness change, then the drain of being awake.
    public float surroundingsAlertness, awakeAlertness;
    public void GameWorldCheck() { Player.Instance?.AddAlertness(surroundingsAlertness); Player.Instance?.AddAlertness(awakeAlertness); }
}
