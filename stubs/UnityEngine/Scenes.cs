// Stands in for the engine's scene management: the start (host/) registers how each scene is built.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode { Single, Additive }

    public struct Scene {
        internal SceneData data;
        public string name { get { return data?.name; } }
        public bool isLoaded { get { return data != null && data.loaded; } }
    }

    public static class SceneManager {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        /// <summary>
        /// The scene is built at once here. Unity finishes LoadScene in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) {
            Scene scene = Engine.Load(sceneName, mode);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static bool SetActiveScene(Scene scene) {
            if (!scene.isLoaded) return false;
            Engine.active = scene.data;
            return true;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) {
            if (scene.isLoaded) Engine.Unload(scene.data);
            return new AsyncOperation();
        }
    }
}
