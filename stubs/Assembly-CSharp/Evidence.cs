// Stand-in for the game's Evidence: only the members the plug-in uses.
public class Evidence : Il2CppSystem.Object
{
    public enum DataKey { name }
    public EvidencePreset preset;
    public Interactable interactable;
    public Human belongsTo;
    public Human writer;
    public Human reciever;
    public void MergeDataKeys(DataKey keyOne, DataKey keyTwo) { }
    public string GetNameForDataKey(DataKey key) => interactable?.GetName();
}
