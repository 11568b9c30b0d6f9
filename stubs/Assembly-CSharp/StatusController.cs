// Stand-in for the game's StatusController (fines and crimes): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class StatusController : MonoBehaviour
{
    public enum CrimeType { none, stolen }
    public class FineRecord : Il2CppSystem.Object { public int objectID; public CrimeType crime; }
    public static StatusController Instance;
    public List<FineRecord> activeFineRecords = new List<FineRecord>();
}
