/*
 * Builds a hidden edit dialog at runtime from plain GameObjects and legacy UI components, and
 * adjusts Dropdown controls. SetupEditDialogUI creates a panel holding a label, an input field, OK
 * and Cancel buttons and a color button. It stores the dialog, input field, color button and color
 * label in shared fields. It leaves the dialog inactive, so it must be activated before it
 * appears. AddDropdownArrowStripper keeps a full-width-space-plus-arrow suffix out of a dropdown
 * caption. ResizeDropdownTemplate sizes the expanded list to fit its options and turns on
 * scrolling only past six options.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        // ==========================================
        // ★ 編集用ダイアログUIのセットアップ
        // ==========================================
        void SetupEditDialogUI(Transform parent)
        {
            // A new RectTransform anchors to the parent's center, so this 400x200 panel is
            // centered. Each child's anchoredPosition below is an offset from the panel's center.
            editDialog = new GameObject("EditDialog", typeof(RectTransform), typeof(Image));
            // Passing false for worldPositionStays makes the size and position set next count in
            // the parent's local space.
            editDialog.transform.SetParent(parent, false);
            RectTransform dlgRect = editDialog.GetComponent<RectTransform>();
            dlgRect.sizeDelta = new Vector2(400, 200);
            dlgRect.anchoredPosition = Vector2.zero;
            var dlgBg = editDialog.GetComponent<Image>();
            // With no sprite, the Image draws a flat rectangle in its color; alpha 0.95 lets a
            // little of the background show through.
            dlgBg.sprite = null;
            dlgBg.color = new Color(0.2f, 0.2f, 0.25f, 0.95f);

            GameObject labelObj = CreateTextObject("Label", "Edit Node Value", 20, Color.white, TextAnchor.MiddleCenter);
            labelObj.transform.SetParent(editDialog.transform, false);
            labelObj.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 60);

            GameObject inputObj = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField));
            inputObj.transform.SetParent(editDialog.transform, false);
            RectTransform inputRect = inputObj.GetComponent<RectTransform>();
            inputRect.sizeDelta = new Vector2(300, 40);
            inputRect.anchoredPosition = new Vector2(0, 10);
            
            var inputImg = inputObj.GetComponent<Image>();
            inputImg.sprite = null;
            inputImg.color = Color.white;

            GameObject textObj = CreateTextObject("Text", "", 18, Color.black, TextAnchor.MiddleLeft);
            textObj.transform.SetParent(inputObj.transform, false);
            RectTransform textRect = textObj.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one;
            // The text stretches across the whole input field, and a sizeDelta of -20 insets it 10
            // units from each side.
            textRect.sizeDelta = new Vector2(-20, 0); textRect.anchoredPosition = Vector2.zero;

            editInputField = inputObj.GetComponent<InputField>();
            // InputField draws typed characters only through textComponent, so without this
            // assignment the field would show nothing.
            editInputField.textComponent = textObj.GetComponent<Text>();

            // OKボタン
            GameObject okObj = new GameObject("OKButton", typeof(RectTransform), typeof(Image), typeof(Button));
            okObj.transform.SetParent(editDialog.transform, false);
            RectTransform okRect = okObj.GetComponent<RectTransform>();
            okRect.sizeDelta = new Vector2(100, 40);
            // The buttons are 100 wide and sit at x = -80 and x = 80, so their facing edges are at
            // -30 and 30, leaving a 60-unit gap.
            okRect.anchoredPosition = new Vector2(-80, -80);
            okObj.GetComponent<Image>().sprite = null;
            okObj.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.3f);
            
            GameObject okTxtObj = CreateTextObject("Text", "OK", 18, Color.white, TextAnchor.MiddleCenter);
            okTxtObj.transform.SetParent(okObj.transform, false); StretchToParent(okTxtObj.GetComponent<RectTransform>());
            // OK and Cancel both only deactivate the dialog, and the entered text remains in
            // editInputField. The null check skips the call if the dialog object has been
            // destroyed.
            okObj.GetComponent<Button>().onClick.AddListener(() => { 
                if(editDialog != null) editDialog.SetActive(false); 
            });

            // Cancelボタン
            GameObject cancelObj = new GameObject("CancelButton", typeof(RectTransform), typeof(Image), typeof(Button));
            cancelObj.transform.SetParent(editDialog.transform, false);
            RectTransform cancelRect = cancelObj.GetComponent<RectTransform>();
            cancelRect.sizeDelta = new Vector2(100, 40);
            cancelRect.anchoredPosition = new Vector2(80, -80);
            cancelObj.GetComponent<Image>().sprite = null;
            cancelObj.GetComponent<Image>().color = new Color(0.7f, 0.2f, 0.2f);
            
            GameObject cancelTxtObj = CreateTextObject("Text", "Cancel", 18, Color.white, TextAnchor.MiddleCenter);
            cancelTxtObj.transform.SetParent(cancelObj.transform, false); StretchToParent(cancelTxtObj.GetComponent<RectTransform>());
            cancelObj.GetComponent<Button>().onClick.AddListener(() => { 
                if(editDialog != null) editDialog.SetActive(false); 
            });

            // カラーボタン
            editColorButton = new GameObject("ColorButton", typeof(RectTransform), typeof(Image), typeof(Button));
            editColorButton.transform.SetParent(editDialog.transform, false);
            RectTransform colorRect = editColorButton.GetComponent<RectTransform>();
            colorRect.sizeDelta = new Vector2(300, 40);
            colorRect.anchoredPosition = new Vector2(0, -40);
            editColorButton.GetComponent<Image>().sprite = null;

            GameObject colorTxtObj = CreateTextObject("Text", "COLOR: WHITE", 16, Color.white, TextAnchor.MiddleCenter);
            colorTxtObj.transform.SetParent(editColorButton.transform, false); StretchToParent(colorTxtObj.GetComponent<RectTransform>());
            // The label is kept in a field so its "COLOR: WHITE" text can be rewritten later.
            editColorText = colorTxtObj.GetComponent<Text>();
            editColorButton.GetComponent<Button>().onClick.AddListener(() => { });

            // The dialog is hidden once it is built.
            editDialog.SetActive(false);
        }

        // ==========================================
        // ドロップダウンの矢印表示を制御
        // ==========================================
        void AddDropdownArrowStripper(Dropdown ddl)
        {
            // A null dropdown is ignored, and no listener is added.
            if (ddl == null) return;

            // The caption is stripped right away for the current selection. The listener then
            // strips it again after each change, because Dropdown rewrites the caption from the
            // option text.
            StripArrowText(ddl);
            
            ddl.onValueChanged.AddListener((int _) => {
                StripArrowText(ddl);
            });
        }

        void StripArrowText(Dropdown ddl)
        {
            if (ddl != null && ddl.captionText != null)
            {
                string currentText = ddl.captionText.text;
                if (currentText.Contains("\u3000▼"))
                {
                    ddl.captionText.text = currentText.Replace("\u3000▼", "");
                }
            }
        }
        
        // ドロップダウンのテンプレート（展開後）のサイズを、オプション数に合わせて調整しスクロールバーを制御する
        void ResizeDropdownTemplate(Dropdown ddl)
        {
            if (ddl == null) return;

            var rect = ddl.GetComponent<RectTransform>();
            // The width falls back to 285 when there is no RectTransform. sizeDelta.x equals the
            // width only for non-stretched anchors.
            float buttonWidth = rect != null ? rect.sizeDelta.x : 285f;
            int optionCount = ddl.options != null ? ddl.options.Count : 0;
            // The list is looked up as a direct child named exactly "Template". Without it,
            // nothing is changed.
            Transform templateTr = ddl.transform.Find("Template");
            if (templateTr == null) return;

            bool needsScroll = optionCount > 6;

            var scrollRect = templateTr.GetComponent<ScrollRect>();
            if (scrollRect != null)
            {
                scrollRect.vertical = needsScroll;
                scrollRect.horizontal = false;
                
                Transform scrollbarTr = templateTr.Find("Scrollbar");
                if (scrollbarTr != null)
                {
                    scrollbarTr.gameObject.SetActive(needsScroll);
                    // When scrolling is not needed, the scrollbar is unlinked as well as hidden,
                    // so the ScrollRect stops driving it.
                    scrollRect.verticalScrollbar = needsScroll ? scrollbarTr.GetComponent<Scrollbar>() : null;
                }
            }

            var templateRect = templateTr.GetComponent<RectTransform>();
            if (templateRect != null)
            {
                // Each option gets 120 units, with at least one row and at most 720, which is six
                // rows and matches the scroll threshold. For example, 3 options give 360, 0
                // options give 120, and 10 options are capped at 720 and scroll.
                float height = Mathf.Min(120 * Mathf.Max(optionCount, 1), 720);
                
                float maxWidth = buttonWidth;
                if (ddl.options != null)
                {
                    foreach (var opt in ddl.options)
                    {
                        // The text is measured at size 56 plus 60 of padding, and the list is
                        // never narrower than the button. For example, a 200-wide text gives 260,
                        // which a 285-wide button overrides.
                        float textWidth = CalculateTextWidth(opt.text, 56) + 60f; 
                        if (textWidth > maxWidth) maxWidth = textWidth;
                    }
                }
                
                templateRect.sizeDelta = new Vector2(maxWidth, height);
            }
        }
    }
}
