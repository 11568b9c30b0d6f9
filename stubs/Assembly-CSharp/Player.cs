// Stand-in for the game's Player (the player's Human): only the members the plug-in uses.
public class Player : Human
{
    public static Player Instance;
    public bool autoTravelActive;
    public NewNode currentNode;
    public NewRoom currentRoom;
    public Interactable computerInteractable;
    public void AddAlertness(float amount) { }
    public void EndAutoTravel() { autoTravelActive = false; }
    public void Teleport(NewNode node, Interactable.UsagePoint point, bool clean, bool crouch, bool turn) { }
    public void ExecuteAutoTravel(NewNode target, bool showMap) { }
    public void EnableCharacterController(bool on) { }
}
