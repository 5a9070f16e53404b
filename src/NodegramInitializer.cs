/*
 * Before the first scene loads, creates one persistent NodegramStateManager and one NodegramMain
 * object unless an instance of either already exists.
 */
using UnityEngine;

namespace Nodegram
{
    public static class NodegramInitializer
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            UnityEngine.Debug.Log("Nodegram Auto Initializing...");

            // Checking first avoids duplicates when a scene already contains one;
            // DontDestroyOnLoad keeps the created objects alive across scene changes.
            if (UnityEngine.Object.FindAnyObjectByType<NodegramStateManager>() == null)
            {
                GameObject smObj = new GameObject("NodegramStateManager", typeof(NodegramStateManager));
                UnityEngine.Object.DontDestroyOnLoad(smObj);
            }

            if (UnityEngine.Object.FindAnyObjectByType<NodegramMain>() == null)
            {
                GameObject mainObj = new GameObject("NodegramMain", typeof(NodegramMain));
                UnityEngine.Object.DontDestroyOnLoad(mainObj);
            }
        }
    }
}
