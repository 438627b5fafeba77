// Stand-in for Unity's SceneManagement: src names the namespace in a using; nothing in it is called.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
}
