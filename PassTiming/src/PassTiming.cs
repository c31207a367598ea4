/*
 * A static load hook spawns the host object when the flag is given, and its Start coroutine then
 * runs the whole measurement by yielding frames. By reflection it reads a private static
 * dictionary of profiling samplers and three private static counters from the studio's trace pass.
 * Loops nest quality, then room number, then field mode. Each combination sets the feature's
 * state, waits, records, and appends one report line. After all combinations the file is written
 * and the player quits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;
/// <summary>
/// Measures every studio pass's GPU time when the player is started with -passtiming. The demo's
/// own moves are paused and each measured lab room is framed in turn. The frame time and every
/// pass's GPU time are averaged over ninety frames at each quality level. Every point is measured
/// with the fields kept and with them rebuilt. The report goes to pass_timing.txt beside the data
/// folder. With -quick, only the lowest quality and kept fields are measured.
/// </summary>
public sealed class PassTiming : MonoBehaviour
{
    /// <summary>
    /// With no load type given, the hook runs after the first scene loads, so the scene's LabGame
    /// and LabRoom objects exist when Start looks for them.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    static void StartIfAsked()
    {
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-passtiming") >= 0)
            new GameObject("Pass Timing").AddComponent<PassTiming>();
    }

    IEnumerator Start()
    {
        Application.runInBackground = true;
        var report = new StringBuilder($"{SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceType}), " +
            $"{Screen.width}x{Screen.height}, GPU recorder {SystemInfo.supportsGpuRecorder}\n");
        foreach (var game in UnityEngine.Object.FindObjectsByType<LabGame>(FindObjectsSortMode.None))
            game.enabled = false;
        yield return new WaitForSeconds(2f);
        var feature = StudioFeature.Find();
        feature.reuseStillFrames = false;
        var traceType = typeof(StudioFeature).Assembly.GetType("WelraRel.LightsStudio.StudioTracePass");
        var samplers = (Dictionary<string, ProfilingSampler>)traceType
            .GetField("s_Samplers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // Inactive rooms are included because each pass deactivates all but one room, and later
        // passes must still find them.
        var rooms = UnityEngine.Object.FindObjectsByType<LabRoom>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        var cam = Camera.main;
        bool quick = Array.IndexOf(Environment.GetCommandLineArgs(), "-quick") >= 0;
        foreach (var level in quick ? new[] { StudioQuality.Low } :
                new[] { StudioQuality.Low, StudioQuality.High })
        {
        feature.quality = level;
        foreach (int number in new[] { 1, 5, 7 })
        {
            foreach (bool keep in quick ? new[] { true } : new[] { false, true })
            {
            feature.keepFields = keep;
            // Rooms numbered 1, 5 and 7 must exist, since Array.Find returns null otherwise and
            // the camera line below fails.
            var room = Array.Find(rooms, (LabRoom r) => r.number == number);
            foreach (var r in rooms) r.gameObject.SetActive(r == room);
            cam.transform.position = new Vector3(room.transform.position.x, room.transform.position.y, -10f);
            // Twenty frames pass after switching room and field mode before samplers start
            // recording.
            for (int f = 0; f < 20; f++) yield return null;
            foreach (var s in samplers.Values) s.enableRecording = true;
            var sums = new Dictionary<string, double>();
            float started = Time.realtimeSinceStartup;
            for (int f = 0; f < 100; f++)
            {
                yield return null;
                // The first ten of the hundred frames are skipped and the start time is reset on
                // each, so timing begins after the tenth frame and covers exactly 90 frames,
                // matching the divisor of 90 below.
                if (f < 10) { started = Time.realtimeSinceStartup; continue; }
                foreach (var kv in samplers)
                {
                    sums.TryGetValue(kv.Key, out double total);
                    sums[kv.Key] = total + kv.Value.gpuElapsedTime;
                }
            }
            // For example, 1.8 seconds over 90 frames gives 20.00 ms.
            float frame = (Time.realtimeSinceStartup - started) * 1000f / 90f;
            var names = new List<string>(sums.Keys);
            // Names are sorted by descending total, so the costliest passes are listed first.
            names.Sort((a, b) => sums[b].CompareTo(sums[a]));
            double pass = 0;
            // The pass total adds every sampler's average, including those too small to be listed
            // individually.
            foreach (var name in names) pass += sums[name] / 90;
            report.Append($"{level} room {number} field {(keep ? "kept" : "built")}: " +
                $"frame {frame:F2} ms, passes {pass:F2} ms;");
            var map = Shader.GetGlobalTexture("_LsMap");
            report.Append($" lights drawn {traceType.GetField("LightsDrawn", 
                BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)}, with a kept shadow " +
                $"{traceType.GetField("LightsKept", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)}, " +
                $"quad texels {traceType.GetField("LightTexels", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)}, " +
                $"map {(map != null ? $"{map.width}x{map.height}" : "none")};");
            foreach (var name in names)
                if (sums[name] / 90 >= 0.01) report.Append($" {name.Replace("Studio ", "")} {sums[name] / 90:F2};");
            report.Append('\n');
            }
        }
        }
        // The parent of the data folder is the folder that holds it, so the report lands beside
        // it.
        File.WriteAllText(Path.Combine(
            Path.GetDirectoryName(Application.dataPath), "pass_timing.txt"), report.ToString());
        Application.Quit();
    }
}
