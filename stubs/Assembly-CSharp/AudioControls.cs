// Stand-in for the game's AudioControls (shared sound events): only the members the plug-in uses.
using UnityEngine;
public class AudioControls : MonoBehaviour
{
    public static AudioControls Instance;
    public AudioEvent mainButton;
    public AudioEvent mainButtonForward;
    public AudioEvent mainButtonBack;
    public AudioEvent tickbox;
}
