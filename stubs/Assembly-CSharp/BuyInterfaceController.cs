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
    // Lays the rows out afresh, top to bottom in list order, and sizes the page to hold them.
    public void UpdateElements()
    {
        float y = 0f;
        foreach (var r in spawned)
        {
            var rt = r != null ? r.GetComponent<RectTransform>() : null;
            if (rt == null) continue;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
            y -= rt.sizeDelta.y;
        }
        if (pageRect != null) pageRect.sizeDelta = new Vector2(pageRect.sizeDelta.x, -y);
    }
}
