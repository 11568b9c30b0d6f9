// Stand-in for the game's InterfaceController: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class InterfaceController : MonoBehaviour
{
    public static InterfaceController Instance;
    public bool playerTextInputActive;
    public bool desktopMode;
    public ButtonController selectedElement;
    public List<InfoWindow> activeWindows = new();
    public List<SpeechBubbleController> activeSpeechBubbles = new();
    public enum GameMessageType { normal, top }
    public List<string> gameMessages = new();
    public void SetPlayerTextInput(bool val) => playerTextInputActive = val;
    public void NewGameMessage(GameMessageType newType, int newNumerical, string newMessage, InterfaceControls.Icon newIcon, Il2CppSystem.Object sound, bool colourOverride, Color col, int index, float delay, Il2CppSystem.Object moveTo, GameMessageController.PingOnComplete ping, Il2CppSystem.Object extraA, Il2CppSystem.Object extraB, Il2CppSystem.Object extraC) { gameMessages.Add(newMessage); }
}
