// The host's part: builds the scene the first argument names, runs the player loop of the Unity stand-in, feeds it
// the commands read from standard input and prints each text the HUD shows when it changes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using WelraRel.LightsStudio;

namespace Example
{
    public static class Program
    {
        static readonly Dictionary<string, string> s_Shown = new Dictionary<string, string>();

        /// <summary>Commands a scene adds to those of standard input, by their first word.</summary>
        public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();

        /// <summary>Builds a scene by name (the class Example.NameScene, its static Build(string[] args)); returns what
        /// it prints after each frame, or null.</summary>
        public static Action Build(string scene, string[] args)
        {
            var type = Array.Find(typeof(Program).Assembly.GetTypes(),
                t => string.Equals(t.Name, scene + "Scene", StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new ArgumentException("unknown scene: " + scene);
            return (Action)type.GetMethod("Build").Invoke(null, new object[] { args });
        }

        /// <summary>Creates the renderer feature and hands it to the URP stand-in.</summary>
        public static StudioFeature AddFeature()
        {
            var feature = ScriptableObject.CreateInstance<StudioFeature>();
            UniversalRenderPipeline.AddRendererFeature(feature);
            return feature;
        }

        static int Main(string[] args)
        {
            string scene = args.Length > 0 ? args[0] : "studio";
            PlayerLoop.Boot();
            Action report = Build(scene, args);
            PlayerLoop.SceneLoaded();
            Frames(1, report);
            string line;
            while (!PlayerLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                switch (w[0])
                {
                    case "run": Frames(Count(w, 1), report); break;
                    case "hold":
                        var key = Enum.Parse<Key>(w[1], true);
                        Keyboard.current.SetKey(key, true);
                        Frames(Count(w, 2), report);
                        Keyboard.current.SetKey(key, false);
                        Frames(1, report);
                        break;
                    case "pointer": Mouse.current.SetPosition(new Vector2(float.Parse(w[1]), float.Parse(w[2]))); Frames(1, report); break;
                    case "press":
                    case "release":
                        Mouse.current.SetButton(Button(w), w[0] == "press");
                        Frames(1, report);
                        break;
                    case "quit": return 0;
                    default:
                        if (Commands.TryGetValue(w[0], out var command)) command(w);
                        else Console.WriteLine("? " + line);
                        break;
                }
            }
            return 0;
        }

        static int Count(string[] w, int i) => w.Length > i ? int.Parse(w[i]) : 1;

        static int Button(string[] w) => w.Length < 2 || w[1] == "left" ? 0 : w[1] == "right" ? 1 : 2;

        /// <summary>Runs frames, printing the scene's report and each HUD text that changed.</summary>
        public static void Frames(int count, Action report)
        {
            for (int i = 0; i < count && !PlayerLoop.QuitRequested; i++)
            {
                PlayerLoop.Run(1);
                report?.Invoke();
                PrintHud();
            }
        }

        static void PrintHud()
        {
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                Walk(doc.rootVisualElement, doc.name, doc.name);
        }

        static void Walk(VisualElement e, string path, string document)
        {
            // What is hidden, or under something hidden, is not seen.
            if (e == null || e.resolvedStyle.display == DisplayStyle.None || !e.visible) return;
            string key = path + "/" + (string.IsNullOrEmpty(e.name) ? e.GetType().Name : e.name);
            if (e is TextElement t)
            {
                s_Shown.TryGetValue(key, out string old);
                if (old != t.text && !string.IsNullOrEmpty(t.text)) Console.WriteLine(document + ": " + t.text);
                s_Shown[key] = t.text;
            }
            for (int i = 0; i < e.childCount; i++) Walk(e[i], key + "#" + i, document);
        }
    }
}
