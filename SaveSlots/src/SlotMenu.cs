/*
 * Builds and runs a lobby dialog that lists every save slot as a row with a summary of the stored
 * run, the host's survivor portrait and Load, New Run and Delete buttons. Open creates a
 * SimpleDialogBox. Build then swaps its description area for a vertical list of rows cloned from
 * the game's own labels and button prefab, and Refresh fills each row from SlotStore.Read. Static
 * fields hold the live dialog, the status message and two pending confirmations. The button
 * handlers set those confirmations, and Refresh reads them back to relabel buttons. The status
 * text outlives the window and is shown whenever the dialog is open.
 */
using System;
using ProperSave;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SaveSlots
{
    internal static class SlotMenu
    {
        private static SimpleDialogBox box;
        private static GameObject root;
        private static Row[] rows;
        private static TextMeshProUGUI statusLabel;
        /// <summary>
        /// -1 means no row is waiting for a second click; otherwise it holds the slot index whose
        /// Delete or New Run was clicked once.
        /// </summary>
        private static int confirmDelete = -1, confirmOverwrite = -1;
        /// <summary>
        /// Null or empty hides the status line; Open seeds it with the import result for hosts or a
        /// notice for everyone else.
        /// </summary>
        internal static string status;

        /// <summary>
        /// Unity's bool conversion is false once the root is destroyed, even by code other than
        /// Close, so a window torn down elsewhere reads as closed.
        /// </summary>
        internal static bool IsOpen => root;

        internal static void Open()
        {
            // Only opens in the pre-game lobby: a PreGameController must exist and no Run may be
            // active.
            if (!PreGameController.instance || Run.instance) return;
            // A second Open reuses the live window instead of stacking another dialog.
            if (IsOpen) { Refresh(); return; }
            try
            {
                box = SimpleDialogBox.Create(null);
                root = box.rootObject;
                status = SaveSlotsPlugin.IsLobbyHost() ? SaveSlotsPlugin.ImportProperSaveFile()
                    : "Only the host can load or choose save slots.";
                // A fresh window never starts with a half-confirmed delete or overwrite.
                confirmDelete = confirmOverwrite = -1;
                Build();
                Refresh();
            }
            catch (Exception e) { SaveSlotsPlugin.Log.LogError("Save Slots window: " + e); Close(); }
        }

        internal static void Close()
        {
            if (root) UnityEngine.Object.Destroy(root);
            // Nulling these lets the guards in Refresh and RefreshStatus skip widgets that no
            // longer exist.
            root = null; box = null; rows = null; statusLabel = null;
        }

        internal static void ShowStatus(string text)
        {
            status = text;
            if (IsOpen) RefreshStatus();
        }

        /// <summary>
        /// Per-slot widgets that Refresh rewrites; the New Run and Delete labels are kept so their
        /// text can switch to a confirmation prompt.
        /// </summary>
        private class Row
        {
            public Image background;
            public TextMeshProUGUI title, detail, extra;
            public RawImage portrait;
            public MPButton load, newRun, delete;
            public TextMeshProUGUI newRunLabel, deleteLabel;
        }

        private static readonly Color RowColor = new Color(0f, 0f, 0f, 0.35f);
        /// <summary>
        /// Tints the row chosen as nextNewRunSlot.
        /// </summary>
        private static readonly Color RowSelectedColor = new Color(0.32f, 0.50f, 0.85f, 0.35f);

        private static void Build()
        {
            var header = box.headerLabel;
            var descHost = box.descriptionLabel;
            box.headerToken = new SimpleDialogBox.TokenParamsPair("Save Slots");
            // The dialog's description label is reused as the status line rather than hidden.
            statusLabel = descHost;
            statusLabel.text = string.Empty;
            var parent = descHost.transform.parent;

            var listGo = new GameObject("SaveSlotsList", typeof(RectTransform));
            listGo.transform.SetParent(parent, false);
            // Taking the description label's sibling index places the list just above it in the
            // same parent.
            listGo.transform.SetSiblingIndex(descHost.transform.GetSiblingIndex());
            var layout = listGo.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            var listLayout = listGo.AddComponent<LayoutElement>();
            listLayout.preferredWidth = 880f; listLayout.minWidth = 760f;
            // Without a parent layout group nothing would size the list, so it gets a
            // preferred-height fitter and a centred 880 by 600 rect.
            if (!parent.GetComponent<LayoutGroup>())
            {
                listGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                var rect = (RectTransform)listGo.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(880f, 600f);
            }

            // Row index equals slot index, from 0 to SlotCount - 1.
            rows = new Row[SaveSlotsPlugin.SlotCount];
            for (int i = 0; i < rows.Length; i++) rows[i] = BuildRow(listGo.transform, i, header, descHost);

            box.AddCancelButton("Close");
            //Darken everything behind the dialog. Added as the first child of the root so it sits
            //below the dialog but catches stray clicks.
            var shade = new GameObject("SaveSlotsShade", typeof(RectTransform));
            shade.transform.SetParent(root.transform, false);
            shade.transform.SetAsFirstSibling();
            var shadeRect = (RectTransform)shade.transform;
            shadeRect.anchorMin = Vector2.zero; shadeRect.anchorMax = Vector2.one;
            shadeRect.offsetMin = Vector2.zero; shadeRect.offsetMax = Vector2.zero;
            var shadeImage = shade.AddComponent<Image>();
            shadeImage.color = new Color(0f, 0f, 0f, 0.6f);
            shadeImage.raycastTarget = true;
        }

        /// <summary>
        /// Lays out one row left to right: slot number, portrait, a three-line info column and the
        /// three buttons, each wired to this row's slot.
        /// </summary>
        private static Row BuildRow(Transform parent, int index, TextMeshProUGUI headerLabel, TextMeshProUGUI descriptionLabel)
        {
            var row = new Row();

            var frame = new GameObject("Slot" + (index + 1), typeof(RectTransform));
            frame.transform.SetParent(parent, false);
            row.background = frame.AddComponent<Image>();
            row.background.color = RowColor;
            // The background must not take raycasts, or it could swallow clicks meant for the
            // buttons.
            row.background.raycastTarget = false;
            var layout = frame.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 9, 9);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = false; layout.childForceExpandHeight = false;
            var frameLayout = frame.AddComponent<LayoutElement>();
            // 98 fits the 9 + 9 vertical padding plus the 80-high info column.
            frameLayout.preferredHeight = 98f; frameLayout.minHeight = 98f;

            //Text copies keep the game's own font/material (clones of its own labels).
            var slotLabel = CloneLabel(headerLabel, frame.transform, 36f, 0f, 60f);
            slotLabel.text = (index + 1).ToString();
            slotLabel.alignment = TextAlignmentOptions.Center;

            //Filled by Refresh with the saved character's portrait.
            var portraitGo = new GameObject("Portrait", typeof(RectTransform));
            portraitGo.transform.SetParent(frame.transform, false);
            row.portrait = portraitGo.AddComponent<RawImage>();
            row.portrait.raycastTarget = false;
            var portraitLayout = portraitGo.AddComponent<LayoutElement>();
            portraitLayout.minWidth = portraitLayout.preferredWidth = 70f;
            portraitLayout.minHeight = portraitLayout.preferredHeight = 70f;
            portraitLayout.flexibleWidth = 0f;

            var infoGo = new GameObject("Info", typeof(RectTransform));
            infoGo.transform.SetParent(frame.transform, false);
            var infoLayout = infoGo.AddComponent<VerticalLayoutGroup>();
            infoLayout.spacing = 2f;
            infoLayout.childAlignment = TextAnchor.MiddleLeft;
            infoLayout.childControlWidth = true; infoLayout.childControlHeight = true;
            infoLayout.childForceExpandWidth = true; infoLayout.childForceExpandHeight = false;
            var infoElement = infoGo.AddComponent<LayoutElement>();
            // Flexible width 1 lets the info column take whatever width the fixed-size items
            // leave.
            infoElement.minWidth = 220f; infoElement.preferredWidth = 420f; infoElement.flexibleWidth = 1f;
            infoElement.minHeight = 80f; infoElement.preferredHeight = 80f;

            // Width -1 leaves the minimum width unset, so these labels stretch with the column and
            // cut long text with an ellipsis.
            row.title = CloneLabel(descriptionLabel, infoGo.transform, -1f, 1f, 32f);
            row.detail = CloneLabel(descriptionLabel, infoGo.transform, -1f, 1f, 24f);
            row.extra = CloneLabel(descriptionLabel, infoGo.transform, -1f, 1f, 20f);
            row.title.fontSize = 24f; row.detail.fontSize = 19f; row.extra.fontSize = 16f;

            int slot = index;
            TextMeshProUGUI labelToRelabel;
            // The Load label is never relabelled, so it is not stored.
            row.load = CloneButton(frame.transform, "Load", 100f, out labelToRelabel);
            row.load.onClick.AddListener(() => OnLoad(slot));
            row.newRun = CloneButton(frame.transform, "New Run", 165f, out row.newRunLabel);
            row.newRun.onClick.AddListener(() => OnNewRun(slot));
            row.delete = CloneButton(frame.transform, "Delete", 100f, out row.deleteLabel);
            row.delete.onClick.AddListener(() => OnDelete(slot));
            return row;
        }

        /// <summary>
        /// Copies a game label so the font and material match. The copy's localisation controllers
        /// are removed so the text set here is not replaced from a language token. Its size fitter
        /// is dropped so that only the LayoutElement sizes it. A width of 0 or less leaves the
        /// minimum width unset; for example, 36 fixes the slot number's width.
        /// </summary>
        private static TextMeshProUGUI CloneLabel(TextMeshProUGUI source, Transform parent, float width, float flexibleWidth, float height)
        {
            var go = UnityEngine.Object.Instantiate(source.gameObject, parent);
            go.name = "Label";
            go.SetActive(true);
            foreach (var controller in go.GetComponents<LanguageTextMeshController>()) UnityEngine.Object.DestroyImmediate(controller);
            var fitter = go.GetComponent<ContentSizeFitter>();
            if (fitter) UnityEngine.Object.DestroyImmediate(fitter);
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.minWidth = width > 0f ? width : -1f; element.preferredWidth = width; element.flexibleWidth = flexibleWidth;
            element.minHeight = height; element.preferredHeight = height; element.flexibleHeight = 0f;
            var text = go.GetComponent<TextMeshProUGUI>();
            text.richText = true;
            text.enableAutoSizing = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.margin = Vector4.zero;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.text = string.Empty;
            return text;
        }

        /// <summary>
        /// Copies the dialog's button prefab and resets onClick so that no listener copied from the
        /// prefab fires. The width is fixed and the height is 48.
        /// </summary>
        private static MPButton CloneButton(Transform parent, string text, float width, out TextMeshProUGUI label)
        {
            var go = UnityEngine.Object.Instantiate(box.buttonPrefab, parent);
            go.name = "Button";
            go.SetActive(true);
            foreach (var controller in go.GetComponentsInChildren<LanguageTextMeshController>(true)) UnityEngine.Object.DestroyImmediate(controller);
            var button = go.GetComponent<MPButton>();
            button.onClick = new Button.ButtonClickedEvent();
            label = go.GetComponentInChildren<TextMeshProUGUI>();
            if (label) label.text = text;
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            element.minWidth = width; element.preferredWidth = width; element.flexibleWidth = 0f;
            element.minHeight = 48f; element.preferredHeight = 48f;
            return button;
        }

        private static void OnLoad(int slot)
        {
            // Load cancels any pending confirmation. On a false result the rows are refreshed; on
            // success the window is left as it is.
            confirmDelete = confirmOverwrite = -1; status = null;
            if (!SaveSlotsPlugin.LoadSlot(slot)) Refresh();
        }

        /// <summary>
        /// Choosing a slot that is occupied takes two clicks. For example, with slot 2 occupied and
        /// not yet chosen, the first click sets confirmOverwrite to 2 and the button reads
        /// "Overwrite it?"; the second click makes slot 2 nextNewRunSlot. An empty or already
        /// chosen slot is selected on the first click.
        /// </summary>
        private static void OnNewRun(int slot)
        {
            confirmDelete = -1; status = null;
            if (SlotStore.Exists(slot) && confirmOverwrite != slot && SaveSlotsPlugin.nextNewRunSlot != slot) { confirmOverwrite = slot; }
            else { confirmOverwrite = -1; SaveSlotsPlugin.nextNewRunSlot = slot; }
            Refresh();
        }

        /// <summary>
        /// The first click arms Delete for this slot, and clicking another row's Delete moves the
        /// arm there. A second click on the same slot deletes it and clears activeSlot if it
        /// pointed at that slot.
        /// </summary>
        private static void OnDelete(int slot)
        {
            confirmOverwrite = -1; status = null;
            if (confirmDelete != slot) { confirmDelete = slot; }
            else
            {
                confirmDelete = -1;
                SlotStore.Delete(slot);
                if (SaveSlotsPlugin.activeSlot == slot) SaveSlotsPlugin.activeSlot = -1;
            }
            Refresh();
        }

        /// <summary>
        /// Each row shows one of three states: occupied with a summary, unreadable with the stored
        /// error, or empty. Non-hosts get every button disabled.
        /// </summary>
        internal static void Refresh()
        {
            if (!IsOpen || rows == null) return;
            bool host = SaveSlotsPlugin.IsLobbyHost();
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                var info = SlotStore.Read(i, false);
                bool occupied = info != null && info.exists;
                Texture portrait = null;
                if (occupied)
                {
                    row.title.text = Title(info);
                    row.detail.text = Detail(info);
                    row.extra.text = Extra(info);
                    portrait = Portrait(info);
                }
                else if (info != null && info.error != null)
                {
                    row.title.text = "<color=#ff8a80>Unreadable</color>";
                    row.detail.text = info.error;
                    row.extra.text = string.Empty;
                }
                else
                {
                    row.title.text = "<color=#7f8590>Empty</color>";
                    row.detail.text = string.Empty;
                    row.extra.text = string.Empty;
                }

                row.portrait.texture = portrait;
                // With no portrait the image stays as a faint placeholder at alpha 0.06 rather
                // than vanishing.
                row.portrait.color = portrait ? Color.white : new Color(1f, 1f, 1f, 0.06f);
                row.load.interactable = host && occupied;
                row.newRun.interactable = host;
                row.delete.interactable = host && occupied;
                if (row.newRunLabel)
                    row.newRunLabel.text = confirmOverwrite == i ? "Overwrite it?" : SaveSlotsPlugin.nextNewRunSlot == i ? "Next new run" : "New Run";
                if (row.deleteLabel)
                    row.deleteLabel.text = confirmDelete == i ? "Confirm" : "Delete";
                row.background.color = SaveSlotsPlugin.nextNewRunSlot == i ? RowSelectedColor : RowColor;
            }
            RefreshStatus();
        }

        private static void RefreshStatus()
        {
            if (statusLabel)
            {
                statusLabel.text = status ?? string.Empty;
                // With no message the status line is switched off.
                statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(status));
            }
        }

        private static string Title(SlotInfo info)
        {
            return "Stage " + info.stage + "  <color=#8f949c>·</color>  <color=#d6d9de>" + info.sceneLabel + "</color>";
        }

        private static string Detail(SlotInfo info)
        {
            int players = info.players.Count;
            // A count of zero also reads "1 player".
            string who = players <= 1 ? "1 player" : players + " players";
            return string.IsNullOrEmpty(info.hostSurvivor) ? who : info.hostSurvivor + "  <color=#8f949c>·</color>  " + who;
        }

        /// <summary>
        /// Builds a single line from the kind, the clock time, the difficulty, the mode (left out
        /// for Classic) and the save time in local time. A grey colour tag wraps all but the kind.
        /// A red warning is added after it when a non-empty stored content hash differs from
        /// ProperSave's current one.
        /// </summary>
        private static string Extra(SlotInfo info)
        {
            string s = "<color=#f2c66d>" + info.kindLabel + "</color>"
                + "<color=#9aa3ad>  ·  " + SlotInfo.Clock(info.time) + "  ·  " + info.difficulty;
            if (!string.IsNullOrEmpty(info.mode) && info.mode != "Classic") s += "  ·  " + info.mode;
            s += "  ·  " + info.savedUtc.ToLocalTime().ToString("d MMM HH:mm") + "</color>";
            if (!string.IsNullOrEmpty(info.contentHash) && info.contentHash != ProperSave.ProperSavePlugin.ContentHash)
                s += "  <color=#ff8a80>mod list changed</color>";
            return s;
        }

        /// <summary>
        /// Looks up the body prefab by its stored name. If that fails, it matches each survivor's
        /// display name in the current language against the stored survivor name. Any exception or
        /// miss returns null, which leaves the placeholder in place.
        /// </summary>
        private static Texture Portrait(SlotInfo info)
        {
            try
            {
                GameObject prefab = string.IsNullOrEmpty(info.hostBody) ? null : BodyCatalog.FindBodyPrefab(info.hostBody);
                if (!prefab && !string.IsNullOrEmpty(info.hostSurvivor))
                    foreach (var def in SurvivorCatalog.allSurvivorDefs)
                        if (def && def.bodyPrefab && Language.GetString(def.displayNameToken) == info.hostSurvivor) { prefab = def.bodyPrefab; break; }
                var body = prefab ? prefab.GetComponent<CharacterBody>() : null;
                return body ? body.portraitIcon : null;
            }
            catch { return null; }
        }
    }
}
