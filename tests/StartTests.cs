// The plugin's start, and the config rules it rests on.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using BepInEx;
using HarmonyLib;
using LethalBikesAndCarts;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>
/// Starts the plugin as the game would and checks what it leaves behind: the config file with its
/// defaults, five shop items at their prices, seven network prefabs with fixed hashes, icons drawn
/// from meshes, and four patched game methods. Other tests pass config text through Game.Start to
/// check that outdated defaults are replaced, a player's values kept, unknown entries removed, and
/// bad gear lists or key names fall back with a warning. Bundle files written to a temporary plugin
/// folder check that a missing or partial bundle leaves nothing registered or patched, and that an
/// unreadable mesh keeps its bundle icon.
/// </summary>
public class StartTests
{
    [Fact]
    public void PluginWritesItsConfigRegistersItemsAtTheirPricesAndPatchesTheGame()
    {
        Game.Start();
        // Prices follow shop order, with motorbike keys first; index 3 is the paint can, whose
        // text lists the finishes.
        Assert.Equal(new[] { 275, 400, 200, 100, 60 }, Items.ShopItems.Select(shop => shop.price));
        string cfg = File.ReadAllText(Game.ConfigFile);
        foreach (string line in new[] { "Motorbike keys price = 275", "Acceleration per gear in ms2 = 18,12,7.5", "Chain length = 3", "Horn = H" })
            Assert.Contains(line, cfg);

        // Seven prefabs, each hashed from its name (FNV-1a of "LethalBikesAndCarts." + name).
        Assert.Equal(7, NetworkPrefabs.Prefabs.Count);
        Assert.Equal(2027169783u, NetworkPrefabs.Prefabs[0].GetComponent<NetworkObject>().PrefabIdHash);
        Assert.Equal(2794882418u, NetworkPrefabs.Prefabs.Single(p => p.name == "PaintCanItem").GetComponent<NetworkObject>().PrefabIdHash);

        // Icons drawn from each item's mesh: 256 x 256, the item over a dark backing and clear corners.
        foreach (var shop in Items.ShopItems)
        {
            Texture2D icon = shop.item.itemIcon.texture;
            Assert.Equal(256, icon.width);
            // Pixel 0 is a corner and is left clear; 128 * 256 + 128 is the centre and is fully
            // opaque.
            Assert.Equal(0f, icon.StoredPixels[0].a);
            Assert.Equal(1f, icon.StoredPixels[128 * 256 + 128].a);
        }
        Assert.Contains("Finishes: Cherry Red, ", Items.ShopItems[3].itemInfo.displayText);
        // 18 names: the 19 finishes less Factory.
        Assert.Equal(18, Items.ShopItems[3].itemInfo.displayText.Split("Finishes: ")[1].Split(" (and")[0].Split(", ").Length);

        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "PlayerControllerB.Interact_performed", "PlayerControllerB.LateUpdate", "RoundManager.DespawnPropsAtEndOfRound", "StartOfRound.Start" }, patched);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void OldDefaultsAreResetPlayersValuesKeptAndOrphansDropped()
    {
        Game.Start("[Store]\nMotorbike keys price = 200\nGolf cart keys price = 410\nGone = 5\n" +
                   "[Motorbike]\nAcceleration per gear in ms2 = 16,10,6\n[Golf cart]\nAcceleration per gear in ms2 = 14, 9, 5.5\n" +
                   "[Controls]\nShift up = M\n");
        PluginConfig config = Plugin.BoundConfig;
        // 200 was an old default and is reset to 275; 410 is not a default, so the player's choice
        // stays.
        Assert.Equal(275, config.MotorbikePrice.Value);
        Assert.Equal(410, config.GolfCartPrice.Value);
        Assert.Equal("20,13,8", config.MotorbikeGearAccelerations.Value);
        // The golf cart list keeps its spaces and values exactly as the player wrote them.
        Assert.Equal("14, 9, 5.5", config.GolfCartGearAccelerations.Value);
        Assert.DoesNotContain("Gone", File.ReadAllText(Game.ConfigFile));
        // The player's M for shift up shows in the motorbike's shop text, along with the gear
        // count.
        Assert.Contains("[M]/[Down] shift through 3 gears", Items.ShopItems[0].itemInfo.displayText);
    }

    [Fact]
    public void BadGearListsAndKeyNamesFallBackWithAWarning()
    {
        Game.Start("[Controls]\nHorn = Trumpet\nShift up = 3\n");
        float[] defaults = { 40, 80, 120 };
        // Same instance: a non-number or a list of the wrong length returns the defaults array
        // itself.
        Assert.Same(defaults, PluginConfig.ParseFloats("40, x, 120", defaults));
        Assert.Same(defaults, PluginConfig.ParseFloats("40,80", defaults));
        // Spaces are trimmed, and a zero comes back as 0.5.
        Assert.Equal(new[] { 0.5f, 80f, 120f }, PluginConfig.ParseFloats(" 0 ,80,120", defaults));
        Assert.True(Game.Logged("'x' in '40, x, 120' is not a number"));

        Assert.Equal("[H]", Plugin.BoundConfig.Horn.Label);
        Assert.Equal("[H]", Plugin.BoundConfig.Horn.Label);
        // Reading the label twice logs the unknown key only once.
        Assert.Single(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Unknown key 'Trumpet'"));
        // A number is no key name, though the dashboard writes Digit3 as [3].
        Assert.Equal("[Up]", Plugin.BoundConfig.ShiftUp.Label);
        Assert.True(Game.Logged("Unknown key '3'"));
    }

    [Fact]
    public void AMissingOrPartialBundleRegistersAndPatchesNothing()
    {
        string bundle = File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "lethalbikesandcartsassets"));
        JsonNode partial = JsonNode.Parse(bundle);
        // Removing one asset makes the partial bundle; the loop also runs with no bundle file at
        // all.
        partial["assets"].AsObject().Remove("PaintCan");
        foreach (string contents in new[] { null, partial.ToJsonString() })
        {
            string folder = Directory.CreateTempSubdirectory("lbc-plugin").FullName;
            if (contents != null) File.WriteAllText(Path.Combine(folder, "lethalbikesandcartsassets"), contents);
            Paths.PluginPath = folder;
            // PluginPath is static, so it is reset even if Start throws, leaving later tests on
            // the default bundle.
            try { Game.Start(); }
            finally { Paths.PluginPath = null; }

            Assert.True(Game.Logged(contents == null ? "Could not load the asset bundle 'lethalbikesandcartsassets'" : "missing vehicles or items"));
            Assert.Empty(Items.ShopItems);
            Assert.Empty(NetworkPrefabs.Prefabs);
            // Checks only for patches owned by the plugin's Harmony id.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("LethalBikesAndCarts"));
        }
    }

    [Fact]
    public void AnItemWhoseMeshIsNotReadableKeepsItsBundleIcon()
    {
        JsonNode bundle = JsonNode.Parse(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "lethalbikesandcartsassets")));
        bundle["assets"]["PaintCanMesh"]["readable"] = false;
        string folder = Directory.CreateTempSubdirectory("lbc-plugin").FullName;
        File.WriteAllText(Path.Combine(folder, "lethalbikesandcartsassets"), bundle.ToJsonString());
        ((System.Collections.IDictionary)typeof(ItemIcons).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        Paths.PluginPath = folder;
        try { Game.Start(); }
        finally { Paths.PluginPath = null; }

        Assert.Equal(5, Items.ShopItems.Count);
        Assert.Equal(256, Game.Item("Motorbike keys").itemIcon.texture.width);
        // The paint can keeps its bundle icon, whose width is not the drawn 256.
        Assert.NotEqual(256, Game.Item("Paint can").itemIcon.texture.width);
        Assert.True(Game.Logged("Mesh PaintCanMesh is not readable; its item keeps the default icon."));
    }
}
