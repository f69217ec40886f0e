// Issue 3: the plugin's start, and the config rules it rests on.
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalBikesAndCarts;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginRegistersItemsAtConfigPricesAndPatchesTheGame()
    {
        Game.Start();
        Assert.Equal(new[] { 275, 400, 200, 100, 60 }, Items.ShopItems.Select(shop => shop.price));
        Assert.Equal(7, NetworkPrefabs.Prefabs.Count);
        Assert.All(Items.ShopItems, shop => Assert.Equal(256, shop.item.itemIcon.texture.width));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("PlayerControllerB.Interact_performed", patched);
        Assert.Contains("PlayerControllerB.LateUpdate", patched);
        Assert.Contains("RoundManager.DespawnPropsAtEndOfRound", patched);
        Assert.Contains("StartOfRound.Start", patched);
        Assert.Empty(Frames.Errors);
    }
}
