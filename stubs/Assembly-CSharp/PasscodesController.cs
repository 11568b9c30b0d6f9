// Stand-in for the game's PasscodesController (the known-passcodes list window): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;
public class PasscodesController : MonoBehaviour
{
    public List<PasscodesEntryController> spawnedEntries = new List<PasscodesEntryController>();
    public TMP_InputField searchInputField;
    public WindowContentController wcc;
    public bool isMini;
    public void UpdateListDisplay()
    {
        foreach (var e in spawnedEntries) if (e != null) DestroyImmediate(e.gameObject);
        spawnedEntries.Clear();
        var known = GameplayController.Instance?.acquiredPasscodes;
        for (int i = 0; known != null && i < known.Count; i++)
        {
            var row = new GameObject("PasscodeEntry").AddComponent<PasscodesEntryController>();
            row.transform.SetParent(transform, false);
            row.passcode = known[i];
            spawnedEntries.Add(row);
        }
    }
}
