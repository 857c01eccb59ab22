// Stand-in for the Unity player: boots the game's scripts on the engine stand-in, runs frames at a fixed step and
// takes one command a line from a script file or standard input (see README.md). Its screen is the UI print.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.Player.Host
{
    public static class Program
    {
        public const float Step = 1f / 30f;

        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            EngineHost.Boot("Hauptmenue", Assembly.Load("Assembly-CSharp"));
            EngineHost.Frame(Step);
            string line;
            while (!EngineHost.QuitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (!Run(line)) break;
            }
            return 0;
        }

        /// <summary>Runs one command; false when the player is to end.</summary>
        public static bool Run(string line)
        {
            int space = line.IndexOf(' ');
            string cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "frames": Frames(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "seconds": Frames(Mathf.CeilToInt(Num(arg) / Step)); break;
                case "ui": Console.WriteLine(UIHost.Print()); break;
                case "click":
                    Match nth = Regex.Match(arg, @"^(.*\S)\s+#(\d+)$");
                    if (!(nth.Success ? UIHost.Click(nth.Groups[1].Value, int.Parse(nth.Groups[2].Value)) : UIHost.Click(arg)))
                        Console.WriteLine("(nothing visible shows \"" + arg + "\")");
                    Frames(1);
                    break;
                case "type":
                    if (!UIHost.Type(arg)) Console.WriteLine("(no text field)");
                    Frames(1);
                    break;
                case "key":
                    EngineHost.SetKey(arg, true);
                    UIHost.PressKey(KeyCodeOf(arg));
                    Frames(1);
                    EngineHost.SetKey(arg, false);
                    Frames(1);
                    break;
                case "hold": Hold(arg, true); break;
                case "release": Hold(arg, false); break;
                case "mouse": EngineHost.SetMouse(Num(parts[0]), Num(parts[1])); Frames(1); break;
                case "point": Point(Num(parts[0]), Num(parts[1])); Frames(1); break;
                case "wheel": EngineHost.Scroll(Num(arg)); Frames(1); break;
                case "lmb": Button(0); break;
                case "rmb": Button(1); break;
                case "quit": return false;
                default: Console.WriteLine("(unknown command: " + cmd + ")"); break;
            }
            return !EngineHost.QuitRequested;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !EngineHost.QuitRequested; i++) EngineHost.Frame(Step);
        }

        private static void Button(int button)
        {
            EngineHost.SetMouseButton(button, true);
            Frames(1);
            EngineHost.SetMouseButton(button, false);
            Frames(1);
        }

        /// <summary>Keeps a key, or the left (lmb) or right (rmb) mouse button, down or lets it go.</summary>
        private static void Hold(string name, bool down)
        {
            int button = Array.IndexOf(new[] { "lmb", "rmb" }, name.ToLowerInvariant());
            if (button >= 0) EngineHost.SetMouseButton(button, down);
            else EngineHost.SetKey(name, down);
            Frames(1);
        }

        /// <summary>Puts the pointer onto the ground at world x,z as the main camera sees it.</summary>
        private static void Point(float x, float z)
        {
            var p = new Vector3(x, 0f, z);
            Terrain terrain = Terrain.activeTerrain;
            if (terrain != null) p.y = terrain.SampleHeight(p) + terrain.transform.position.y;
            Camera cam = Camera.main;
            if (cam == null) { Console.WriteLine("(no main camera)"); return; }
            Vector3 s = cam.WorldToScreenPoint(p);
            EngineHost.SetMouse(s.x, s.y);
        }

        /// <summary>The UI's key code for an Input System key name (Enter is Return, Digit1 is Alpha1).</summary>
        private static KeyCode KeyCodeOf(string key)
        {
            string name = key.ToLowerInvariant() switch
            {
                "enter" => "Return",
                "numpadenter" => "KeypadEnter",
                _ => key.StartsWith("digit", StringComparison.OrdinalIgnoreCase) ? "Alpha" + key.Substring(5) : key,
            };
            return Enum.TryParse(name, true, out KeyCode code) ? code : KeyCode.None;
        }

        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
