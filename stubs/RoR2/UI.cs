// Stand-in for the RoR2 game's UI (RoR2.UI): its buttons, localised labels, tooltips, the simple
// dialog box and the game over panel.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : MonoBehaviour { }

    public class MPButton : Button { }

    public class HGButton : MPButton
    {
        public string hoverToken = string.Empty;
    }

    // Shows its token's string, formatted with its arguments, in the label it sits on (or under);
    // one never given a token leaves the label's text alone.
    public class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] private string _token;
        private object[] _formatArgs = new object[0];

        public string token
        {
            get => _token;
            set { _token = value; Apply(); }
        }

        public object[] formatArgs
        {
            set { _formatArgs = value ?? new object[0]; Apply(); }
        }

        private void Start() => Apply();

        private void Apply()
        {
            var label = GetComponentInChildren<TMP_Text>(true);
            if (label && _token != null) label.text = Language.GetStringFormatted(_token, _formatArgs);
        }
    }

    public struct TooltipContent
    {
        public string titleToken;
        public string overrideBodyText;
        public Color titleColor;
        public bool disableBodyRichText;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideBodyText = string.Empty;

        /// <summary>
        /// Only the body text is kept. The game's TooltipProvider also takes the title token, the
        /// title colour and the rich-text flag from the content.
        /// </summary>
        public void SetContent(TooltipContent content) => overrideBodyText = content.overrideBodyText;
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;

            public TokenParamsPair(string token, params object[] formatParams)
            {
                this.token = token;
                this.formatParams = formatParams;
            }
        }

        public GameObject rootObject;
        public TextMeshProUGUI headerLabel, descriptionLabel;
        public GameObject buttonPrefab;
        public RectTransform buttonContainer;

        public TokenParamsPair headerToken
        {
            set
            {
                var controller = headerLabel.GetComponent<LanguageTextMeshController>();
                controller.formatArgs = value.formatParams;
                controller.token = value.token;
            }
        }

        // The dialog: a panel with the header, the description and a row of buttons.
        public static SimpleDialogBox Create(MPEventSystem owner = null)
        {
            var root = new GameObject("SimpleDialogBox", typeof(RectTransform), typeof(Canvas));
            var box = root.AddComponent<SimpleDialogBox>();
            box.rootObject = root;
            var panel = Child("Panel", root.transform);
            panel.AddComponent<VerticalLayoutGroup>();
            box.headerLabel = Label("Header", panel.transform);
            box.descriptionLabel = Label("Description", panel.transform);
            box.descriptionLabel.gameObject.AddComponent<ContentSizeFitter>();
            box.buttonContainer = (RectTransform)Child("Buttons", panel.transform).transform;
            box.buttonContainer.gameObject.AddComponent<HorizontalLayoutGroup>();
            box.buttonPrefab = Host.Prefab("GenericButton");
            box.buttonPrefab.AddComponent<MPButton>();
            Label("Label", box.buttonPrefab.transform);
            return box;
        }

        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static TextMeshProUGUI Label(string name, Transform parent)
        {
            var go = Child(name, parent);
            go.AddComponent<LanguageTextMeshController>();
            return go.AddComponent<TextMeshProUGUI>();
        }

        public MPButton AddActionButton(UnityAction action, string token)
        {
            var go = Instantiate(buttonPrefab, buttonContainer);
            var button = go.GetComponent<MPButton>();
            go.GetComponentInChildren<LanguageTextMeshController>().token = token;
            button.onClick.AddListener(action);
            return button;
        }

        public MPButton AddCancelButton(string token) => AddActionButton(() => Destroy(rootObject), token);
    }

    // The game over screen, with its Continue button that ends the run.
    public class GameEndReportPanelController : MonoBehaviour
    {
        public struct DisplayData
        {
            public RunReport runReport;
        }

        public HGButton continueButton;

        internal static GameEndReportPanelController Create()
        {
            var panel = new GameObject("GameEndReportPanel", typeof(RectTransform));
            var controller = panel.AddComponent<GameEndReportPanelController>();
            var buttons = new GameObject("Buttons", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            buttons.transform.SetParent(panel.transform, false);
            var go = new GameObject("ContinueButton", typeof(RectTransform));
            go.transform.SetParent(buttons.transform, false);
            controller.continueButton = go.AddComponent<HGButton>();
            controller.continueButton.onClick.AddListener(() => NetworkSession.instance.EndRun());
            new GameObject("GenericGlyph", typeof(RectTransform)).transform.SetParent(go.transform, false);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<LanguageTextMeshController>().token = "GAME_RESULT_CONTINUE";
            return controller;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDisplayData(DisplayData newDisplayData) { }
    }
}
