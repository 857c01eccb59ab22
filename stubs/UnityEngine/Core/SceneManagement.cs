// Stand-in for the Unity engine: UnityEngine.SceneManagement (scenes by name; the game's own code fills them on sceneLoaded).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        private readonly string m_Name;

        internal Scene(string name)
        {
            m_Name = name;
        }

        public string name => m_Name ?? "";

        /// <summary>Scenes are numbered in the order they are first loaded (the first scene is 0).</summary>
        public int buildIndex => m_Name == null ? -1 : SceneManager.BuildIndexOf(m_Name, false);
    }

    public static class SceneManager
    {
        internal const string DontDestroyOnLoadScene = "DontDestroyOnLoad";

        private static readonly List<string> s_BuildOrder = new List<string>();
        private static string s_Pending;

        internal static string ActiveSceneName { get; private set; } = "";

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static int BuildIndexOf(string name, bool add)
        {
            int i = s_BuildOrder.IndexOf(name);
            if (i < 0 && add)
            {
                s_BuildOrder.Add(name);
                i = s_BuildOrder.Count - 1;
            }
            return i;
        }

        public static Scene GetActiveScene() => new Scene(ActiveSceneName);

        /// <summary>At once outside a frame; inside a frame at its end, so the caller finishes first.</summary>
        public static void LoadScene(string sceneName)
        {
            // Any name is accepted and loaded; Unity refuses a scene that is not in the build
            // settings and logs an error instead.
            if (EngineLoop.InFrame) s_Pending = sceneName;
            else LoadNow(sceneName);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            // An index exists here only for a scene that has already been loaded once, so an index
            // that Unity's build settings would accept can still fail with this error.
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildOrder.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded.");
                return;
            }
            LoadScene(s_BuildOrder[sceneBuildIndex]);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) return;
            if (!(go.transform.m_Parent is null))
            {
                Debug.LogError("Gameobject is not a root in a scene");
                return;
            }
            go.m_Scene = scene.name;
        }

        internal static void RunPendingLoad()
        {
            for (int guard = 0; s_Pending != null && guard < 10; guard++)
            {
                string name = s_Pending;
                s_Pending = null;
                LoadNow(name);
            }
        }

        private static void LoadNow(string name)
        {
            EngineLoop.DestroyRoots(go => go.m_Scene != DontDestroyOnLoadScene);
            ActiveSceneName = name;
            BuildIndexOf(name, true);
            Action<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null) return;
            var scene = new Scene(name);
            foreach (Action<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try
                {
                    h(scene, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Reset()
        {
            ActiveSceneName = "";
            s_Pending = null;
            s_BuildOrder.Clear();
        }
    }
}
