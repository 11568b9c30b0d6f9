// Stand-in for UnityEngine.UI, UnityEngine.EventSystems and TMPro (here in UnityEngine.CoreModule): the UI pieces the plug-in uses, with plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr pointer) : base(pointer) { }
        public bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData : Il2CppSystem.Object
    {
        public BaseEventData(EventSystem eventSystem) => currentInputModule = eventSystem?.currentInputModule;
        public BaseInputModule currentInputModule { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public int index;
        public float distance;
        public Vector2 screenPosition;
    }

    public class BaseInput : UIBehaviour
    {
        public BaseInput() { }
        public BaseInput(IntPtr pointer) : base(pointer) { }
        public virtual Vector2 mousePosition => Engine.mousePosition;
    }

    public class BaseInputModule : UIBehaviour
    {
        public BaseInputModule() { }
        public BaseInputModule(IntPtr pointer) : base(pointer) { }
        public BaseInput inputOverride { get; set; }
        public BaseInput input => inputOverride ?? GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>();
    }

    public class EventSystem : UIBehaviour
    {
        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }
        static EventSystem last;
        /// <summary>
        /// The most recently enabled system is current here, and disabling it leaves none even
        /// while another is still enabled; in Unity the first enabled system in its list is current
        /// unless one is set.
        /// </summary>
        public static EventSystem current { get => last ? last : null; set => last = value; }
        void OnEnable() => last = this;
        void OnDisable() { if (ReferenceEquals(last, this)) last = null; }
        public GameObject currentSelectedGameObject { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        /// <summary>
        /// Unlike Unity, which logs an error and ignores a selection made while a select or
        /// deselect is still being sent, this stub has no such guard, so a handler that selects
        /// again runs a nested change.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            var old = currentSelectedGameObject;
            if (old == selected) return;
            currentSelectedGameObject = selected;
            if (old != null) foreach (var h in old.GetComponents<Component>().OfType<IDeselectHandler>().ToList()) h.OnDeselect(pointer);
            if (selected != null) foreach (var h in selected.GetComponents<Component>().OfType<ISelectHandler>().ToList()) h.OnSelect(pointer);
        }
        /// <summary>
        /// Unlike Unity, which asks each registered raycaster and sorts hits by sorting layer,
        /// order and depth, this stub hit-tests the RectTransform of every enabled raycast-target
        /// Graphic under the roots and lists them in reverse hierarchy order, with distance left at
        /// 0.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var order = Engine.roots.ToList().SelectMany(g => Engine.Below(g, false)).ToList();
            var hits = order.SelectMany(g => g.components.OfType<Graphic>())
                .Where(gr => gr.raycastTarget && gr.isActiveAndEnabled && gr.transform is RectTransform rt && rt.Contains(eventData.position))
                .Select(gr => gr.gameObject).Reverse().ToList();
            for (int i = 0; i < hits.Count; i++) raycastResults.Add(new RaycastResult { gameObject = hits[i], index = i, screenPosition = eventData.position });
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Graphic() { }
        public Graphic(IntPtr pointer) : base(pointer) { }
        public Color color = Color.white;
        public bool raycastTarget = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }
        public Sprite sprite;
        public bool preserveAspect;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic;
        public bool interactable = true;
        public virtual bool IsInteractable() => interactable;
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsActive() && IsInteractable()) EventSystem.current?.SetSelectedGameObject(gameObject, eventData); }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public Button() { }
        public Button(IntPtr pointer) : base(pointer) { }
        public ButtonClickedEvent onClick = new();
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public ScrollRect() { }
        public ScrollRect(IntPtr pointer) : base(pointer) { }
        public RectTransform content, viewport;
        public float scrollSensitivity = 1f;
        public Vector2 velocity { get; set; }
        public virtual void OnBeginDrag(PointerEventData eventData) => velocity = Vector2.zero;
        /// <summary>
        /// Drags and scrolls move the content by the raw delta with no movement type, elasticity,
        /// inertia or horizontal and vertical switches, unlike Unity's ScrollRect, which limits and
        /// smooths the content's movement.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (content != null) content.anchoredPosition += eventData.delta; }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData)
        {
            if (content == null) return;
            var d = eventData.scrollDelta; d.y *= -1;
            content.anchoredPosition += d * scrollSensitivity;
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        protected LayoutGroup() { }
        protected LayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        protected HorizontalOrVerticalLayoutGroup() { }
        protected HorizontalOrVerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public HorizontalLayoutGroup() { }
        public HorizontalLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public ContentSizeFitter() { }
        public ContentSizeFitter(IntPtr pointer) : base(pointer) { }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }

    public class TMP_FontAsset : ScriptableObject
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_Text : MaskableGraphic
    {
        public TMP_Text() { }
        public TMP_Text(IntPtr pointer) : base(pointer) { }
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }
        string value = "";
        public bool readOnly;
        public OnChangeEvent onValueChanged = new();
        public SubmitEvent onEndEdit = new();
        public SelectionEvent onSelect = new(), onDeselect = new();
        [field: NonSerialized] public bool isFocused { get; private set; }
        public string text
        {
            get => value;
            set { value ??= ""; if (value == this.value) return; this.value = value; onValueChanged.Invoke(value); }
        }
        /// <summary>
        /// Focus is set at once here, whereas TMP's input field only marks itself for activation
        /// and takes focus on its next update.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) { if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject); isFocused = true; } }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(value); }
        public override void OnPointerDown(PointerEventData eventData) => base.OnPointerDown(eventData);
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public override void OnSelect(BaseEventData eventData) { onSelect.Invoke(value); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(value); }
        public virtual void OnSubmit(BaseEventData eventData) { if (isFocused) DeactivateInputField(); }
    }
}
