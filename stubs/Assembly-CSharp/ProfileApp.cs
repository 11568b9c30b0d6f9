// Stand-in for the game's ProfileApp (the profile app of a computer): only the members the plug-in uses.
using UnityEngine;
public class ProfileApp : MonoBehaviour
{
    public ComputerController controller;
    public void OnSetup() { }
}
