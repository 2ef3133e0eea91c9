// Stand-in for TextMeshPro (texts, font assets, the input field and their enums): only what this plug-in calls, in plain form.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>TextMeshPro's values: the low byte is the horizontal flag, the next bits the vertical one.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Left = 513, Center = 514, Right = 516, BottomLeft = 1025,
    }

    [Flags]
    public enum FontStyles { Bold = 1 }

    public enum TextOverflowModes { Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string textField = "";
        public virtual string text { get => textField; set => textField = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// The text entry: setting text (cut to characterLimit, one line for SingleLine) shows it in textComponent, hides the
    /// placeholder when there is text. Selecting or clicking the field focuses it from the next
    /// LateUpdate; Return pressed while focused submits (onSubmit) unless the line type keeps newlines; losing
    /// the selection ends editing.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }
        public class SubmitEvent : UnityEvent<string> { }

        string textField = "";
        [NonSerialized] bool focused, activating;
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public string text
        {
            get => textField;
            set
            {
                var v = value ?? "";
                if (lineType == LineType.SingleLine) v = v.Replace("\r", "").Replace("\n", "");
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == textField) return;
                textField = v;
                if (textComponent) textComponent.text = v;
                if (placeholder) placeholder.enabled = v.Length == 0;
            }
        }

        public void ActivateInputField() { if (IsActive() && IsInteractable()) activating = true; }
        public void DeactivateInputField(bool clearSelection = false)
        {
            activating = focused = false;
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        protected virtual void OnDisable() => DeactivateInputField();

        protected virtual void LateUpdate()
        {
            if (activating) { activating = false; focused = true; return; }
            if (!focused) return;
            if (Input.GetKeyDown(KeyCode.Return) && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(textField);
                DeactivateInputField();
            }
        }
    }
}
