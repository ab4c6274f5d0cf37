/*
 * Builds a full-screen overlay listing the runs SlotStore reports, made from clones of the main
 * menu's Continue sign so it matches the game's look. Open creates at most one live instance, kept
 * in a static field; Build lays out the panel and scroll area once, and Refresh rebuilds the rows
 * from SlotStore each time. A row's run button copies that slot into the quicksave, loads it, and
 * then invokes the menu's continue-from-quicksave flow. A row's Delete button opens a confirmation
 * modal whose canvas is lifted above this overlay while it is shown and then put back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Zorro.UI.Modal;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SaveSlots;

internal sealed class SlotListUI : MonoBehaviour
{
    /// <summary>
    /// The open list, if any; Open reuses it instead of building a second one, and Close clears it.
    /// </summary>
    private static SlotListUI? current;

    private Button boardTemplate = null!;
    private Canvas overlayCanvas = null!;
    /// <summary>
    /// The modal canvas currently lifted above the overlay, with its original sorting saved in the
    /// three fields below; null while nothing is lifted.
    /// </summary>
    private Canvas? raisedModalCanvas;
    private int modalCanvasSortingLayerId;
    private int modalCanvasSortingOrder;
    private bool modalCanvasOverrideSorting;
    private RectTransform content = null!;
    private RectTransform root = null!;

    /// <summary>
    /// Needs the menu page's Continue button as a template; without it, the method logs a warning
    /// and nothing opens.
    /// </summary>
    internal static void Open()
    {
        if (current != null)
        {
            current.Refresh();
            return;
        }

        var page = FindFirstObjectByType<MainMenuMainPage>();
        var template = page == null ? null : Traverse.Create(page).Field("m_continueButton").GetValue<Button>();
        if (template == null)
        {
            Plugin.Log.LogWarning("SaveSlots: the game's Continue sign could not be found.");
            return;
        }

        var canvasObject = new GameObject("SaveSlotsListCanvas", typeof(RectTransform), typeof(Canvas));
        var overlayCanvas = canvasObject.GetComponent<Canvas>();
        overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 1000 draws the list above canvases with lower orders; RaiseModalCanvas places the
        // delete modal at 1001.
        overlayCanvas.sortingOrder = 1000;
        var scaler = canvasObject.AddComponent<CanvasScaler>();
        // Scales from a 1920x1080 reference, weighing width and height equally, so the fixed sizes
        // used below (a 1320x870 panel, 110-high rows) keep their proportions.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvasObject.AddComponent<GraphicRaycaster>();
        current = canvasObject.AddComponent<SlotListUI>();
        current.overlayCanvas = overlayCanvas;
        current.boardTemplate = template;
        current.Build();
        current.Refresh();
    }

    private void Build()
    {
        // The canvas object was created with a RectTransform, so this cast holds; the root is
        // stretched over the whole screen.
        root = (RectTransform)transform;
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.offsetMin = Vector2.zero;
        root.offsetMax = Vector2.zero;
        var scrim = gameObject.AddComponent<Image>();
        scrim.color = new Color(0f, 0f, 0f, 0.35f);

        var panel = CreateRect("SavedRunsPanel", root);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = new Vector2(1320f, 870f);
        panel.localRotation = Quaternion.identity;
        panel.localScale = Vector3.one;
        var background = panel.gameObject.AddComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.6f);

        // Cloned from the template's own text, so the title keeps the game's font and style.
        var title = CreateText("SavedRunsTitle", panel, boardTemplate.GetComponentInChildren<TMP_Text>(true));
        var titleRect = title.rectTransform;
        titleRect.anchorMin = new Vector2(0.05f, 0.88f);
        titleRect.anchorMax = new Vector2(0.75f, 0.98f);
        titleRect.offsetMin = Vector2.zero;
        titleRect.offsetMax = Vector2.zero;
        title.text = "SAVED RUNS";
        title.fontSize = 48f;
        title.alignment = TextAlignmentOptions.MidlineLeft;
        title.enableAutoSizing = true;
        title.fontSizeMin = 32f;
        title.fontSizeMax = 48f;
        title.overflowMode = TextOverflowModes.Ellipsis;

        var close = CloneBoardButton("Close", panel);
        var closeRect = (RectTransform)close.transform;
        closeRect.anchorMin = new Vector2(1f, 1f);
        closeRect.anchorMax = new Vector2(1f, 1f);
        closeRect.pivot = new Vector2(1f, 1f);
        closeRect.anchoredPosition = new Vector2(-24f, -20f);
        closeRect.sizeDelta = new Vector2(170f, 72f);
        close.onClick.AddListener(Close);
        // CloneBoardButton always ensures a LayoutElement exists, so this GetComponent returns
        // one.
        close.GetComponent<LayoutElement>().preferredWidth = 170f;

        var viewport = CreateRect("Viewport", panel);
        viewport.anchorMin = new Vector2(0.04f, 0.045f);
        viewport.anchorMax = new Vector2(0.96f, 0.86f);
        viewport.offsetMin = Vector2.zero;
        viewport.offsetMax = Vector2.zero;
        var viewportImage = viewport.gameObject.AddComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0.12f);
        // Clips rows that scroll outside the viewport.
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;

        var scroll = CreateRect("Scroll", viewport);
        scroll.anchorMin = Vector2.zero;
        scroll.anchorMax = Vector2.one;
        scroll.offsetMin = Vector2.zero;
        scroll.offsetMax = Vector2.zero;
        var scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
        scrollRect.viewport = viewport;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;

        // Anchored to the top and stretched across the width; its height comes from the
        // ContentSizeFitter reading the vertical layout, so the ScrollRect can scroll once rows
        // are taller than the viewport.
        content = CreateRect("Content", scroll);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 14f;
        layout.padding = new RectOffset(12, 12, 12, 12);
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scrollRect.content = content;
    }

    /// <summary>
    /// Rebuilds every row from scratch. Open uses the default and includes the current quicksave;
    /// Delete passes false.
    /// </summary>
    private void Refresh(bool includeCurrentQuickSave = true)
    {
        // Destroy only takes effect after the current frame's update, so removing children while
        // iterating them does not disturb the loop.
        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }

        var slots = SlotStore.List(includeCurrentQuickSave);
        // With no slots, a single disabled sign shows the message instead of rows.
        if (slots.Count == 0)
        {
            var empty = CloneBoardButton("No saved runs were found.", content);
            empty.interactable = false;
            var emptyLayout = empty.GetComponent<LayoutElement>();
            emptyLayout.minHeight = 110f;
            emptyLayout.preferredHeight = 110f;
            return;
        }

        foreach (var slot in slots)
        {
            CreateRow(slot);
        }
    }

    /// <summary>
    /// Each row holds a flexible-width run button and a fixed 165-wide Delete button side by side,
    /// both 110 high.
    /// </summary>
    private void CreateRow(SlotInfo slot)
    {
        var row = CreateRect("SavedRun", content);
        var rowLayout = row.gameObject.AddComponent<LayoutElement>();
        rowLayout.minHeight = 110f;
        rowLayout.preferredHeight = 110f;
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 48f;
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = false;

        var names = FormatNames(slot);
        // A slot that is not usable is still listed, but it is marked, disabled and greyed out; it
        // can still be deleted.
        if (!slot.usable)
        {
            names += " · OLD VERSION";
        }

        // Negative timers are clamped to zero, and hours do not wrap at 24; for example, 93780
        // seconds gives 26 hours and 3 minutes, shown as "26:03".
        var elapsed = TimeSpan.FromSeconds(Math.Max(0f, slot.runTimer));
        var elapsedText = ((int)elapsed.TotalHours).ToString("00") + ":" + elapsed.Minutes.ToString("00");
        // savedAt is converted to local time and printed in the short "g" date and time pattern of
        // the current culture.
        var details = slot.biome + " · Ascent " + slot.ascent + " · Day " + slot.day + " · " + elapsedText + " · " + slot.lobby + " · " + slot.savedAt.ToLocalTime().ToString("g");
        var button = CloneBoardButton(names, row);
        var buttonLayout = button.GetComponent<LayoutElement>();
        buttonLayout.flexibleWidth = 1f;
        buttonLayout.minHeight = 110f;
        buttonLayout.preferredHeight = 110f;
        AddDetailsText(button, details);
        button.interactable = slot.usable;
        if (!slot.usable)
        {
            SetBoardTextColor(button, new Color(0.65f, 0.65f, 0.65f));
        }
        button.onClick.AddListener(() => Continue(slot));

        var delete = CloneBoardButton("Delete", row);
        var deleteLayout = delete.GetComponent<LayoutElement>();
        deleteLayout.preferredWidth = 165f;
        deleteLayout.minWidth = 165f;
        deleteLayout.minHeight = 110f;
        deleteLayout.preferredHeight = 110f;
        delete.onClick.AddListener(() => ConfirmDelete(slot));
    }

    /// <summary>
    /// Names first, then a count of any players beyond the listed names. For example, names A and B
    /// with count 4 give "A, B +2". With no names and a count of 1, the result is "1 player". The
    /// clamp keeps a count below the number of names from producing a negative extra.
    /// </summary>
    private static string FormatNames(SlotInfo slot)
    {
        if (slot.names == null || slot.names.Length == 0)
        {
            return slot.count + (slot.count == 1 ? " player" : " players");
        }

        var joined = string.Join(", ", slot.names);
        var extra = Math.Max(0, slot.count - slot.names.Length);
        return extra == 0 ? joined : joined + " +" + extra;
    }

    /// <summary>
    /// Every sign in the list comes from here: a copy of the template stretched to fill its parent,
    /// with its code-added click listeners cleared, so it only does what this class attaches.
    /// </summary>
    private Button CloneBoardButton(string label, Transform parent)
    {
        var button = Instantiate(boardTemplate, parent, false);
        button.gameObject.name = "SaveSlotsBoardButton";
        var rect = (RectTransform)button.transform;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        button.onClick.RemoveAllListeners();
        button.interactable = true;
        // Each LocalizeText is disabled at once, because Destroy only removes it later.
        foreach (var component in button.GetComponentsInChildren<Portningsbolaget.LocalizeText>(true))
        {
            component.enabled = false;
            Destroy(component);
        }
        // Callers read LayoutElement straight after cloning, so one is always present.
        if (button.GetComponent<LayoutElement>() == null)
        {
            button.gameObject.AddComponent<LayoutElement>();
        }

        var texts = button.GetComponentsInChildren<TMP_Text>(true);
        if (texts.Length == 0)
        {
            Plugin.Log.LogWarning("SaveSlots: the game's Continue sign has no text component.");
            return button;
        }
        texts[0].text = label;
        // The label text chooses the layout. "Delete" and "Close" are centered with their extra
        // images hidden. Every other label sits in the upper band (0.48 to 0.94 of the height),
        // leaving the lower band for AddDetailsText. Renaming those two labels changes their
        // layout.
        var centered = label == "Delete" || label == "Close";
        var textRect = texts[0].rectTransform;
        textRect.anchorMin = new Vector2(centered ? 0.12f : 0.055f, centered ? 0.12f : 0.48f);
        textRect.anchorMax = new Vector2(centered ? 0.88f : 0.945f, centered ? 0.88f : 0.94f);
        textRect.pivot = new Vector2(0.5f, 0.5f);
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
        if (centered)
        {
            texts[0].alignment = TextAlignmentOptions.Center;
            HideSecondaryImages(button);
        }
        texts[0].enableAutoSizing = true;
        texts[0].fontSizeMin = 22f;
        texts[0].fontSizeMax = 38f;
        texts[0].textWrappingMode = TextWrappingModes.NoWrap;
        texts[0].overflowMode = TextOverflowModes.Ellipsis;
        // Only the first text keeps a label; any other texts on the template are blanked.
        for (var i = 1; i < texts.Length; i++)
        {
            texts[i].text = string.Empty;
        }

        return button;
    }

    /// <summary>
    /// Disables every Image under the button except its target graphic; if there is no target
    /// graphic, nothing is hidden.
    /// </summary>
    private static void HideSecondaryImages(Button button)
    {
        var body = button.targetGraphic;
        if (body == null)
        {
            return;
        }

        foreach (var image in button.GetComponentsInChildren<Image>(true))
        {
            if (image != body)
            {
                image.enabled = false;
            }
        }
    }

    /// <summary>
    /// Copies the whole template object, so the caller must still place the returned text's rect.
    /// </summary>
    private static TMP_Text CreateText(string name, Transform parent, TMP_Text template)
    {
        var item = Instantiate(template.gameObject, parent, false);
        item.name = name;
        var text = item.GetComponent<TMP_Text>();
        var rect = text.rectTransform;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        return text;
    }

    /// <summary>
    /// Duplicates the button's first text as a sibling and places it in the lower band (0.08 to
    /// 0.48), under the label set by CloneBoardButton. A button with no text gets no details.
    /// </summary>
    private static void AddDetailsText(Button button, string details)
    {
        var template = button.GetComponentInChildren<TMP_Text>(true);
        if (template == null)
        {
            return;
        }

        var item = Instantiate(template.gameObject, template.transform.parent, false);
        item.name = "SavedRunDetails";
        var text = item.GetComponent<TMP_Text>();
        text.text = details;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableAutoSizing = true;
        text.fontSizeMin = 14f;
        text.fontSizeMax = 26f;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        var rect = text.rectTransform;
        rect.anchorMin = new Vector2(0.035f, 0.08f);
        rect.anchorMax = new Vector2(0.965f, 0.48f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Called after AddDetailsText, so it greys both the label and the details line.
    /// </summary>
    private static void SetBoardTextColor(Button button, Color color)
    {
        foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
        {
            text.color = color;
        }
    }

    /// <summary>
    /// If the slot cannot be copied into the quicksave, nothing loads. Loading is reported through
    /// a callback; only on success does the list close and the menu page's private
    /// ContinueFromQuicksaveClicked run through reflection. On failure the list stays open.
    /// </summary>
    private void Continue(SlotInfo slot)
    {
        if (!SlotStore.CopySlotToQuickSave(slot.runId))
        {
            return;
        }

        Quicksave.TryLoadSave(success =>
        {
            if (!success)
            {
                Plugin.Log.LogWarning("SaveSlots: the selected run could not be loaded: " + slot.runId);
                return;
            }

            Close();
            var page = FindFirstObjectByType<MainMenuMainPage>();
            if (page != null)
            {
                Traverse.Create(page).Method("ContinueFromQuicksaveClicked").GetValue();
            }
        });
    }

    /// <summary>
    /// Cancel carries no action. RestoreModalCanvasOrder is handed to OpenModal as a callback, and
    /// the modal canvas is raised only after OpenModal has been called.
    /// </summary>
    private void ConfirmDelete(SlotInfo slot)
    {
        Modal.OpenModal(
            new DefaultHeaderModalOption("Delete saved run?", "This saved run will be deleted."),
            new ModalButtonsOption(new[]
            {
                new ModalButtonsOption.Option("Cancel", null),
                new ModalButtonsOption.Option("Delete", () => Delete(slot))
            }),
            RestoreModalCanvasOrder);
        RaiseModalCanvas();
    }

    /// <summary>
    /// Looks for the modal's canvas on the presenter first, then among its children, then among its
    /// parents. If none is found, or the one found is this overlay's own canvas, it only logs a
    /// warning.
    /// </summary>
    private void RaiseModalCanvas()
    {
        var presenter = FindFirstObjectByType<Modal>();
        var modalCanvas = presenter == null ? null : presenter.GetComponent<Canvas>();
        if (modalCanvas == null && presenter != null)
        {
            modalCanvas = presenter.GetComponentInChildren<Canvas>(true);
        }
        if (modalCanvas == null && presenter != null)
        {
            modalCanvas = presenter.GetComponentInParent<Canvas>();
        }

        if (modalCanvas == null || modalCanvas == overlayCanvas)
        {
            Plugin.Log.LogWarning("SaveSlots: the delete modal canvas could not be raised above the saved runs list.");
            return;
        }

        // A canvas still raised from an earlier call is restored first, so the values saved below
        // are its true originals and not already-raised ones.
        if (raisedModalCanvas != null)
        {
            RestoreModalCanvasOrder();
        }

        raisedModalCanvas = modalCanvas;
        modalCanvasSortingLayerId = modalCanvas.sortingLayerID;
        modalCanvasSortingOrder = modalCanvas.sortingOrder;
        modalCanvasOverrideSorting = modalCanvas.overrideSorting;
        modalCanvas.overrideSorting = true;
        modalCanvas.sortingLayerID = overlayCanvas.sortingLayerID;
        // Forces the modal onto the overlay's sorting layer at one order higher, for example 1001
        // when the overlay is at 1000.
        modalCanvas.sortingOrder = overlayCanvas.sortingOrder + 1;
    }

    /// <summary>
    /// Does nothing when nothing is raised; clearing the field afterwards makes repeated calls
    /// harmless.
    /// </summary>
    private void RestoreModalCanvasOrder()
    {
        if (raisedModalCanvas == null)
        {
            return;
        }

        raisedModalCanvas.sortingLayerID = modalCanvasSortingLayerId;
        raisedModalCanvas.sortingOrder = modalCanvasSortingOrder;
        raisedModalCanvas.overrideSorting = modalCanvasOverrideSorting;
        raisedModalCanvas = null;
    }

    /// <summary>
    /// After deleting, the list is rebuilt without the current quicksave. Any exception from
    /// deleting or refreshing is logged, and the list stays as it was.
    /// </summary>
    private void Delete(SlotInfo slot)
    {
        try
        {
            SlotStore.Delete(slot.runId);
            Refresh(false);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("SaveSlots: the selected run could not be deleted. " + ex.Message);
        }
    }

    /// <summary>
    /// Clearing the static field first means the next Open builds a new list instead of refreshing
    /// a destroyed one.
    /// </summary>
    private void Close()
    {
        current = null;
        Destroy(gameObject);
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps the new rect's local values as they are
    /// instead of adjusting them to keep its world position.
    /// </summary>
    private static RectTransform CreateRect(string name, Transform parent)
    {
        var item = new GameObject(name, typeof(RectTransform));
        item.transform.SetParent(parent, false);
        return item.GetComponent<RectTransform>();
    }
}
