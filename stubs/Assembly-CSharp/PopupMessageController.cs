// Stand-in for the game's PopupMessageController (the message box with buttons and a text field): only the members the plug-in uses.
using TMPro;
using UnityEngine;
public class PopupMessageController : MonoBehaviour
{
    public delegate void LeftButton();
    public delegate void RightButton();
    public enum AffectPauseState { No, AffectPauseMenu }
    public static PopupMessageController Instance;
    public bool active;
    public TMP_InputField inputField;
    public TextMeshProUGUI titleText;
    public LeftButton OnLeftButton;
    public RightButton OnRightButton;
    public void PopupMessage(string message, bool leftButton, bool rightButton, string leftText, string rightText, bool anyKey, AffectPauseState pause, bool inputField, string inputText, bool b1, bool b2, bool b3, bool b4, string s1, string s2, bool b5, string s3, bool b6, string s4, string s5, bool b7)
    {
        active = true;
        if (inputField && this.inputField != null) this.inputField.text = inputText;
    }
}
