// Stand-in for the game's ComputerOSMultiSelect (a pick list on a cruncher): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class ComputerOSMultiSelect : MonoBehaviour
{
    public class OSMultiOption : Il2CppSystem.Object { public Human human; }
    public List<ComputerOSMultiSelectElement> options = new();
    public ComputerOSMultiSelectElement selected;
    public void SetSelected(ComputerOSMultiSelectElement newSelection) { selected = newSelection; }
}
