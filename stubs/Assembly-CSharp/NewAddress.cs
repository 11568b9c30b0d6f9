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
    public void AssignPurpose() { }
    public void OnDoorKnockByActor(NewDoor dc, float urgency, Actor byWho) { }
    public NewNode GetDestinationNode() => null;
}
