/*
 * Implements a press-and-drag overlay menu on one UI element. A press shows the menu container.
 * Dragging highlights whichever menu image lies under the pointer. Releasing either runs that
 * image's action, toggles playback after a plain tap, or does nothing. The three pointer callbacks
 * share isHolding, startPosition, hasDragged and currentSelectedTarget, so OnPointerDown must run
 * first to set them up. Hit-testing is done by hand against each image's screen rectangle instead
 * of through Button components.
 */
using UnityEngine;

namespace Nodegram
{
    public class GesturePlayButton : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IPointerUpHandler
    {
        [Header("Menu UI References")]
        public GameObject menuContainer; 
        public UnityEngine.UI.Image undoButton;
        public UnityEngine.UI.Image redoButton;
        public UnityEngine.UI.Image layoutButton;
        public UnityEngine.UI.Image editButton;
        public UnityEngine.UI.Image saveButton;
        public UnityEngine.UI.Image loadButton;
        public UnityEngine.UI.Image quitButton;
        public UnityEngine.UI.Image fitButton;
        public UnityEngine.UI.Image refreshButton;

        [Header("Aesthetics")]
        public Color normalColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        public Color highlightColor = new Color(0f, 0.8f, 1f, 1f);

        /// <summary>
        /// When true, a tap without a drag does nothing on release instead of toggling playback.
        /// </summary>
        public bool menuMode = false;

        /// <summary>
        /// Set only by OnPointerDown, so OnDrag and OnPointerUp ignore pointer events that did not
        /// begin with a press on this element.
        /// </summary>
        private bool isHolding = false;
        private Vector2 startPosition;
        private UnityEngine.UI.Image currentSelectedTarget;
        
        // A threshold to ensure the player actually starts hovering a target, not just clicks
        private const float DragThreshold = 20f; 
        /// <summary>
        /// Once set, it stays true until the next press. For example, moving 25 px away and back to
        /// the start still counts as a drag.
        /// </summary>
        private bool hasDragged = false;

        private void Start()
        {
            // Keeps the menu hidden until the first press.
            if (menuContainer != null) menuContainer.SetActive(false);
            ResetHighlights();
        }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            isHolding = true;
            startPosition = eventData.position;
            hasDragged = false;
            currentSelectedTarget = null;

            // The container is activated before the buttons are toggled and tested, because
            // IsPointOverImage needs activeInHierarchy, which is false while the parent is
            // inactive.
            if (menuContainer != null) menuContainer.SetActive(true);

            // Context-sensitive: Update the fourth button based on current mode
            if (NodegramStateManager.Instance != null)
            {
                AppMode currentMode = NodegramStateManager.Instance.CurrentMode;
                if (editButton != null)
                {
                    // The Edit image is hidden while already in Editor mode, and the Layout image
                    // while in Layout mode. Hidden images fail the activeInHierarchy check, so
                    // they can never be selected.
                    editButton.gameObject.SetActive(currentMode != AppMode.Editor);
                }
                if (layoutButton != null)
                {
                    layoutButton.gameObject.SetActive(currentMode != AppMode.Layout);
                }
            }

            ResetHighlights();
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!isHolding) return;

            // Calculate displacement from the initial press
            float distance = Vector2.Distance(startPosition, eventData.position);
            // The comparison is strict and measured in screen pixels. A move of exactly 20 px does
            // not count as a drag, while 20.1 px does.
            if (distance > DragThreshold)
            {
                hasDragged = true;
            }

            // Perform manual UI hit-testing since these are raw UI Images, not Buttons
            UnityEngine.UI.Image hovered = CheckHoveredButton(eventData.position);
            
            // The highlight is repainted only when the hovered image changes. ResetHighlights
            // clears the previous highlight before the new image is coloured.
            if (hovered != currentSelectedTarget)
            {
                ResetHighlights();
                currentSelectedTarget = hovered;
                if (currentSelectedTarget != null)
                {
                    currentSelectedTarget.color = highlightColor;
                }
            }
        }

        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!isHolding) return;
            isHolding = false;

            if (menuContainer != null) menuContainer.SetActive(false);

            // A target can be chosen before the threshold is crossed, but its action fires only
            // after a real drag. A drag that ends over no image runs no action and does not toggle
            // playback.
            if (hasDragged && currentSelectedTarget != null)
            {
                // Execute overlay action
                if (currentSelectedTarget == undoButton) NodegramMain.Instance.Undo();
                else if (currentSelectedTarget == redoButton) NodegramMain.Instance.Redo();
                else if (currentSelectedTarget == layoutButton) NodegramStateManager.Instance.ChangeMode(AppMode.Layout);
                else if (currentSelectedTarget == editButton) NodegramStateManager.Instance.ChangeMode(AppMode.Editor);
                else if (currentSelectedTarget == saveButton) NodegramMain.Instance.OnSaveButtonClicked();
                else if (currentSelectedTarget == loadButton) NodegramMain.Instance.OnLoadButtonClicked();
                else if (currentSelectedTarget == quitButton) NodegramMain.Instance.OnQuitButtonClicked();
                else if (currentSelectedTarget == fitButton) NodegramMain.Instance.FitViewToAllNodes();
                else if (currentSelectedTarget == refreshButton) NodegramMain.Instance.ForceViewportResync();
            }
            else if (!hasDragged && !menuMode)
            {
                // Standard tap action: Toggle Play/Stop state
                if (NodegramStateManager.Instance != null && NodegramStateManager.Instance.CurrentMode == AppMode.Play)
                {
                    // If the state manager instance is null, the condition fails and StartPlayback
                    // is called.
                    NodegramMain.Instance.StopPlayback();
                }
                else
                {
                    NodegramMain.Instance.StartPlayback();
                }
            }

            // Clears the highlight so the next press starts with every image in its normal colour.
            ResetHighlights();
        }

        private UnityEngine.UI.Image CheckHoveredButton(Vector2 screenPos)
        {
            // Images are tested in this fixed order, and the first match wins. Where rectangles
            // overlap, Edit takes precedence over the rest.
            if (IsPointOverImage(screenPos, editButton)) return editButton;
            if (IsPointOverImage(screenPos, undoButton)) return undoButton;
            if (IsPointOverImage(screenPos, redoButton)) return redoButton;
            if (IsPointOverImage(screenPos, layoutButton)) return layoutButton;
            if (IsPointOverImage(screenPos, saveButton)) return saveButton;
            if (IsPointOverImage(screenPos, loadButton)) return loadButton;
            if (IsPointOverImage(screenPos, quitButton)) return quitButton;
            if (IsPointOverImage(screenPos, fitButton)) return fitButton;
            if (IsPointOverImage(screenPos, refreshButton)) return refreshButton;
            return null;
        }

        private bool IsPointOverImage(Vector2 screenPos, UnityEngine.UI.Image img)
        {
            // Unassigned or inactive images are treated as not hit.
            if (img == null || !img.gameObject.activeInHierarchy) return false;
            // Passing a null camera tests the rectangle the way it appears on a Screen Space -
            // Overlay canvas.
            return UnityEngine.RectTransformUtility.RectangleContainsScreenPoint(img.rectTransform, screenPos, null);
        }

        private void ResetHighlights()
        {
            // Restores the normal colour and unit scale on every assigned image and skips any that
            // are unassigned.
            if (undoButton != null) { undoButton.color = normalColor; undoButton.transform.localScale = Vector3.one; }
            if (redoButton != null) { redoButton.color = normalColor; redoButton.transform.localScale = Vector3.one; }
            if (layoutButton != null) { layoutButton.color = normalColor; layoutButton.transform.localScale = Vector3.one; }
            if (editButton != null) { editButton.color = normalColor; editButton.transform.localScale = Vector3.one; }
            if (saveButton != null) { saveButton.color = normalColor; saveButton.transform.localScale = Vector3.one; }
            if (loadButton != null) { loadButton.color = normalColor; loadButton.transform.localScale = Vector3.one; }
            if (quitButton != null) { quitButton.color = normalColor; quitButton.transform.localScale = Vector3.one; }
            if (fitButton != null) { fitButton.color = normalColor; fitButton.transform.localScale = Vector3.one; }
            if (refreshButton != null) { refreshButton.color = normalColor; refreshButton.transform.localScale = Vector3.one; }
        }
    }
}
