// Stand-in for the engine's scenes, networking flag and addressable content (none of the game's content is here).

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int _handle;
        internal string _name;

        public string name => _name;
        public bool isLoaded => _handle != 0 && (_handle == SceneManager.GetActiveScene()._handle || _handle == SceneManager.DontDestroyScene._handle);

        public bool IsValid()
        {
            return _handle != 0;
        }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { _handle = 2, _name = "splash" };
        internal static readonly Scene DontDestroyScene = new Scene { _handle = 1, _name = "DontDestroyOnLoad" };

        public static Scene GetActiveScene()
        {
            return _active;
        }

        /// <summary>Makes a new active scene at once and destroys the live objects of the previous one.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = _active;
            _active = new Scene { _handle = old._handle + 1, _name = sceneName };
            foreach (GameObject go in Engine.Objects.ToArray())
                if (go && !go.transform.parent && go._scene._handle == old._handle)
                    go.DestroyNow();
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>The host is the server; a test may set it false for a client's case.</summary>
        public static bool active { get; set; } = true;
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        public T WaitForCompletion()
        {
            return default(T);
        }
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key)
        {
            return default(AsyncOperationHandle<T>);
        }
    }
}
