/*
 * Checks the screen size every frame; on each change it records the new size and restarts a
 * one-second countdown in resizeTimer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Nodegram
{
    public class iOSTouchFixInitializer : MonoBehaviour
    {
        private int lastScreenWidth;
        private int lastScreenHeight;
        private float resizeTimer;

        void Start()
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
        }

        void Update()
        {
            // Any width or height change resets the countdown; it then falls in unscaled time and
            // may end slightly below zero.
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
            {
                lastScreenWidth = Screen.width;
                lastScreenHeight = Screen.height;
                resizeTimer = 1.0f;
            }

            if (resizeTimer > 0f)
            {
                resizeTimer -= Time.unscaledDeltaTime;
            }
        }
    }
}
