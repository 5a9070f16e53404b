/*
 * Builds and runs the modal dialogs of the Nodegram screen: a load list with a two-step delete,
 * URL and file import, save with a per-name auto-save flag, and YES/NO confirmations for quitting
 * and for deleting a connection. Each dialog is built once and hidden, then shown by activating it
 * after moving it to the last sibling so it draws on top. Saved documents live in PlayerPrefs: a
 * JSON wrapper under SaveKeyPrefix plus the name, a list of names kept through GetSaveSlots and
 * SetSaveSlots, and an int flag under AutoSaveFlagPrefix plus the name. Loading and importing both
 * replace document, create a new NodegramEngine over it, clear undo and redo, record the new state
 * and rebuild the UI. The load dialog shares selectedLoadName, deleteConfirmStep (0 hidden, 1
 * first question, 2 second question) and pendingDeleteName across its handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Builds the load dialog under parent and leaves it hidden until OpenLoadDialog. Inside
        /// the 700x700 centred panel the title sits at y 310, the list spans y -150 to 270 (640x420
        /// centred at y 60), and the action row is at y -200 with three 200-wide buttons at x -220,
        /// 0 and 220, leaving 20 units between them.
        /// </summary>
        private void SetupLoadDialogUI(Transform parent)
        {
            // Dialog overlay
            loadDialog = new GameObject("LoadDialog", typeof(RectTransform), typeof(Image));
            // The overlay stretches over the whole parent and its 0.6-alpha black image dims
            // everything behind the panel.
            loadDialog.transform.SetParent(parent, false);
            var dialogRect = loadDialog.GetComponent<RectTransform>();
            dialogRect.anchorMin = Vector2.zero; dialogRect.anchorMax = Vector2.one;
            dialogRect.offsetMin = Vector2.zero; dialogRect.offsetMax = Vector2.zero;
            loadDialog.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // Panel
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(loadDialog.transform, false);
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(700f, 700f);
            panelRect.anchoredPosition = Vector2.zero;
            panel.GetComponent<Image>().color = new Color(0.18f, 0.18f, 0.22f);

            var title = CreateTextObject("Title", "LOAD", 40, Color.white, TextAnchor.MiddleCenter);
            title.transform.SetParent(panel.transform, false);
            title.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 310f);

            // Scroll view
            var scrollView = new GameObject("ScrollView", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            scrollView.transform.SetParent(panel.transform, false);
            var svRect = scrollView.GetComponent<RectTransform>();
            svRect.anchoredPosition = new Vector2(0f, 60f);
            svRect.sizeDelta = new Vector2(640f, 420f);
            scrollView.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.15f);

            // RectMask2D clips list rows to the viewport rectangle, so rows scrolled outside it
            // are not drawn.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(scrollView.transform, false);
            var viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero; viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero; viewportRect.offsetMax = Vector2.zero;
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            // Content is anchored along the top edge with a top pivot, so when ContentSizeFitter
            // grows its height to the rows' preferred total it extends downward from the top of
            // the viewport.
            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = Vector2.zero;
            contentRect.anchoredPosition = Vector2.zero;

            var vlg = content.GetComponent<VerticalLayoutGroup>();
            // Rows fill the content width, but their heights come from their own LayoutElement
            // instead of being stretched.
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(4, 4, 4, 4);

            var csf = content.GetComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // RefreshLoadList clears and refills this transform on each refresh; it stays null
            // until this method has run.
            loadListContent = content.transform;

            // Wire ScrollRect
            var scrollRect = scrollView.GetComponent<ScrollRect>();
            scrollRect.content = contentRect;
            scrollRect.viewport = viewportRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 30f;
            // Clamped stops the list at its first and last row instead of letting it overshoot and
            // spring back.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;

            // Action buttons row
            loadActionButtons = new GameObject("ActionButtons", typeof(RectTransform));
            loadActionButtons.transform.SetParent(panel.transform, false);
            var actRect = loadActionButtons.GetComponent<RectTransform>();
            actRect.anchoredPosition = new Vector2(0f, -200f);
            actRect.sizeDelta = new Vector2(640f, 70f);

            // LOAD button
            var loadBtn = new GameObject("LoadBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            loadBtn.transform.SetParent(loadActionButtons.transform, false);
            var lbRect = loadBtn.GetComponent<RectTransform>();
            lbRect.anchoredPosition = new Vector2(-220f, 0f);
            lbRect.sizeDelta = new Vector2(200f, 70f);
            loadBtn.GetComponent<Image>().color = new Color(0.2f, 0.55f, 0.85f);
            var loadLabel = CreateTextObject("Label", "LOAD", 32, Color.white, TextAnchor.MiddleCenter);
            loadLabel.transform.SetParent(loadBtn.transform, false);
            StretchToParent(loadLabel.GetComponent<RectTransform>());
            // Does nothing without a selected row; ExecuteLoad closes the dialog after trying the
            // load.
            loadBtn.GetComponent<Button>().onClick.AddListener(() => ExecuteLoad());

            // IMPORT button (loads from URL input)
            var importBtn = new GameObject("ImportBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            importBtn.transform.SetParent(loadActionButtons.transform, false);
            var ibRect = importBtn.GetComponent<RectTransform>();
            ibRect.anchoredPosition = new Vector2(0f, 0f);
            ibRect.sizeDelta = new Vector2(200f, 70f);
            importBtn.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.4f);
            var importLabel = CreateTextObject("Label", "IMPORT", 32, Color.white, TextAnchor.MiddleCenter);
            importLabel.transform.SetParent(importBtn.transform, false);
            StretchToParent(importLabel.GetComponent<RectTransform>());
            importBtn.GetComponent<Button>().onClick.AddListener(() => OpenImportUrlDialog());

            // DELETE button
            var deleteBtn = new GameObject("DeleteBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            deleteBtn.transform.SetParent(loadActionButtons.transform, false);
            var dbRect = deleteBtn.GetComponent<RectTransform>();
            dbRect.anchoredPosition = new Vector2(220f, 0f);
            dbRect.sizeDelta = new Vector2(200f, 70f);
            deleteBtn.GetComponent<Image>().color = new Color(0.7f, 0.2f, 0.2f);
            var deleteLabel = CreateTextObject("Label", "DELETE", 32, Color.white, TextAnchor.MiddleCenter);
            deleteLabel.transform.SetParent(deleteBtn.transform, false);
            StretchToParent(deleteLabel.GetComponent<RectTransform>());
            // Only opens the confirmation; no data is removed until YES has been pressed twice.
            deleteBtn.GetComponent<Button>().onClick.AddListener(() => RequestDelete());

            // Delete confirm area (hidden by default, shown below action buttons)
            deleteConfirmArea = new GameObject("DeleteConfirm", typeof(RectTransform), typeof(Image));
            deleteConfirmArea.transform.SetParent(panel.transform, false);
            var dcaRect = deleteConfirmArea.GetComponent<RectTransform>();
            // The area spans y -335 to -165 of the panel, which covers the action row (-235 to
            // -165); it is added after the row, so while shown it draws over those buttons.
            dcaRect.anchoredPosition = new Vector2(0f, -250f);
            dcaRect.sizeDelta = new Vector2(660f, 170f);
            deleteConfirmArea.GetComponent<Image>().color = new Color(0.35f, 0.1f, 0.1f, 0.9f);

            // Confirm text
            var confirmTextObj = CreateTextObject("ConfirmText", "", 32, Color.white, TextAnchor.MiddleCenter);
            confirmTextObj.transform.SetParent(deleteConfirmArea.transform, false);
            var ctRect = confirmTextObj.GetComponent<RectTransform>();
            ctRect.anchoredPosition = new Vector2(0f, 40f);
            ctRect.sizeDelta = new Vector2(620f, 50f);
            deleteConfirmText = confirmTextObj.GetComponent<Text>();
            // Wrap lets a long slot name in the question run onto more lines instead of
            // overflowing sideways.
            deleteConfirmText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // YES button
            var yesBtn = new GameObject("YesBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            yesBtn.transform.SetParent(deleteConfirmArea.transform, false);
            var yesRect = yesBtn.GetComponent<RectTransform>();
            yesRect.anchoredPosition = new Vector2(-135f, -45f);
            yesRect.sizeDelta = new Vector2(240f, 64f);
            yesBtn.GetComponent<Image>().color = new Color(0.7f, 0.2f, 0.2f);
            var yesLabel = CreateTextObject("Label", "YES", 32, Color.white, TextAnchor.MiddleCenter);
            yesLabel.transform.SetParent(yesBtn.transform, false);
            StretchToParent(yesLabel.GetComponent<RectTransform>());
            yesBtn.GetComponent<Button>().onClick.AddListener(() => ConfirmDelete());

            // NO button
            var noBtn = new GameObject("NoBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            noBtn.transform.SetParent(deleteConfirmArea.transform, false);
            var noRect = noBtn.GetComponent<RectTransform>();
            noRect.anchoredPosition = new Vector2(135f, -45f);
            noRect.sizeDelta = new Vector2(240f, 64f);
            noBtn.GetComponent<Image>().color = new Color(0.4f, 0.4f, 0.45f);
            var noLabel = CreateTextObject("Label", "NO", 32, Color.white, TextAnchor.MiddleCenter);
            noLabel.transform.SetParent(noBtn.transform, false);
            StretchToParent(noLabel.GetComponent<RectTransform>());
            noBtn.GetComponent<Button>().onClick.AddListener(() => CancelDelete());

            // Hidden at build; RequestDelete shows it, and CancelDelete, row clicks, opening and
            // closing hide it again.
            deleteConfirmArea.SetActive(false);

            // CLOSE button (top-right)
            var closeBtn = new GameObject("CloseBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtn.transform.SetParent(panel.transform, false);
            var closeRect = closeBtn.GetComponent<RectTransform>();
            // Anchor and pivot both at the panel's top-right corner, so a zero position puts the
            // 77x77 button flush inside that corner.
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.anchoredPosition = Vector2.zero;
            closeRect.sizeDelta = new Vector2(77f, 77f);
            closeBtn.GetComponent<Image>().color = new Color(0.75f, 0.15f, 0.15f);
            var closeLabel = CreateTextObject("Label", "×", 44, Color.white, TextAnchor.MiddleCenter);
            closeLabel.transform.SetParent(closeBtn.transform, false);
            StretchToParent(closeLabel.GetComponent<RectTransform>());
            closeBtn.GetComponent<Button>().onClick.AddListener(() => CloseLoadDialog());

            // Built hidden; OpenLoadDialog resets the selection and shows it.
            loadDialog.SetActive(false);
        }

        /// <summary>
        /// The import dialog is built on the first call only and reused afterwards; every call
        /// clears the URL field and raises the dialog above its siblings. It goes under mainCanvas
        /// when that is set, otherwise under this component's own transform.
        /// </summary>
        private void OpenImportUrlDialog()
        {
            if (importUrlDialog == null)
            {
                // Create a simple dialog with an InputField
                importUrlDialog = CreateFullScreenPanel("ImportUrlDialog", mainCanvas != null ? mainCanvas.transform : transform);
                importUrlDialog.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
                var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
                panel.transform.SetParent(importUrlDialog.transform, false);
                var panelRect = panel.GetComponent<RectTransform>();
                panelRect.anchorMin = new Vector2(0.5f, 0.5f);
                panelRect.anchorMax = new Vector2(0.5f, 0.5f);
                panelRect.pivot = new Vector2(0.5f, 0.5f);
                panelRect.sizeDelta = new Vector2(900f, 360f);
                panel.GetComponent<Image>().color = new Color(0.16f, 0.16f, 0.2f);

                var title = CreateTextObject("Title", "URLを貼り付け", 34, Color.white, TextAnchor.MiddleCenter);
                title.transform.SetParent(panel.transform, false);
                var titleRect = title.GetComponent<RectTransform>();
                titleRect.anchoredPosition = new Vector2(0f, 130f);
                titleRect.sizeDelta = new Vector2(820f, 50f);

                var inputGo = new GameObject("UrlField", typeof(RectTransform), typeof(Image), typeof(InputField));
                inputGo.transform.SetParent(panel.transform, false);
                var inputRect = inputGo.GetComponent<RectTransform>();
                inputRect.anchoredPosition = new Vector2(0f, 30f);
                inputRect.sizeDelta = new Vector2(820f, 80f);
                inputGo.GetComponent<Image>().color = Color.white;

                var placeholder = CreateTextObject("Placeholder", "https://...", 30, new Color(0.45f, 0.45f, 0.45f), TextAnchor.MiddleLeft);
                placeholder.transform.SetParent(inputGo.transform, false);
                StretchToParent(placeholder.GetComponent<RectTransform>(), new RectOffset(16, 16, 0, 0));

                var textObj = CreateTextObject("Text", "", 30, Color.black, TextAnchor.MiddleLeft);
                textObj.transform.SetParent(inputGo.transform, false);
                StretchToParent(textObj.GetComponent<RectTransform>(), new RectOffset(16, 16, 0, 0));

                // The InputField needs its text and placeholder components assigned before typing
                // is shown; the placeholder is displayed only while the field is empty.
                importUrlInput = inputGo.GetComponent<InputField>();
                importUrlInput.textComponent = textObj.GetComponent<Text>();
                importUrlInput.placeholder = placeholder.GetComponent<Text>();
                ConfigureInputCaret(importUrlInput);

                var okBtn = new GameObject("OK", typeof(RectTransform), typeof(Image), typeof(Button));
                okBtn.transform.SetParent(panel.transform, false);
                var okRect = okBtn.GetComponent<RectTransform>();
                okRect.anchoredPosition = new Vector2(-280f, -110f);
                okRect.sizeDelta = new Vector2(250f, 80f);
                okBtn.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.4f);
                var okLabel = CreateTextObject("Label", "URL取込", 30, Color.white, TextAnchor.MiddleCenter);
                okLabel.transform.SetParent(okBtn.transform, false);
                StretchToParent(okLabel.GetComponent<RectTransform>());
                // Starts the import and hides this dialog at once; the download runs as a
                // coroutine, so its outcome arrives later and any failure is reported by a toast,
                // not here.
                okBtn.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (importUrlInput != null)
                    {
                        ImportYamlFromUrl(importUrlInput.text);
                    }
                    if (importUrlDialog != null)
                    {
                        importUrlDialog.SetActive(false);
                    }
                });

                var fileBtn = new GameObject("File", typeof(RectTransform), typeof(Image), typeof(Button));
                fileBtn.transform.SetParent(panel.transform, false);
                var fileRect = fileBtn.GetComponent<RectTransform>();
                fileRect.anchoredPosition = new Vector2(0f, -110f);
                fileRect.sizeDelta = new Vector2(250f, 80f);
                fileBtn.GetComponent<Image>().color = new Color(0.2f, 0.5f, 0.75f);
                var fileLabel = CreateTextObject("Label", "FILE", 30, Color.white, TextAnchor.MiddleCenter);
                fileLabel.transform.SetParent(fileBtn.transform, false);
                StretchToParent(fileLabel.GetComponent<RectTransform>());
                // Picking a file closes this dialog itself once a path comes back; a cancelled
                // pick leaves it open.
                fileBtn.GetComponent<Button>().onClick.AddListener(() => OpenFileImport());

                var cancelBtn = new GameObject("Cancel", typeof(RectTransform), typeof(Image), typeof(Button));
                cancelBtn.transform.SetParent(panel.transform, false);
                var cancelRect = cancelBtn.GetComponent<RectTransform>();
                cancelRect.anchoredPosition = new Vector2(280f, -110f);
                cancelRect.sizeDelta = new Vector2(250f, 80f);
                cancelBtn.GetComponent<Image>().color = new Color(0.45f, 0.45f, 0.5f);
                var cancelLabel = CreateTextObject("Label", "CANCEL", 30, Color.white, TextAnchor.MiddleCenter);
                cancelLabel.transform.SetParent(cancelBtn.transform, false);
                StretchToParent(cancelLabel.GetComponent<RectTransform>());
                cancelBtn.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (importUrlDialog != null)
                    {
                        importUrlDialog.SetActive(false);
                    }
                });
            }

            // Cleared on every open, so a URL typed on an earlier visit is not shown again.
            if (importUrlInput != null)
            {
                importUrlInput.text = "";
            }
            // Last sibling draws above every panel already under the same parent.
            importUrlDialog.transform.SetAsLastSibling();
            importUrlDialog.SetActive(true);
        }

        // ---------- Load Dialog Logic ----------
        public void OpenLoadDialog()
        {
            // Returns silently when the dialog was never built. Selection and any pending
            // confirmation are reset so nothing picked on an earlier visit carries over.
            if (loadDialog == null) return;
            selectedLoadName = null;
            deleteConfirmStep = 0;
            if (deleteConfirmArea != null) deleteConfirmArea.SetActive(false);
            RefreshLoadList();
            loadDialog.SetActive(true);
        }

        /// <summary>
        /// Also resets selection and the confirmation step, so reopening starts with nothing
        /// selected and the confirm area hidden.
        /// </summary>
        private void CloseLoadDialog()
        {
            if (loadDialog != null) loadDialog.SetActive(false);
            selectedLoadName = null;
            deleteConfirmStep = 0;
            if (deleteConfirmArea != null) deleteConfirmArea.SetActive(false);
        }

        /// <summary>
        /// Rebuilds every row from the saved name list each time it is called; selecting a row
        /// calls this again, which is how the highlight moves. With no saved names the list is
        /// simply left empty.
        /// </summary>
        private void RefreshLoadList()
        {
            Debug.Log($"[Nodegram] RefreshLoadList loadListContent={loadListContent != null}");
            if (loadListContent == null) return;

            // collect children first to avoid modifying a hierarchy while iterating
            var children = new List<GameObject>();
            // DestroyImmediate removes the old rows now; Destroy would keep them until the end of
            // the frame, and the layout rebuild at the end of this method would still count them.
            foreach (Transform child in loadListContent) children.Add(child.gameObject);
            foreach (var child in children)
                DestroyImmediate(child);

            var slots = GetSaveSlots();
            Debug.Log($"[Nodegram] RefreshLoadList slots count={slots.Count}");
            foreach (var slotName in slots)
            {
                // Each row's click handler keeps its own name, so clicking a row selects that
                // row's name and not the last one in the list.
                var capturedName = slotName;
                var itemGo = new GameObject("Item_" + capturedName, typeof(RectTransform), typeof(Image), typeof(Button));
                itemGo.transform.SetParent(loadListContent, false);
                var itemRect = itemGo.GetComponent<RectTransform>();
                // Width 0 is replaced by the layout group, which stretches each row to the content
                // width.
                itemRect.sizeDelta = new Vector2(0f, 64f);

                // The selected row is drawn blue and every other row grey; a name matches only by
                // exact string equality.
                bool isSelected = capturedName == selectedLoadName;
                itemGo.GetComponent<Image>().color = isSelected
                    ? new Color(0.2f, 0.5f, 0.8f)
                    : new Color(0.25f, 0.25f, 0.3f);

                var labelGo = CreateTextObject("Label", capturedName, 28, Color.white, TextAnchor.MiddleLeft);
                labelGo.transform.SetParent(itemGo.transform, false);
                var labelRect = labelGo.GetComponent<RectTransform>();
                labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(16f, 0f); labelRect.offsetMax = new Vector2(-16f, 0f);
                var labelText = labelGo.GetComponent<Text>();
                labelText.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Long names wrap inside the 64-high row and lines beyond its height are cut off.
                labelText.verticalOverflow = VerticalWrapMode.Truncate;

                // makes VerticalLayoutGroup (child force expand) preserve this height
                var le = itemGo.AddComponent<LayoutElement>();
                le.minHeight = 64f;
                le.preferredHeight = 64f;

                // Selecting a row also cancels a pending delete confirmation, so a delete question
                // never refers to a row other than the one the user sees selected.
                itemGo.GetComponent<Button>().onClick.AddListener(() =>
                {
                    selectedLoadName = capturedName;
                    deleteConfirmStep = 0;
                    if (deleteConfirmArea != null) deleteConfirmArea.SetActive(false);
                    RefreshLoadList();
                });
            }

            // force layout so content size is correct and the ScrollRect scrolls properly
            Canvas.ForceUpdateCanvases();
            // Rebuilding the content layout now gives it its final height in this frame, so the
            // ScrollRect clamps against the real list size.
            if (loadListContent is RectTransform rt)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }

        /// <summary>
        /// Does nothing until a row is selected. The dialog closes whether the load succeeded or
        /// not, and the outcome is shown by flashing loadButton: white first, then green on success
        /// or red on failure, a colour it keeps afterwards.
        /// </summary>
        private void ExecuteLoad()
        {
            if (string.IsNullOrEmpty(selectedLoadName)) return;
            bool success = LoadFromPlayerPrefs(selectedLoadName);
            CloseLoadDialog();

            if (loadButton != null)
            {
                var c = success ? new Color(0.3f, 0.65f, 0.45f) : new Color(0.8f, 0.2f, 0.2f);
                StartCoroutine(FlashButtonColor(loadButton, c));
            }
        }

        /// <summary>
        /// First step of the delete: with a selected name, sets the step to 1 and asks the first
        /// question naming that slot.
        /// </summary>
        private void RequestDelete()
        {
            if (string.IsNullOrEmpty(selectedLoadName)) return;
            deleteConfirmStep = 1;
            if (deleteConfirmText != null)
            {
                deleteConfirmText.text = $"「{selectedLoadName}」を削除しますか？";
            }
            if (deleteConfirmArea != null) deleteConfirmArea.SetActive(true);
        }

        /// <summary>
        /// YES advances a two-step confirmation. At step 1 it moves to step 2, fixes the name to
        /// delete in pendingDeleteName and asks again; at step 2 it deletes that name's data and
        /// removes it from the slot list. At step 0 it does nothing.
        /// </summary>
        private void ConfirmDelete()
        {
            if (deleteConfirmStep == 1)
            {
                deleteConfirmStep = 2;
                // The name is fixed here, so the second YES deletes the slot named in the first
                // question.
                pendingDeleteName = selectedLoadName;
                if (deleteConfirmText != null)
                    deleteConfirmText.text = "本当に削除しますか？（元に戻せません）";
            }
            else if (deleteConfirmStep == 2)
            {
                // actually delete
                if (!string.IsNullOrEmpty(pendingDeleteName))
                {
                    // Removes the stored document and then the name, so the refreshed list no
                    // longer shows it.
                    PlayerPrefs.DeleteKey(SaveKeyPrefix + pendingDeleteName);
                    var list = GetSaveSlots();
                    list.Remove(pendingDeleteName);
                    SetSaveSlots(list);

                    // Clears the selection only if it still points at the removed slot, so LOAD or
                    // DELETE cannot act on a name that no longer exists.
                    if (selectedLoadName == pendingDeleteName)
                        selectedLoadName = null;
                }
                deleteConfirmStep = 0;
                pendingDeleteName = null;
                if (deleteConfirmArea != null) deleteConfirmArea.SetActive(false);
                RefreshLoadList();
            }
        }

        /// <summary>
        /// Returns to step 0 and hides the area while keeping the selected row, so DELETE can be
        /// pressed again for it.
        /// </summary>
        private void CancelDelete()
        {
            deleteConfirmStep = 0;
            pendingDeleteName = null;
            if (deleteConfirmArea != null) deleteConfirmArea.SetActive(false);
        }

        /// <summary>
        /// Returns whether auto-save is on for name. A name with no stored flag reads the default
        /// 1, so it is on; for example, a name saved for the first time reads true. An empty or
        /// null name also gives true.
        /// </summary>
        private bool GetAutoSaveFlag(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            var key = AutoSaveFlagPrefix + name;
            return PlayerPrefs.GetInt(key, 1) != 0;
        }

        /// <summary>
        /// An empty or null name stores nothing. The flag is written as 1 or 0 and flushed to disk
        /// at once.
        /// </summary>
        private void SetAutoSaveFlag(string name, bool on)
        {
            if (string.IsNullOrEmpty(name)) return;
            var key = AutoSaveFlagPrefix + name;
            PlayerPrefs.SetInt(key, on ? 1 : 0);
            PlayerPrefs.Save();
        }

        // ---------- Save/Load ----------
        private void SaveToPlayerPrefs(string fileName)
        {
            // The document is serialized twice: first to a JSON string, which is then stored as a
            // string field of SaveData, so the saved value is JSON holding the document JSON as
            // escaped text. A failure is only logged; the caller is not told.
            try
            {
                var docJson = JsonUtility.ToJson(document);
                var wrapper = new SaveData { fileName = fileName, documentJson = docJson };
                var json = JsonUtility.ToJson(wrapper);
                PlayerPrefs.SetString(SaveKeyPrefix + fileName, json);
                PlayerPrefs.Save();
                Debug.Log($"[Nodegram] Auto-saved: {fileName}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Nodegram] Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false and leaves the current document in place when the key is missing, the
        /// wrapper or its inner JSON is empty, or the inner parse gives null. Any exception is
        /// logged and also gives false.
        /// </summary>
        private bool LoadFromPlayerPrefs(string fileName)
        {
            try
            {
                var key = SaveKeyPrefix + fileName;
                if (!PlayerPrefs.HasKey(key)) return false;

                var json = PlayerPrefs.GetString(key);
                var wrapper = JsonUtility.FromJson<SaveData>(json);
                if (wrapper == null || string.IsNullOrEmpty(wrapper.documentJson)) return false;

                var doc = JsonUtility.FromJson<NodegramDocument>(wrapper.documentJson);
                if (doc == null) return false;

                // Order matters: the engine is created over the new document, the history is
                // cleared, and then the loaded state is recorded as the first undo entry, so undo
                // cannot go back to the previous document.
                document = doc;
                currentFileName = fileName;
                engine = new NodegramEngine(document);
                undoStack.Clear();
                redoStack.Clear();
                RecordStateForUndo();
                RebuildUI();
                Debug.Log($"[Nodegram] Loaded: {fileName}");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Nodegram] Load failed: {ex.Message}");
                return false;
            }
        }

        public void OnSaveButtonClicked()
        {
            OpenSaveDialog();
        }

        public void OnLoadButtonClicked()
        {
            OpenLoadDialog();
        }

        /// <summary>
        /// Quitting goes through the YES/NO dialog; only YES calls Application.Quit.
        /// </summary>
        public void OnQuitButtonClicked()
        {
            ShowDialog(quitDialog);
        }

        /// <summary>
        /// CreateDialogPanel returns the 700x480 panel, and its parent is the full-screen overlay
        /// kept as saveDialog. The title sits at y 180, the name field at y 70, the auto-save box
        /// at (-280, -40) and the buttons at y -160.
        /// </summary>
        void SetupSaveDialogUI()
        {
            var panel = CreateDialogPanel("SaveDialog", "SAVE", new Vector2(700f, 480f));
            saveDialog = panel.parent.gameObject;

            saveNameInput = CreateInputField(panel, "NameField", 30);
            var inputRect = saveNameInput.GetComponent<RectTransform>();
            inputRect.anchoredPosition = new Vector2(0f, 70f);
            inputRect.sizeDelta = new Vector2(620f, 80f);

            // Auto-save check: the box toggles saveAutoSaveOn, and its fill shows the value.
            var autoSaveBox = new GameObject("AutoSaveCheck", typeof(RectTransform), typeof(Image), typeof(Button));
            autoSaveBox.transform.SetParent(panel, false);
            var boxRect = autoSaveBox.GetComponent<RectTransform>();
            boxRect.anchoredPosition = new Vector2(-280f, -40f);
            boxRect.sizeDelta = new Vector2(60f, 60f);
            autoSaveBox.GetComponent<Image>().color = Color.white;
            // The fill is the visible check mark: shown while saveAutoSaveOn is true, hidden
            // otherwise; OpenSaveDialog sets both from the stored flag.
            saveAutoSaveFill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            saveAutoSaveFill.transform.SetParent(autoSaveBox.transform, false);
            StretchToParent(saveAutoSaveFill.GetComponent<RectTransform>(), new RectOffset(10, 10, 10, 10));
            saveAutoSaveFill.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.4f);
            var autoSaveLabel = CreateTextObject("AutoSaveLabel", "AUTO SAVE", 30, Color.white, TextAnchor.MiddleLeft);
            autoSaveLabel.transform.SetParent(panel, false);
            autoSaveLabel.GetComponent<RectTransform>().anchoredPosition = new Vector2(-180f, -40f);
            // Only the dialog's own value changes here; the flag is stored when ExecuteSave runs.
            autoSaveBox.GetComponent<Button>().onClick.AddListener(() =>
            {
                saveAutoSaveOn = !saveAutoSaveOn;
                saveAutoSaveFill.SetActive(saveAutoSaveOn);
            });

            CreateDialogButton(panel, "SAVE", new Vector2(-135f, -160f), new Color(0.2f, 0.55f, 0.85f), () => ExecuteSave());
            // Cancel only hides the dialog; the next open fills the field and the box again from
            // currentFileName.
            CreateDialogButton(panel, "CANCEL", new Vector2(135f, -160f), new Color(0.45f, 0.45f, 0.5f), () => saveDialog.SetActive(false));
            saveDialog.SetActive(false);
        }

        void SetupQuitDialogUI()
        {
            // YES quits the application and NO just hides the dialog.
            quitDialog = CreateConfirmDialog("QuitDialog", "終了しますか？", () => Application.Quit(), () => quitDialog.SetActive(false));
        }

        void SetupDeleteConnectionDialogUI()
        {
            // The same dialog serves both kinds of link; ConfirmDeleteConnection acts on whichever
            // pending field was set when it was shown.
            deleteConnectionDialog = CreateConfirmDialog("DeleteConnectionDialog", "接続を削除しますか？", () => ConfirmDeleteConnection(), () => CloseDeleteConnectionDialog());
        }

        /// <summary>
        /// A dimmed full-screen overlay with a centred panel and its title, left active so that its
        /// children are built while it is active; the caller hides it. Returns the panel.
        /// </summary>
        private Transform CreateDialogPanel(string name, string title, Vector2 size)
        {
            // The title's y is size.y / 2 - 60, which places it 60 units below the panel's top
            // edge; for example 480 gives 180 and 300 gives 90.
            var dialog = CreateFullScreenPanel(name, mainCanvas != null ? mainCanvas.transform : transform);
            dialog.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(dialog.transform, false);
            panel.GetComponent<RectTransform>().sizeDelta = size;
            panel.GetComponent<Image>().color = new Color(0.16f, 0.16f, 0.2f);
            var titleObj = CreateTextObject("Title", title, 34, Color.white, TextAnchor.MiddleCenter);
            titleObj.transform.SetParent(panel.transform, false);
            titleObj.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, size.y / 2f - 60f);
            return panel.transform;
        }

        /// <summary>
        /// Every button is 240x70 with its label stretched over it; the label text also names the
        /// object, as in "SAVEBtn".
        /// </summary>
        private void CreateDialogButton(Transform parent, string label, Vector2 position, Color color, UnityAction onClick)
        {
            var btn = new GameObject(label + "Btn", typeof(RectTransform), typeof(Image), typeof(Button));
            btn.transform.SetParent(parent, false);
            var btnRect = btn.GetComponent<RectTransform>();
            btnRect.anchoredPosition = position;
            btnRect.sizeDelta = new Vector2(240f, 70f);
            btn.GetComponent<Image>().color = color;
            var labelObj = CreateTextObject("Label", label, 32, Color.white, TextAnchor.MiddleCenter);
            labelObj.transform.SetParent(btn.transform, false);
            StretchToParent(labelObj.GetComponent<RectTransform>());
            btn.GetComponent<Button>().onClick.AddListener(onClick);
        }

        /// <summary>
        /// A hidden YES/NO confirmation whose panel title is the question.
        /// </summary>
        private GameObject CreateConfirmDialog(string name, string message, UnityAction onYes, UnityAction onNo)
        {
            // The panel is 300 tall (y -150 to 150) and the buttons, 70 tall at y -70, span -105
            // to -35, below the title at y 90.
            var panel = CreateDialogPanel(name, message, new Vector2(700f, 300f));
            CreateDialogButton(panel, "YES", new Vector2(-135f, -70f), new Color(0.7f, 0.2f, 0.2f), onYes);
            CreateDialogButton(panel, "NO", new Vector2(135f, -70f), new Color(0.4f, 0.4f, 0.45f), onNo);
            // Hidden before it is returned, so callers show it later through ShowDialog.
            panel.parent.gameObject.SetActive(false);
            return panel.parent.gameObject;
        }

        private void ShowDialog(GameObject dialog)
        {
            // A dialog that was never built is skipped silently.
            if (dialog == null) return;
            // Moving it to last sibling draws it above the panels created after it.
            dialog.transform.SetAsLastSibling();
            dialog.SetActive(true);
        }

        /// <summary>
        /// Prefills the name with currentFileName and the box with that name's stored flag, which
        /// is on unless a 0 was stored for it.
        /// </summary>
        private void OpenSaveDialog()
        {
            if (saveDialog == null) return;
            saveNameInput.text = currentFileName;
            saveAutoSaveOn = GetAutoSaveFlag(currentFileName);
            saveAutoSaveFill.SetActive(saveAutoSaveOn);
            ShowDialog(saveDialog);
        }

        /// <summary>
        /// An existing name is overwritten without counting against the limit; a new name is added
        /// to the slot list first, and only then is the document written. The flag is stored next
        /// and the saved name becomes the current one.
        /// </summary>
        private void ExecuteSave()
        {
            // An empty name saves nothing and leaves the dialog open.
            string name = saveNameInput.text;
            if (string.IsNullOrEmpty(name)) return;
            var slots = GetSaveSlots();
            if (!slots.Contains(name))
            {
                // A new name that finds the list full is not saved, so no data is stored that the
                // load dialog cannot reach.
                if (slots.Count >= MaxSaveSlots) { ShowToastMessage("これ以上保存できません"); return; }
                slots.Add(name);
                SetSaveSlots(slots);
            }
            SaveToPlayerPrefs(name);
            SetAutoSaveFlag(name, saveAutoSaveOn);
            currentFileName = name;
            saveDialog.SetActive(false);
        }

        // A file picked on the platform goes through the same import as a typed URL.
        private void OpenFileImport()
        {
            // A null path stores nothing and keeps the dialog open. A picked path is resolved to
            // an absolute path and turned into a file URI, so UnityWebRequest reads it the same
            // way it reads a web address.
            FilePicker.PickFile(path =>
            {
                if (path == null) return;
                if (importUrlDialog != null) importUrlDialog.SetActive(false);
                ImportYamlFromUrl(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
            });
        }

        /// <summary>
        /// Returns at once; the download and parse run as a coroutine on this component.
        /// </summary>
        private void ImportYamlFromUrl(string url)
        {
            StartCoroutine(ImportYamlRoutine(url));
        }

        /// <summary>
        /// Fetches url and parses the text as YAML into a new document. Any failure (bad URL,
        /// failed request or parse error) shows a toast and leaves the current document as it was.
        /// </summary>
        private IEnumerator ImportYamlRoutine(string url)
        {
            UnityWebRequest request;
            // Creating the request sits in its own try because C# does not allow yield return
            // inside a try block that has a catch clause; the wait happens outside it.
            try { request = UnityWebRequest.Get(url); }
            catch (Exception ex)
            {
                // A malformed URL fails here, before any request is sent.
                ShowToastMessage("読み込みに失敗しました: " + ex.Message);
                yield break;
            }
            NodegramDocument doc;
            // The using block disposes the request on every exit, including each early yield
            // break.
            using (request)
            {
                yield return request.SendWebRequest();
                // Any result other than Success, such as a connection or HTTP error, ends the
                // import with request.error in the toast.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    ShowToastMessage("読み込みに失敗しました: " + request.error);
                    yield break;
                }
                try { doc = NodegramYaml.Deserialize(request.downloadHandler.text); }
                catch (Exception ex)
                {
                    ShowToastMessage("読み込みに失敗しました: " + ex.Message);
                    yield break;
                }
            }
            // The document is put in place as LoadFromPlayerPrefs does, with a fresh undo history.
            // It starts unnamed, as at start, so auto-save does not write it over the last slot.
            document = doc;
            currentFileName = "untitled";
            engine = new NodegramEngine(document);
            undoStack.Clear();
            redoStack.Clear();
            RecordStateForUndo();
            RebuildUI();
        }

        /// <summary>
        /// The two Show methods each set one pending target and clear the other, so
        /// ConfirmDeleteConnection acts on the kind chosen last.
        /// </summary>
        public void ShowDeleteConnectionDialog(ConnectionData conn)
        {
            pendingDeleteConnection = conn;
            pendingDeleteParentChildNodeId = null;
            ShowDialog(deleteConnectionDialog);
        }

        /// <summary>
        /// Here the link is the child's own parent link, so only the child's id is kept.
        /// </summary>
        public void ShowDeleteParentChildConnectionDialog(string childNodeId)
        {
            pendingDeleteConnection = null;
            pendingDeleteParentChildNodeId = childNodeId;
            ShowDialog(deleteConnectionDialog);
        }

        /// <summary>
        /// Removes the pending connection when one is set, then, when a node's id matches the
        /// pending child id, clears its parentNodeId to an empty string and its textureParentIds
        /// list. The change is recorded for undo before the UI is rebuilt.
        /// </summary>
        private void ConfirmDeleteConnection()
        {
            if (pendingDeleteConnection != null) document.connections.Remove(pendingDeleteConnection);
            // Find gives null when no node's id equals the pending id, and then the node steps are
            // skipped.
            var child = document.nodes.Find(n => n.id == pendingDeleteParentChildNodeId);
            if (child != null) child.parentNodeId = "";
            // A Texture's links are its textureParentIds; its line is removed with all of them.
            if (child != null && child.textureParentIds != null) child.textureParentIds.Clear();
            RecordStateForUndo();
            RebuildUI();
            CloseDeleteConnectionDialog();
        }

        /// <summary>
        /// Both targets are cleared on YES and on NO, so a later YES cannot act on an earlier
        /// target.
        /// </summary>
        private void CloseDeleteConnectionDialog()
        {
            pendingDeleteConnection = null;
            pendingDeleteParentChildNodeId = null;
            deleteConnectionDialog.SetActive(false);
        }

        /// <summary>
        /// Brings the canvas and the views back in line with the current screen size, for a resize
        /// the UI missed: the canvas is updated, the views' offsets and scales are re-applied and the
        /// UI is rebuilt for the current mode.
        /// </summary>
        public void ForceViewportResync()
        {
            // The canvas is updated before the stored offsets and scales are re-applied, so the
            // rebuild below sees the current screen size.
            Canvas.ForceUpdateCanvases();
            if (viewContainer != null)
            {
                viewContainer.localScale = new Vector3(viewScale, viewScale, 1f);
                viewContainer.anchoredPosition = viewOffset;
            }
            if (layoutViewContainer != null)
            {
                layoutViewContainer.localScale = new Vector3(layoutViewScale, layoutViewScale, 1f);
                layoutViewContainer.anchoredPosition = layoutViewOffset;
            }
            RebuildUI();
        }

        /// <summary>
        /// Shows white for 0.15 seconds, then sets normalColor, which stays. WaitForSecondsRealtime
        /// keeps the flash length even when Time.timeScale is 0. A null image does nothing.
        /// </summary>
        private IEnumerator FlashButtonColor(Image img, Color normalColor)
        {
            if (img == null) yield break;
            img.color = Color.white;
            yield return new WaitForSecondsRealtime(0.15f);
            img.color = normalColor;
        }
    }
}
