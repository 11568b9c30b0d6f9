// Stand-in for the game's NewAddress: only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
public class NewAddress : NewGameLocation
{
    public int id;
    public Company company;
    public AddressPreset addressPreset;
    public GameplayController.Passcode passcode;
    public List<Actor> currentOccupants = new List<Actor>();
    public string GetPassword() => "password" + id;
    // Takes the first place kind allowed in this building that the city holds fewer times than its limit.
    public void AssignPurpose()
    {
        foreach (var p in Toolbox.Instance.allAddressPresets)
        {
            if (!p.limitToBuildings.Contains(building.preset)) continue;
            int n = 0;
            foreach (var a in CityData.Instance.addressDirectory) if (a.addressPreset == p) n++;
            if (n < p.maxInstances) { addressPreset = p; return; }
        }
    }
    public void OnDoorKnockByActor(NewDoor dc, float urgency, Actor byWho) { }
    public NewNode GetDestinationNode() => anchorNode;
}
