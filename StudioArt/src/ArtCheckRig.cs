using WelraRel.LightsStudio;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.U2D.Animation;

namespace StudioArt
{
    /// <summary>
    /// Staging for judging the look against a place: an empty lit view, not the level itself.
    /// Swaps the pixel sprites for their smooth twins when pixel close-up is off, brings the
    /// pixel camera with it, and picks light presets with 1-3 and 0; P toggles the pixel close-up,
    /// O toggles orbiting the warm light around the subject.
    /// </summary>
    public sealed class ArtCheckRig : MonoBehaviour
    {
        public enum Preset { Dark, WarmTorch, ColdNight, TwoColours }

        /// <summary>
        /// Must be assigned: Apply uses the camera without a null check, as it does the four
        /// lights.
        /// </summary>
        public Camera view;
        public Volume look;
        public SpriteRenderer subject;
        public SpriteRenderer floor;
        public SpriteRenderer scale;

        [Tooltip("A rigged character shown instead of the subject sprite; Pixel switches " +
                 "its Sprite Resolvers to the px label.")]
        public GameObject character;
        public Sprite subjectSmooth;
        public Sprite subjectPixel;
        public Sprite floorSmooth;
        public Sprite floorPixel;
        public Sprite scaleSmooth;
        public Sprite scalePixel;

        public StudioLight warm;
        public StudioLight moon;
        public StudioLight red;
        public StudioLight teal;

        [Tooltip("Units of the world the view shows top to bottom.")]
        public float viewUnits = 3f;
        public Preset preset = Preset.WarmTorch;
        public bool pixel;
        public bool orbit;
        public float orbitSeconds = 4f;
        float m_Orbit;

        /// <summary>The colour of a black body at the given temperature in Kelvin.</summary>
        public static Color Kelvin(float k)
        {
            var t = k / 100f;
            // Here t is the temperature in hundreds of Kelvin. Red is full up to t 66, and blue is zero at t 19
            // or below and full from 66. Kelvin(2700) gives t 27 and about (1, .65, .34).
            var r = t <= 66 ? 1f : Mathf.Clamp01(1.292936f * Mathf.Pow(t - 60, -.1332047f));
            var g = t <= 66 ? Mathf.Clamp01(.3900816f * Mathf.Log(t) - .6318414f)
                : Mathf.Clamp01(1.129891f * Mathf.Pow(t - 60, -.0755148f));
            var b = t >= 66 ? 1f : t <= 19 ? 0f : Mathf.Clamp01(.5432068f * Mathf.Log(t - 10) - 1.1962541f);
            return new Color(r, g, b);
        }

        public void Apply()
        {
            // At the default 3 units this is 1 and every offset is used as written. At 6 units it
            // is 2, so the warm range becomes 10 and its radius .24.
            var unitScale = viewUnits / 3f;        // the authored frame's unit scale
            var at = subject != null ? subject.transform.position : Vector3.zero;
            // Only the lights of the current preset stay on. Dark enables none.
            warm.enabled = preset == Preset.WarmTorch;
            moon.enabled = preset == Preset.ColdNight;
            red.enabled = teal.enabled = preset == Preset.TwoColours;
            // The preset judges light, not the render mode: the torch and the moon keep to
            // their Kelvin temperatures whether the view is smooth or pixel.
            warm.color = Kelvin(2700);
            // Range and radius scale with the view, but intensity does not.
            warm.intensity = 14; warm.range = 5 * unitScale; warm.radius = .12f * unitScale;
            warm.height = 1.2f;
            moon.color = Kelvin(7500);
            moon.intensity = 1.6f;
            red.color = new Color(1f, 0.16f, 0.12f);
            teal.color = new Color(0.12f, 0.9f, 0.85f);
            foreach (var light in new[] { red, teal })
            {
                light.intensity = 7;
                light.range = 4.5f * unitScale;
                light.radius = .12f * unitScale;
                light.height = 1f;             // low, with the subject
            }
            // Natural composition: the work lit by a warm light from the upper left.
            var off = new Vector3(-0.9f, 0.9f, 0) * unitScale;
            if (orbit)
            {
                // The orbit makes one turn every orbitSeconds and starts at 135 degrees. At time 0
                // it sits at 1.27 × .707 ≈ (-0.9, 0.9), the fixed offset. The Max keeps a zero or
                // negative period from dividing by zero.
                var angle = Mathf.PI * 2 * m_Orbit / Mathf.Max(orbitSeconds, .01f) + Mathf.PI * .75f;
                off = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * 1.27f * unitScale;
            }
            warm.transform.position = at + off;
            red.transform.position = at + new Vector3(-1.2f, -.2f, 0) * unitScale;
            teal.transform.position = at + new Vector3(1.2f, .2f, 0) * unitScale;
            // A rig may place its own lights.
            if (character != null && character.TryGetComponent(out ArtCheckLights rigLights))
            {
                // Orbiting overrides the rig's warm offset, but red and teal still follow the rig.
                // Rig offsets are not scaled by the view.
                if (!orbit) warm.transform.position = at + (Vector3)rigLights.warm;
                red.transform.position = at + (Vector3)rigLights.red;
                teal.transform.position = at + (Vector3)rigLights.teal;
            }
            moon.transform.rotation = Quaternion.Euler(0, 0, 135);
            // This writes into the shared profile asset, so every volume using that profile gets
            // these values. Without a StudioLook it leaves the render settings untouched.
            if (look != null && look.sharedProfile != null && look.sharedProfile.TryGet(out StudioLook grade))
            {
                grade.view.Override(pixel ? StudioView.PixelArt : StudioView.HD);
                // The render restated as overrides rather than trusted from the volume's
                // saved values, so nothing in the scene has to be exactly right. Pixel
                // quantises light into 5 steps, dithers it and raises the contrast;
                // Smooth: neither, light as authored.
                grade.pixelsPerUnit.Override(32);
                grade.lightSteps.Override(pixel ? 5 : 0);
                grade.dither.Override(pixel ? .5f : 0);
                grade.contrast.Override(pixel ? 1.25f : 1);
                grade.exposure.Override(1);
                grade.ambient.Override(preset == Preset.Dark ? Color.black
                    : preset == Preset.ColdNight ? new Color(.02f, .025f, .05f)
                    : new Color(.006f, .006f, .01f));
                grade.bounce.Override(preset == Preset.TwoColours ? .8f : .5f);
                grade.sky.Override(Color.black);
            }
            if (subject != null)
            {
                // Pixel mode falls back to the smooth sprite when no pixel sprite is set. Floor
                // and scale do the same.
                subject.sprite = pixel && subjectPixel != null ? subjectPixel : subjectSmooth;
                // A character, when set, always replaces the subject sprite. The subject's
                // position still anchors the lights.
                subject.enabled = character == null;
            }
            if (character != null)
            {
                // One label for the rig's mode, in every category.
                foreach (var resolver in character.GetComponentsInChildren<SpriteResolver>(true))
                {
                    resolver.SetCategoryAndLabel(resolver.GetCategory(), pixel ? "px" : "smooth");
                    resolver.ResolveSpriteToSpriteRenderer();
                }
                // Only direct children named exactly "smooth" or "px" are toggled.
                foreach (Transform body in character.transform)
                    if (body.name == "smooth" || body.name == "px")
                        body.gameObject.SetActive((body.name == "px") == pixel);
            }
            if (floor != null) { floor.sprite = pixel && floorPixel != null ? floorPixel : floorSmooth;
                // The floor is twice the view wide and 1.2 times it tall. At 3 units that is 6 by
                // 3.6.
                floor.size = new Vector2(viewUnits * 2, viewUnits * 1.2f); }
            if (scale != null)
            {
                scale.sprite = pixel && scalePixel != null ? scalePixel : scaleSmooth;
                // The scale is hidden when the chosen sprite is missing.
                scale.enabled = scale.sprite != null;
            }
            // 32 PPU, not cropped.
            var pixelCamera = view.GetComponent<PixelPerfectCamera>();
            if (pixel)
            {
                // Added on first use in pixel mode and removed again in smooth mode.
                pixelCamera = pixelCamera != null ? pixelCamera : view.gameObject.AddComponent<PixelPerfectCamera>();
                pixelCamera.assetsPPU = 32;
                // The height in an even count of pixels, at least 18; the width at 16:9.
                pixelCamera.refResolutionY = Mathf.Max(18, Mathf.RoundToInt(viewUnits * 32f / 2) * 2);
                pixelCamera.refResolutionX = pixelCamera.refResolutionY * 16 / 9;
                pixelCamera.gridSnapping = PixelPerfectCamera.GridSnapping.UpscaleRenderTexture;
                pixelCamera.cropFrame = PixelPerfectCamera.CropFrame.None;
            }
            else if (pixelCamera != null)
            {
                // Destroy is deferred and only valid in play mode. Edit mode needs
                // DestroyImmediate.
                if (Application.isPlaying) Destroy(pixelCamera); else DestroyImmediate(pixelCamera);
            }
            // Orthographic size is half the view height, so viewUnits is the full height.
            view.orthographicSize = viewUnits * .5f;
            var feature = StudioFeature.Find();
            if (feature != null)
                feature.compose = pixel ? StudioCompose.Materials : StudioCompose.Screen;
        }

        public void SetOrbitTime(float seconds) { m_Orbit = seconds; Apply(); }

        void Update()
        {
            // While orbiting, the whole rig is restated every frame, not just the light.
            if (orbit) { m_Orbit += Time.deltaTime; Apply(); }
            var board = Keyboard.current;
            // Without a keyboard the orbit still advances.
            if (board == null) return;
            // One key changes the rig per frame.
            var pressed = true;
            // With several keys down, the earlier branch wins: digits, then P, then O.
            if (board.digit1Key.wasPressedThisFrame) preset = Preset.WarmTorch;
            else if (board.digit2Key.wasPressedThisFrame) preset = Preset.ColdNight;
            else if (board.digit3Key.wasPressedThisFrame) preset = Preset.TwoColours;
            else if (board.digit0Key.wasPressedThisFrame) preset = Preset.Dark;
            else if (board.pKey.wasPressedThisFrame) pixel = !pixel;
            else if (board.oKey.wasPressedThisFrame) orbit = !orbit;
            else pressed = false;
            if (pressed) Apply();
        }
    }
}
