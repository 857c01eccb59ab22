// Stand-in for the Unity engine: UnityEngine.Application, Screen, Resolution, RefreshRate, Cursor and CursorLockMode.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// Always true in this stub; Unity returns false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>$QUAVELOR_DATA when set, else ~/.local/share/QuaveLor; created on first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("QUAVELOR_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "QuaveLor");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string version => "1.0";

        public static int targetFrameRate { get; set; } = -1;

        public static string unityVersion => "6000.0.0f1";

        public static event Action quitting;

        public static event Func<bool> wantsToQuit;

        /// <summary>
        /// Only logs in this stub; Unity opens the URL with the system's default handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }

        /// <summary>Asks the wantsToQuit handlers (any false cancels), then raises quitting and ends the player.</summary>
        public static void Quit()
        {
            Func<bool> ask = wantsToQuit;
            if (ask != null)
                foreach (Func<bool> handler in ask.GetInvocationList())
                {
                    bool allow = true;
                    try
                    {
                        allow = handler();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    if (!allow) return;
                }
            Action quit = quitting;
            if (quit != null)
                foreach (Action handler in quit.GetInvocationList())
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            EngineHost.QuitRequested = true;
        }
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        /// <summary>
        /// A fixed list at 60 Hz in this stub; Unity lists the modes the display supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            Make(1280, 720),
            Make(1600, 900),
            Make(1920, 1080)
        };

        public static FullScreenMode fullScreenMode { get; set; }

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
            fullScreenMode = mode;
        }

        private static Resolution Make(int w, int h) =>
            new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    /// <summary>Stand-in for the engine's quality settings: kept values only.</summary>
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }
}
