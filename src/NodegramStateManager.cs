using System;
using UnityEngine;

namespace Nodegram
{
    /// <summary>
    /// Manages Nodegram's current mode
    /// Handles mode transitions and state coordination
    /// </summary>
    public class NodegramStateManager : MonoBehaviour
    {
        public static NodegramStateManager Instance { get; private set; }

        /// <summary>
        /// The starting mode comes from the Inspector.
        /// </summary>
        [SerializeField] private AppMode currentMode;
        
        // Track previous mode for transitions
        private AppMode previousMode;

        // Events
        public event Action<AppMode, AppMode> OnModeChanged; // previous, new

        // Properties
        public AppMode CurrentMode => currentMode;
        public AppMode PreviousMode => previousMode;

        private void Awake()
        {
            // Singleton pattern
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // Later copies destroy their whole GameObject, so the first instance always wins
                // and anything else on a duplicate object goes too.
                Destroy(gameObject);
                return;
            }
        }

        /// <summary>
        /// Change to a new mode
        /// </summary>
        public void ChangeMode(AppMode newMode)
        {
            // Repeated requests fire no event and keep PreviousMode unchanged.
            if (currentMode == newMode)
                return;

            // Save the old mode before overwriting it, or both values end up equal.
            previousMode = currentMode;
            currentMode = newMode;

            Debug.Log($"Mode changed: {previousMode} -> {currentMode}");
            OnModeChanged?.Invoke(previousMode, newMode);
        }
    }
}
