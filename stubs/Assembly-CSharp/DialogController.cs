// Stand-in for the game's DialogController: only the members the plug-in uses.
using UnityEngine;
public class DialogController : MonoBehaviour
{
    public void ExecuteDialog(DialogPreset preset, Human saysTo) { }
}
