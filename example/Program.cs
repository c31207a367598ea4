// The host's part: builds the scene the first argument names, runs the player loop of the Unity stand-in, feeds it
// the commands read from standard input and prints each text the HUD shows when it changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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

        /// <summary>Commands beyond those of the switch, by their first word: click and set in every scene, and what a
        /// scene adds.</summary>
        public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>> { ["click"] = Click, ["set"] = Set };

        // What the scene prints after each frame, for the commands that run one.
        static Action s_Report;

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
            Action report = s_Report = Build(scene, args);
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

        /// <summary>click TEXT: a button the HUD shows, by its text or tooltip.</summary>
        static void Click(string[] w)
        {
            string text = string.Join(" ", w.Skip(1));
            var button = Seen().OfType<Button>().FirstOrDefault(b => Says(b, text));
            if (button == null) Console.WriteLine("? no button " + text);
            else button.SendEvent(new ClickEvent());
            Frames(1, s_Report);
        }

        /// <summary>set LABEL = VALUE: a field the HUD shows, by its label (a colour row takes the swatch's number); a
        /// value the field can't take is answered with a ? line.</summary>
        static void Set(string[] w)
        {
            var parts = string.Join(" ", w.Skip(1)).Split('=', 2);
            string label = parts[0].Trim(), value = parts.Length > 1 ? parts[1].Trim() : "";
            var field = Seen().FirstOrDefault(e => Label(e) == label);
            if (field == null) Console.WriteLine("? no row " + label);
            else if (field is Slider slider && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) slider.value = f;
            else if (field is SliderInt sliderInt && int.TryParse(value, out int i)) sliderInt.value = i;
            else if (field is Toggle toggle && bool.TryParse(value, out bool b)) toggle.value = b;
            else if (field is PopupField<string> popup && popup.choices.Contains(value)) popup.value = value;
            else if (field.Q(className: "sg-swatches") is VisualElement swatches && int.TryParse(value, out int n) && n >= 1 && n <= swatches.childCount)
                swatches[n - 1].SendEvent(new ClickEvent());
            else Console.WriteLine("? " + label + " can't be " + value);
            Frames(1, s_Report);
        }

        /// <summary>Whether a button shows the text: its own (runs of spaces read as one), or the start of a label's inside
        /// it or of its tooltip.</summary>
        public static bool Says(Button b, string text) =>
            string.Equals(string.Join(" ", (b.text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)), text, StringComparison.OrdinalIgnoreCase)
            || (b.tooltip ?? "").StartsWith(text, StringComparison.OrdinalIgnoreCase)
            || b.Query<Label>().ToList().Any(l => (l.text ?? "").StartsWith(text, StringComparison.OrdinalIgnoreCase));

        /// <summary>The label of a row: a field's own, or the label at the head of a colour row.</summary>
        static string Label(VisualElement e) => e switch
        {
            BaseField<float> f => f.label, BaseField<int> f => f.label, BaseField<bool> f => f.label, BaseField<string> f => f.label,
            _ => e.ClassListContains("sg-field") && e.childCount > 0 && e[0] is Label l ? l.text : null,
        };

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

        // What is hidden, or under something hidden, is not seen.
        static bool Hidden(VisualElement e) => e == null || e.resolvedStyle.display == DisplayStyle.None || !e.visible;

        /// <summary>The elements the HUD documents show, in order.</summary>
        static List<VisualElement> Seen()
        {
            var seen = new List<VisualElement>();
            void Add(VisualElement e) { if (Hidden(e)) return; seen.Add(e); for (int i = 0; i < e.childCount; i++) Add(e[i]); }
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)) Add(doc.rootVisualElement);
            return seen;
        }

        static void Walk(VisualElement e, string path, string document)
        {
            if (Hidden(e)) return;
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
