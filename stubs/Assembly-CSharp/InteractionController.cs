// Stand-in for the game's InteractionController: only the members the plug-in uses.
using UnityEngine;
public class InteractionController : MonoBehaviour
{
    public static InteractionController Instance;
    public InteractableController currentLookingAtInteractable;
    public void StartDecorEdit() { if (SessionData.Instance != null) SessionData.Instance.isDecorEdit = true; }
}
