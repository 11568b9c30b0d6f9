// Stand-in for the game's Player (the player's Human): only the members the plug-in uses.
public class Player : Human
{
    public static Player Instance;
    public bool autoTravelActive;
    public NewNode currentNode;
    public NewRoom currentRoom;
    public Interactable computerInteractable;
    public float alertness;
    public void AddAlertness(float amount) { alertness += amount; }
    public void EndAutoTravel() { autoTravelActive = false; }
    public void Teleport(NewNode node, Interactable.UsagePoint point, bool clean, bool crouch, bool turn) { currentNode = node; transform.position = node.position; }
    public void ExecuteAutoTravel(NewNode target, bool showMap) { autoTravelActive = true; }
    public void EnableCharacterController(bool on) { }
}
