// Stand-in for the game's InfoWindow: only the members the plug-in uses.
using TMPro;
using UnityEngine;
public class InfoWindow : MonoBehaviour
{
    public Evidence passedEvidence;
    public Interactable passedInteractable;
    public RectTransform rect;
    public TextMeshProUGUI titleText;
    public GameObject pinButton;
    public void Setup(WindowStylePreset newPreset, Evidence newEv, Interactable newInteractable)
    {
        passedEvidence = newEv;
        passedInteractable = newInteractable;
        // The pin button is shown for pinnable window styles.
        if (pinButton != null) pinButton.SetActive(newPreset != null && newPreset.pinnable);
    }
}
