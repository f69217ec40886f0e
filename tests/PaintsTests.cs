// The paint rules in Paints.cs: stepping through the finishes, clamping saves, tiling patterns,
// shared materials and scorching.
using LethalBikesAndCarts;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Checks the pure finish rules: index stepping that wraps at both ends, clamping of stray indices
/// to Factory, patterns that repeat every Tile in both UV directions, one shared material per
/// finish, and scorching that replaces every renderer slot. The assembly attribute above runs all
/// tests one at a time, since they share static state such as the config path and the log lines.
/// </summary>
public class PaintsTests
{
    [Fact]
    public void NextWrapsBothWaysAndClampSendsStrayIndicesToFactory()
    {
        int last = Paints.Count - 1;
        Assert.Equal(19, Paints.Count);
        // Factory sits at 0, so stepping back from it lands on 18 and stepping forward from 18
        // returns to 0.
        Assert.Equal(last, Paints.Next(Paints.Factory, -1));
        Assert.Equal(Paints.Factory, Paints.Next(last, 1));
        Assert.Equal(2, Paints.Next(1, 1));
        Assert.Equal(Paints.Factory, Paints.Clamp(-1));
        Assert.Equal(Paints.Factory, Paints.Clamp(Paints.Count));
        Assert.Equal(Paints.Factory, Paints.Clamp(42));
        Assert.Equal(last, Paints.Clamp(last));
    }

    [Fact]
    public void PatternSampleRepeatsOneTileApart()
    {
        for (int i = 0; i < Paints.Count; i++)
        {
            var finish = Paints.All[i];
            // Solid finishes have no texture to repeat, so only patterns are sampled.
            if (finish.Pattern == Pattern.Solid) continue;
            foreach (var uv in new[] { new Vector2(0.13f, 0.71f), new Vector2(0.52f, 0.05f) })
            {
                Color here = Paints.Sample(i, uv);
                Assert.Equal(here, Paints.Sample(i, uv + new Vector2(finish.Tile, 0f)));
                Assert.Equal(here, Paints.Sample(i, uv + new Vector2(0f, finish.Tile)));
            }
        }
    }

    [Fact]
    public void GetMaterialIsSharedPerFinishAndScorchBlackensEverySlot()
    {
        var bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(System.AppContext.BaseDirectory, "lethalbikesandcartsassets"));
        var template = bundle.LoadAsset<Material>("PaintTemplate");
        // Init takes the bundle's template material, which the per-finish materials below are
        // built from.
        Paints.Init(template);

        // Factory has no material of its own; null is what lets a vehicle keep its original.
        Assert.Null(Paints.GetMaterial(Paints.Factory));
        var red = Paints.GetMaterial(1);
        Assert.Same(red, Paints.GetMaterial(1));
        Assert.Equal(Paints.All[1].Color, red.GetColor("_BaseColor"));
        var flames = Paints.GetMaterial(6);
        Assert.NotSame(red, flames);
        Assert.NotNull(flames.GetTexture("_BaseColorMap"));

        var renderer = new GameObject("Body").AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { template, red, flames };
        // Every slot, including the unpainted template, ends up as the one Burnt material.
        Paints.Scorch(renderer);
        Assert.All(renderer.sharedMaterials, slot => Assert.Same(Paints.Burnt(), slot));
    }
}
