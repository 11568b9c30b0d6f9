// Stand-in for the game's ButtonController (its menu button): only the members the plug-in uses.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
public class ButtonController : MonoBehaviour
{
    public enum ButtonAudioType { Normal, Main_Forward, Main_Back, Tickbox }
    public Button button;
    public TextMeshProUGUI text;
    public ButtonAudioType buttonType;
    public bool interactable = true;
    public bool useAutomaticText;
    public string textReference;
    public string menuMouseoverReference;
    public RectTransform additionalHighlightRect;
    public bool scrollRectAutoScroll;
    public bool refreshControllerNavigationOnSetup;
    public bool refreshControllerNavigationOnSelect;
    public bool refreshControllerNavigationOnPress;
    public bool useGenericAudioSounds;
    public AudioEvent clickPrimary;
    public void SetInteractable(bool val) { interactable = val; }
    public void OnPointerClick(PointerEventData eventData) { }
}
