/*
 * Holds one text tag on a game object for other code to read.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Nodegram
{
    public class BulletTag : MonoBehaviour
    {
        public string bulletTag = "";
    }
}
