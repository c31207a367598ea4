using System;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WelraRel.LightsStudio;
using Xunit;
using Xunit.Abstractions;

public sealed class StudioTests
{
    readonly ITestOutputHelper o;
    public StudioTests(ITestOutputHelper o) { this.o = o; PlayerLoop.Reset(); UniversalRenderPipeline.Clear(); PlayerLoop.Boot(); }

    [Fact]
    public void Dump()
    {
        StudioScene.Build(new string[0]);
        PlayerLoop.SceneLoaded();
        PlayerLoop.Run(2);
        foreach (var p in UniversalRenderPipeline.LastPasses)
        {
            o.WriteLine($"{p.name} owner={p.owner} target={p.target?.name} draws={p.draws.Count}");
            foreach (var d in p.draws) o.WriteLine($"   {d} props: " + string.Join(",", d.properties.Keys.Select(k => Nm(k))));
        }
    }
    static string Nm(int id) { var d = (System.Collections.Generic.Dictionary<string,int>)typeof(Shader).GetField("s_Ids", System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).GetValue(null); return d.FirstOrDefault(kv => kv.Value == id).Key ?? id.ToString(); }
}
