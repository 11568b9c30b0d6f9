// Stand-in for the game's BuyInterfaceController (a shop window): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class BuyInterfaceController : MonoBehaviour
{
    public Company company;
    public bool sellMode;
    public RectTransform pageRect;
    public List<ShopSelectButtonController> spawned = new();
    public void Setup(Company newCompany) { company = newCompany; }
    public void UpdateElements() { }
}
