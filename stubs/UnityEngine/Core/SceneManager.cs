/* Stand-in for Unity's UnityEngine.SceneManagement (Scene, LoadSceneMode, SceneManager) and the
 * UnityAction delegate that sceneLoaded uses. Loading only makes the scene and raises sceneLoaded:
 * the host builds the world itself, so no objects are loaded or destroyed here, and the load is
 * done at once rather than on the next frame. */

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    // Each load makes a new scene with its own handle, so loading the same build index twice gives
    // two scenes that differ, as in Unity.
    public struct Scene
    {
        private readonly int _handle;
        private readonly int _buildIndex;

        internal Scene(int handle, int buildIndex)
        {
            _handle = handle;
            _buildIndex = buildIndex;
        }

        // The default scene is Unity's invalid one: build index -1 and no name.
        public int buildIndex => _handle == 0 ? -1 : _buildIndex;

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static int _lastHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        // Single makes the new scene the active one before sceneLoaded; Additive leaves it.
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene(++_lastHandle, sceneBuildIndex);
            if (mode == LoadSceneMode.Single) _active = scene;
            sceneLoaded?.Invoke(scene, mode);
        }

        internal static void Reset()
        {
            _active = default;
            sceneLoaded = null;
        }
    }
}
