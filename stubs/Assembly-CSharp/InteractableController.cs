// Stand-in for the game's InteractableController (what the player looks at): only the members the plug-in uses.
using UnityEngine;
public class InteractableController : MonoBehaviour
{
    public Interactable interactable;
}
