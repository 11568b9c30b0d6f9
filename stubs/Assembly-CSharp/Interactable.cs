// Stand-in for the game's Interactable: only the members the plug-in uses.
using UnityEngine;
public class Interactable : Il2CppSystem.Object
{
    public int id;
    public string name;
    public InteractablePreset preset;
    public Evidence evidence;
    public string nEvKey;
    public Human belongsTo;
    public Human inInventory;
    public Il2CppSystem.Object passwordSource;
    public Il2CppSystem.Object objectRef;
    public GameplayController.Passcode passcode;
    public Vector3 wPos;
    public GameObject spawnedObject;
    public FurnitureLocation furnitureParent;
    public FurniturePreset.SubObject subObject;
    public int fsoi;
    public SyncDiskPreset syncDisk;
    public UsagePoint usagePoint;
    public string GetName() => name;
    public GameplayController.Passcode GetPasswordSource() => passcode;
    public void OnInteraction(InteractablePreset.InteractionAction action, Actor who, bool allowDelays, float additionalDelay) { }
    public bool inUse;
    public void UpdateCurrentActions() => inUse = IsUsagePointOccupiedByCitizen(0, out _);
    public bool IsUsagePointOccupiedByCitizen(int slot, out Human who)
    {
        who = null;
        return usagePoint != null && usagePoint.TryGetUserAtSlot(slot, out who);
    }
    public class UsagePoint : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Human> users = new();
        public bool TryGetUserAtSlot(int slot, out Human who)
        {
            who = users.ContainsKey(slot) ? users[slot] : null;
            return who != null;
        }
    }
}
