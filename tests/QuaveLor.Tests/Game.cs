using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using QuaveLor.Player.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("QuaveLor.Tests.ByName", "QuaveLor.Tests")]

namespace QuaveLor.Tests
{
    /// <summary>Starts the game as stubs/Player does and drives it with the player's commands.</summary>
    public static class Game
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "quavelor-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void PointDataFolder()
        {
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
            Environment.SetEnvironmentVariable("QUAVELOR_DATA", DataFolder);
        }

        /// <summary>A fresh engine with the main menu loaded and one frame run.</summary>
        public static void Start()
        {
            EngineHost.Reset();
            // A new program run: the land the city scene kept from an earlier test goes with it.
            typeof(Core.SceneBuilder).GetField("lastTerrain", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            UnityEngine.Random.InitState(20261213); // the same weather and chances in every run
            EngineHost.Boot("Hauptmenue", typeof(Core.SceneBuilder).Assembly);
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("Musik abwarten", typeof(MusicComposed)));
            Program.Frames(1);
        }

        public static void Run(params string[] commands)
        {
            foreach (string c in commands) Program.Run(c);
        }

        public static string Ui => UIHost.Print();

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        /// <summary>Waits at the end of each frame for the pieces a city scene's music queued, so their clips are
        /// built, and the music's random draws made, on the same frame in every run.</summary>
        private sealed class MusicComposed : MonoBehaviour
        {
            private static readonly FieldInfo Tasks = typeof(Audio.MusicSystem).GetField("tasks", BindingFlags.NonPublic | BindingFlags.Instance);

            private void LateUpdate()
            {
                var music = FindAnyObjectByType<Audio.MusicSystem>();
                if (music != null) foreach (Task task in (Task[])Tasks.GetValue(music)) task?.Wait();
            }
        }
    }

    /// <summary>Runs the test classes in one order. xunit's default shuffles them in every run, and each class finds the
    /// data folder and the game's statics as the classes before it left them, so only one order makes one seed one run.</summary>
    public sealed class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
