// Stand-in for Unity's SceneManagement: the one scene the player builds in code.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        public string name => "Main";
        public string path => "Assets/Scenes/Main.unity";
        public int buildIndex => 0;
        public bool isLoaded => true;
        public int rootCount => Engine.s_Roots.Count;
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects() => Engine.s_Roots.ToArray();
    }

    public static partial class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene();
    }
}
