using UnityEngine;

namespace WelraRel.LightsStudio
{
    /// <summary>What a quality level asks of the pass, for StudioQualitySettings.Preset below to build.</summary>
    internal readonly struct StudioQualitySettings
    {
        public readonly float Resolution;
        public readonly int RaySteps;
        public readonly int FixedCascades;
        public readonly bool HalfResolutionBounce;
        public readonly int FarFieldResolution;
        public readonly int ShadowRays;
        public readonly bool SmoothUpscale;
        /// <summary>At least 1.</summary>
        public readonly float MaxTexelsPerUnit;
        /// <summary>2 below half Resolution, 1 otherwise.</summary>
        public int PixelsPerTexel => Resolution < 0.5f ? 2 : 1;

        public StudioQualitySettings(float resolution, int raySteps, int fixedCascades, bool halfResolutionBounce,
            int farFieldResolution, int shadowRays, bool smoothUpscale, float maxTexelsPerUnit)
        {
            // Clamped to at least 1; the other values are kept as given.
            MaxTexelsPerUnit = Mathf.Max(1f, maxTexelsPerUnit);
            Resolution = resolution;
            RaySteps = raySteps;
            FixedCascades = fixedCascades;
            HalfResolutionBounce = halfResolutionBounce;
            FarFieldResolution = farFieldResolution;
            ShadowRays = shadowRays;
            SmoothUpscale = smoothUpscale;
        }

        /// <summary>The levels' settings; High is the default.</summary>
        public static StudioQualitySettings Preset(StudioQuality quality)
        {
            switch (quality)
            {
                // Arguments: resolution, ray steps, fixed cascades, half-resolution bounce,
                // far-field resolution, shadow rays, smooth upscale, max texels per unit.
                case StudioQuality.Low:    return new StudioQualitySettings(0.25f, 8,  2, true,  128, 1, true,  24f);
                case StudioQuality.Mobile: return new StudioQualitySettings(0.35f, 12, 2, true,  256, 2, true, 32f);
                case StudioQuality.Medium: return new StudioQualitySettings(0.5f,  16, 3, true,  512, 4, true, 48f);
                case StudioQuality.Ultra:  return new StudioQualitySettings(1f,    32, 6, false, 1024, 12, true, 128f);
                // Covers High and any value outside the enum.
                default:                   return new StudioQualitySettings(0.5f,  24, 6, true,  512, 8, true, 64f);
            }
        }
    }

    /// <summary>
    /// Picks a starting quality level from the platform's capabilities and steps it down while frames stay over budget.
    /// </summary>
    internal sealed class StudioAutoQuality
    {
        /// <summary>The frame may be 25% over the budget before it counts as over.</summary>
        const float Slack = 1.25f;
        /// <summary>How many seconds of over-budget time build up before it steps down, so one slow frame does not.</summary>
        const float Patience = 2f;
        /// <summary>How long it stays put after stepping down, before it looks again: what it stepped down to has not
        /// been measured yet.</summary>
        const float Rest = 3f;
        /// <summary>The most a single frame counts, in frame budgets, so one hitch does not step it down by itself.</summary>
        const float Hitch = 4f;
        float m_Over;
        float m_Resting;

        public StudioQuality Level { get; private set; }
        public StudioAutoQuality(StudioQuality start) { Level = start; }

        /// <summary>
        /// The level a platform's capabilities point at, before any measurement: a handheld or web build starts at Low or
        /// Mobile; any other build at Medium or High. Under 3000 MB of GPU memory, or an integrated GPU, picks the lower.
        /// </summary>
        public static StudioQuality Guess(bool handheldOrWeb, int graphicsMemoryMB, bool integrated = false)
        {
            if (handheldOrWeb)
                return graphicsMemoryMB < 3000 ? StudioQuality.Low : StudioQuality.Mobile;
            // integrated only lowers non-handheld builds.
            return graphicsMemoryMB < 3000 || integrated ? StudioQuality.Medium : StudioQuality.High;
        }

        /// <summary>Whether a GPU, by its device name, is the one built into the CPU.</summary>
        public static bool IsIntegrated(string deviceName)
        {
            string n = (deviceName ?? string.Empty).ToLowerInvariant();
            // Intel counts as integrated unless its name contains "arc".
            if (n.Contains("intel")) return !n.Contains("arc");
            // Matches AMD names with no model number; a Vega with "rx " in its name counts as
            // discrete.
            return n.Contains("radeon(tm) graphics") || n.Contains("radeon graphics") || (n.Contains("vega") && !n.Contains("rx "));
        }

        const float MostRate = 60f;

        /// <summary>The frame rate the display is being asked to render at. Target Frame Rate wins where it is set;
        /// otherwise the refresh rate divided by the VSync count, capped at 60; 60 with neither.</summary>
        public static float TargetRate(int targetFrameRate, int vSyncCount, double refreshRate)
        {
            if (targetFrameRate > 0) return targetFrameRate;
            // !(refreshRate > 0) also catches NaN.
            if (vSyncCount <= 0 || !(refreshRate > 0)) return MostRate;
            // 144 Hz at VSync count 2 gives 72, capped to 60. A set Target Frame Rate is returned
            // uncapped.
            return Mathf.Min((float)(refreshRate / vSyncCount), MostRate);
        }

        /// <summary>Feeds one frame's time against the frame budget. Returns whether it just stepped down.</summary>
        public bool Tick(float frameTime, float frameBudget)
        {
            // Judged on the raw time, before the hitch cap.
            bool over = frameTime > Slack * frameBudget;
            // At a 1/60 s budget one frame counts for at most about 67 ms.
            frameTime = Mathf.Min(frameTime, Hitch * frameBudget);
            // Right after a step down, frames are not judged.
            if (m_Resting > 0f)
            {
                m_Resting -= frameTime;
                return false;
            }
            // Over-budget frames add their time; a frame within budget takes off half of its own.
            m_Over = over ? m_Over + frameTime : Mathf.Max(0f, m_Over - 0.5f * frameTime);
            // At Low it never steps down, however long frames stay over.
            if (m_Over < Patience || Level == StudioQuality.Low) return false;
            Level = (StudioQuality)((int)Level - 1);
            m_Over = 0f;
            // Resting counts down by the capped frame time, so about 3 s of frames go unjudged.
            m_Resting = Rest;
            return true;
        }
    }
}
