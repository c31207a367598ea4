// The "artcheck" scene: StudioArt's staging rig, built in code as its staging scene would hold it. Keys 1, 2, 3, 0
// pick the light preset, P toggles the pixel close-up, O the orbit (e.g. `hold Digit2 1`, `hold P 1`).
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.U2D.Animation;
using StudioArt;
using WelraRel.LightsStudio;

namespace Example
{
    public static class ArtCheckScene
    {
        /// <summary>The staging scene: camera with the feature, a volume with a StudioLook, subject, floor and scale
        /// sprites, four lights and a character with its own light offsets; the rig applied once.</summary>
        public static ArtCheckRig Make()
        {
            // Program.AddFeature creates the StudioFeature and adds it to the pipeline; the
            // feature it returns is not kept here.
            Program.AddFeature();
            var view = StudioScene.Add<Camera>("Main Camera", Vector2.zero);
            // The MainCamera tag is what Camera.main looks for.
            view.gameObject.tag = "MainCamera";
            // A camera looks along +z, so at z -10 it faces the sprites from in front.
            view.transform.position = new Vector3(0, 0, -10);
            view.orthographic = true;
            var look = StudioScene.Add<Volume>("Look", Vector2.zero);
            look.isGlobal = true;
            look.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Passing true marks every parameter of the new StudioLook as overridden, so this
            // global volume supplies all of its values.
            look.sharedProfile.Add<StudioLook>(true);

            var rig = new GameObject("Art Check").AddComponent<ArtCheckRig>();
            rig.view = view;
            rig.look = look;
            rig.subject = StudioScene.Add<SpriteRenderer>("Subject", Vector2.zero);
            rig.floor = StudioScene.Add<SpriteRenderer>("Floor", new Vector2(0, -1f));
            rig.floor.drawMode = SpriteDrawMode.Tiled;
            rig.scale = StudioScene.Add<SpriteRenderer>("Scale", new Vector2(1f, -0.5f));
            rig.subjectSmooth = StudioScene.Blank(1f, 1f);
            rig.subjectPixel = StudioScene.Blank(1f, 1f, new Color(.5f, .5f, .5f));
            rig.floorSmooth = StudioScene.Blank(1f, 1f, new Color(0.4f, 0.35f, 0.3f));
            rig.scaleSmooth = StudioScene.Blank(0.25f, 1.8f);

            rig.warm = StudioScene.Add<StudioLight>("Warm", Vector2.zero);
            rig.moon = StudioScene.Add<StudioLight>("Moon", Vector2.zero);
            // Only the moon is directional; the other three lights keep the type StudioLight gives
            // them.
            rig.moon.type = StudioLightType.Directional;
            rig.red = StudioScene.Add<StudioLight>("Red", Vector2.zero);
            rig.teal = StudioScene.Add<StudioLight>("Teal", Vector2.zero);

            // A character with a sprite library (labels "smooth" and "px") and two bodies the rig toggles.
            rig.character = new GameObject("Character");
            rig.character.AddComponent<ArtCheckLights>();
            var library = rig.character.AddComponent<SpriteLibrary>();
            library.AddOverride(StudioScene.Blank(1f, 2f), "body", "smooth");
            library.AddOverride(StudioScene.Blank(1f, 2f, new Color(.5f, .5f, .5f)), "body", "px");
            var head = new GameObject("Head");
            head.transform.SetParent(rig.character.transform);
            head.AddComponent<SpriteRenderer>();
            // Head is parented before this call because the resolver looks for its SpriteLibrary
            // up the hierarchy, on Character.
            head.AddComponent<SpriteResolver>().SetCategoryAndLabel("body", "smooth");
            // These empty children come after Head, so Head stays child 0, which the report reads
            // with GetChild(0).
            foreach (var name in new[] { "smooth", "px" })
                new GameObject(name).transform.SetParent(rig.character.transform);
            // Applies the rig's starting state once, before the first frame runs.
            rig.Apply();
            return rig;
        }

        /// <summary>
        /// Program.Build finds this class by the scene name plus "Scene", ignoring case, and
        /// invokes this static method, so "artcheck" lands here.
        /// </summary>
        public static Action Build(string[] args)
        {
            var rig = Make();
            // The closure keeps the last line it printed, so it can tell when the state has
            // changed.
            string shown = null;
            return () =>
            {
                var grade = rig.look.sharedProfile.TryGet(out StudioLook g) ? g : null;
                // With no PixelPerfectCamera on the view, the report says "smooth" instead of the
                // reference resolution.
                var ppc = rig.view.GetComponent<PixelPerfectCamera>();
                string line = $"preset {rig.preset}, pixel {rig.pixel}, orbit {rig.orbit}; lights on:"
                    + (rig.warm.enabled ? " warm" : "") + (rig.moon.enabled ? " moon" : "")
                    + (rig.red.enabled ? " red" : "") + (rig.teal.enabled ? " teal" : "")
                    + $"; look {grade.view.value}, steps {grade.lightSteps.value}, contrast {grade.contrast.value}, bounce {grade.bounce.value}"
                    + $"; camera {(ppc != null ? $"pixel-perfect {ppc.refResolutionX}x{ppc.refResolutionY}" : "smooth")}"
                    + $"; character {rig.character.transform.GetChild(0).GetComponent<SpriteResolver>().GetLabel()}";
                // While orbiting, every 60th frame (60, 120, …) prints the warm light's position,
                // whether or not the summary line changed.
                if (rig.orbit && Time.frameCount % 60 == 0)
                    Console.WriteLine($"t={Time.time:0.0}s warm at {(Vector2)rig.warm.transform.position}");
                // An unchanged state prints nothing; for example, `run 100` with no input prints
                // the summary at most once.
                if (line == shown) return;
                Console.WriteLine(line);
                shown = line;
            };
        }
    }
}
