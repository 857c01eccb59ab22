// Stand-in for the Unity player's engine side (not Unity API): the host boots the scripts, runs frames and feeds input.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly HashSet<MethodInfo> s_Initialized = new HashSet<MethodInfo>();

        /// <summary>Set by Application.Quit once the wantsToQuit handlers agree.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the assemblies by phase (each method once per
        /// process), loads the first scene, then runs the AfterSceneLoad ones.</summary>
        public static void Boot(string firstScene, params Assembly[] assemblies)
        {
            var methods = new List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>>();
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = (RuntimeInitializeOnLoadMethodAttribute)Attribute.GetCustomAttribute(m, typeof(RuntimeInitializeOnLoadMethodAttribute));
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                            methods.Add(new KeyValuePair<MethodInfo, RuntimeInitializeLoadType>(m, a.loadType));
                    }
            }
            RunPhase(methods, RuntimeInitializeLoadType.SubsystemRegistration);
            RunPhase(methods, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunPhase(methods, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunPhase(methods, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadScene(firstScene);
            RunPhase(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunPhase(List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> methods, RuntimeInitializeLoadType phase)
        {
            foreach (KeyValuePair<MethodInfo, RuntimeInitializeLoadType> kv in methods)
            {
                if (kv.Value != phase || !s_Initialized.Add(kv.Key)) continue;
                try
                {
                    kv.Key.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, end-of-frame destroys and scene load, then input flags reset.</summary>
        public static void Frame(float deltaTime)
        {
            EngineLoop.Frame(deltaTime);
        }

        /// <summary>Destroys every object (DontDestroyOnLoad ones too) and resets time, scene, quit flag, input and engine caches.
        /// Event subscriptions of the game's statics stay, and Boot does not run the init methods a second time.</summary>
        public static void Reset()
        {
            EngineLoop.Reset();
            Time.Reset();
            SceneManager.Reset();
            InputState.Reset();
            Resources.Reset();
            PlayerPrefs.Reset();
            Screen.Reset();
            Cursor.Reset();
            QuitRequested = false;
        }

        public static void SetKey(string keyName, bool down)
        {
            if (string.IsNullOrEmpty(keyName) || !char.IsLetter(keyName[0]) || !Enum.TryParse(keyName, true, out Key key) || key == Key.None)
            {
                Debug.LogWarning("EngineHost.SetKey: no key named '" + keyName + "'");
                return;
            }
            InputState.Of(key).Set(down);
        }

        public static void SetMouse(float x, float y)
        {
            InputState.MousePosition = new Vector2(x, y);
        }

        public static void SetMouseButton(int button, bool down)
        {
            if (button < 0 || button >= InputState.MouseButtons.Length) return;
            InputState.MouseButtons[button].Set(down);
        }

        public static void Scroll(float y)
        {
            InputState.Scroll = new Vector2(0f, y);
        }
    }
}
