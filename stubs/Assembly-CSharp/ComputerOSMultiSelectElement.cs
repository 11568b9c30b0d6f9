// Stand-in for the game's ComputerOSMultiSelectElement (a row of a cruncher pick list): only the members the plug-in uses.
using UnityEngine;
public class ComputerOSMultiSelectElement : MonoBehaviour
{
    public ComputerOSMultiSelect.OSMultiOption option;
}
