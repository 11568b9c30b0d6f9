// Stand-in for the game's AudioController: only the members the plug-in uses.
using UnityEngine;
public class AudioController : MonoBehaviour
{
    public static AudioController Instance;
    public void Play2DSound(AudioEvent eventPreset, Il2CppSystem.Object parameters, float volumeOverride) { }
}
