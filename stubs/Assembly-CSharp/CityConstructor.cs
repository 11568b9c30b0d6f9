// Stand-in for the game's CityConstructor (city loading): only the members the plug-in uses.
using UnityEngine;
public class CityConstructor : MonoBehaviour
{
    public enum LoadState { start, done = 22 }
    public static CityConstructor Instance;
    public LoadState loadState;
    public bool preSimActive;
    public void StartLoading() { }
    public void GenerateNewCity() { }
}
