// Stand-in for the game's SpeechBubbleController (a line being spoken): only the members the plug-in uses.
using UnityEngine;
public class SpeechBubbleController : MonoBehaviour
{
    public bool dialog;
    public void EndSpeech() { InterfaceController.Instance?.activeSpeechBubbles?.Remove(this); Destroy(gameObject); }
}
