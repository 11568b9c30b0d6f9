// Stand-in for the game's Functions (F5) menu: its list of choices and the player's pick; no menu is drawn.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class QuickMenuController : MonoBehaviour
{
    public class Choice : Il2CppSystem.Object { public string id; public string label; }
    public List<Choice> choices = new List<Choice>();
    public string handled;
    public void UpdateChoices() { choices.Clear(); choices.Add(new Choice { id = "save", label = "Save game" }); }
    public void OnChoice(string id) { handled = id; }
}
