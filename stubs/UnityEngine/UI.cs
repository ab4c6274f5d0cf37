// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): the
// components hold their settings; no layout or drawing is done.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public abstract class UnityEventBase { }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => calls.Clear();

        public void Invoke()
        {
            foreach (var call in calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    [Serializable]
    public struct Navigation
    {
        public Selectable selectOnUp, selectOnDown;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Navigation navigation;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing in this stub ever calls onClick. Unity's Button invokes it on a pointer click or
        /// a submit, but here its listeners run only when Invoke is called directly.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public sealed class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public sealed class ScrollRect : UIBehaviour
    {
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize = 2 }

        public FitMode verticalFit;
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : UIBehaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// These numbers differ from TextMeshPro's, where each alignment combines a horizontal flag and
    /// a vertical flag, so Center is 514 there and 4 here.
    /// </summary>
    public enum TextAlignmentOptions { MidlineLeft = 3, Center }

    public enum TextOverflowModes { Ellipsis = 1 }

    public enum TextWrappingModes { NoWrap, Normal }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = string.Empty;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing, richText = true, enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public Vector4 margin;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
