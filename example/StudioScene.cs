// The "studio" scene: a small stage of the lighting package, built in code as a scene would hold it.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WelraRel.LightsStudio;

namespace Example
{
    public static class StudioScene
    {
        /// <summary>A blank placeholder sprite of the given size in units (16 pixels a unit).</summary>
        public static Sprite Blank(float width = 1f, float height = 1f, Color? color = null)
        {
            // Each unit is 16 pixels, cut to a whole count and kept at least 1: width 1.5 gives 24
            // pixels, width 0.01 gives 0 and is raised to 1.
            var texture = new Texture2D(Mathf.Max(1, (int)(width * 16)), Mathf.Max(1, (int)(height * 16)));
            var pixels = new Color[texture.width * texture.height];
            Array.Fill(pixels, color ?? Color.white);
            texture.SetPixels(pixels);
            // Apply sends the pixels set above to the texture's GPU copy; before it the sprite
            // would not show the fill colour.
            texture.Apply();
            // The same 16 pixels per unit and a centred pivot make a 1 by 1 call one unit square,
            // centred on its object.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>An object at a place, with the component asked for.</summary>
        public static T Add<T>(string name, Vector2 at) where T : Component
        {
            var go = new GameObject(name);
            // A Vector2 becomes a position with z = 0, the plane every object of the scene is put
            // on.
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        /// <summary>An orthographic main camera and a global volume holding a StudioLook.</summary>
        public static Camera Stage(float size = 6f)
        {
            var camera = Add<Camera>("Main Camera", new Vector2(0, 0));
            camera.gameObject.tag = "MainCamera";
            // At z = -10 the camera sits in front of those z = 0 objects.
            camera.transform.position = new Vector3(0, 0, -10);
            camera.orthographic = true;
            // This is half the view height: the default 6 shows 12 units from top to bottom.
            camera.orthographicSize = size;
            var volume = Add<Volume>("Look", Vector2.zero);
            volume.isGlobal = true;
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Passing true marks every StudioLook parameter as overridden, so the volume applies
            // the profile's values.
            volume.profile.Add<StudioLook>(true);
            return camera;
        }

        /// <summary>
        /// Sets up four lights of different shapes and types, two occluders, an emitting sprite, a
        /// zone holding all four lights, and a probe. It then returns a callback that only reads
        /// from them and from the render statistics.
        /// </summary>
        public static Action Build(string[] args)
        {
            Program.AddFeature();
            Stage();

            var lamp = Add<StudioLight>("Lamp", new Vector2(-3f, 1f));
            lamp.color = new Color(1f, 0.8f, 0.5f, 1f);
            lamp.range = 6f;
            var panel = Add<StudioLight>("Panel", new Vector2(3f, 2f));
            panel.shape = StudioLightShape.Rectangle;
            panel.size = new Vector2(2f, 0.5f);
            var tube = Add<StudioLight>("Tube", new Vector2(0f, 4f));
            tube.shape = StudioLightShape.Line;
            tube.length = 3f;
            var sun = Add<StudioLight>("Sun", Vector2.zero);
            sun.type = StudioLightType.Directional;
            sun.intensity = 0.3f;

            var crate = Add<SpriteRenderer>("Crate", new Vector2(-1f, 0f));
            crate.sprite = Blank(1f, 1f, new Color(0.6f, 0.4f, 0.2f, 1f));
            // Each occluder's shape matches what its object carries: the crate's sprite here, and
            // the wall's box collider below.
            crate.gameObject.AddComponent<StudioOccluder>().shape = StudioOccluderShape.Sprite;
            var wall = Add<BoxCollider2D>("Wall", new Vector2(1.5f, -1f));
            // A 0.5 by 3 box centred at (1.5, -1) spans x 1.25 to 1.75 and y -2.5 to 0.5.
            wall.size = new Vector2(0.5f, 3f);
            wall.gameObject.AddComponent<StudioOccluder>().shape = StudioOccluderShape.Collider;

            var glow = Add<SpriteRenderer>("Glow", new Vector2(4f, -3f));
            glow.sprite = Blank(0.5f, 0.5f, new Color(0.2f, 1f, 0.4f, 1f));
            glow.gameObject.AddComponent<StudioEmitter>();

            var zone = Add<StudioZone>("Zone", Vector2.zero);
            zone.lights = new[] { lamp, panel, tube, sun };
            var probe = Add<StudioProbe>("Probe", new Vector2(-2f, 0f));

            return () =>
            {
                // Prints on every 60th frame only: frames 60 and 120 print, while frame 61 returns
                // at once.
                if (Time.frameCount % 60 != 0) return;
                var passes = UniversalRenderPipeline.LastPasses;
                Console.WriteLine($"t={Time.time:0.0}s lights drawn {StudioTracePass.LightsDrawn} kept {StudioTracePass.LightsKept}"
                    + $", passes {passes.Count} draws {passes.Sum(p => p.draws.Count)}"
                    + $", probe brightness {probe.Brightness:0.000} ({(probe.IsLit ? "lit" : "dark")})");
            };
        }
    }
}
