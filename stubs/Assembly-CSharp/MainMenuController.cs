// Stand-in for the game's MainMenuController: only the members the plug-in uses.
using System.Collections;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class MainMenuController : MonoBehaviour
{
    public static MainMenuController Instance;
    public List<MenuComponent> components = new();
    public bool mainMenuActive;
    public MenuComponent currentComponent;
    public Component previousComponent;
    public TMPro.TextMeshProUGUI mouseOverText;
    public void SetMenuComponent(Component newComponent)
    {
        foreach (var c in components)
        {
            if (c == null || c.component != newComponent) continue;
            if (currentComponent?.rect != null && currentComponent != c) currentComponent.rect.gameObject.SetActive(false);
            currentComponent = c;
            if (c.rect != null) c.rect.gameObject.SetActive(true);
            return;
        }
    }
    public IEnumerator MenuMotion(bool instant) { yield break; }
    public void PreviousMenu() { }
    private static int rolls;
    public void RandomCityName() { if (RestartSafeController.Instance != null) RestartSafeController.Instance.cityName = "City " + ++rolls; }
    public void OnChangeCityNamePopupConfirm() { }
    public void SelectGenNewCity() { }
    public enum Component { }
    public class MenuComponent : Il2CppSystem.Object
    {
        public Component component;
        public RectTransform rect;
        public float xPhase;
        public Vector2 onscreenAnchoredPosition;
        public bool skipMotion;
        public List<ButtonController> buttons;
    }
}
