// Stand-in for UnityEngine.UI, UnityEngine.Events and TextMeshPro: the components that the
// settings tab builds, holding their values; a button's click runs its listeners. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppSystem.Object
    {
        internal readonly Action action;
        UnityAction(Action action) => this.action = action;
        public static implicit operator UnityAction(Action action) => new(action);
    }
    public class UnityEvent : Il2CppSystem.Object
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l.action(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new(1, 1, 1, 1);
        public bool raycastTarget { get; set; } = true;
    }
    public class Image : Graphic { }
    public class RectMask2D : MonoBehaviour { }
    public class LayoutElement : MonoBehaviour { public bool ignoreLayout { get; set; } }
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform? viewport { get; set; }
        public RectTransform? content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
    }
    public class Button : MonoBehaviour
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; set; } = new();
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public TMP_FontAsset? font { get; set; }
        public bool enableWordWrapping { get; set; }
        public UnityEngine.RectTransform rectTransform => transform.Cast<UnityEngine.RectTransform>();
    }
}
