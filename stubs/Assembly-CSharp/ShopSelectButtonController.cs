// Stand-in for the game's ShopSelectButtonController (one row of a shop's buy or sell list): only the members the plug-in uses.
using TMPro;
using UnityEngine;
public class ShopSelectButtonController : MonoBehaviour
{
    public bool sellMode;
    public Interactable sellInteractable;
    public InteractablePreset preset;
    public SyncDiskPreset syncDisk;
    public TextMeshProUGUI text;
    public bool todayOnly;
    public int price;
    public void UpdateButtonText() { }
}
