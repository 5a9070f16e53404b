// Stand-in for Unity's UnityEngine.SceneManagement: not Unity. src/ only imports the namespace and calls nothing in it.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
