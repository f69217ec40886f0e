// Test support: starts the game the way it runs (the stand-in round, the plugin loaded through
// its Awake as BepInEx does, the game's start), and hands the player items spawned from their prefabs.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public static class Game
{
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, "LethalBikesAndCarts.cfg");

    // A landed round with the plugin loaded; `config` is the .cfg text found on disk, if any.
    public static PlayerControllerB Start(string config = null, bool withCruiser = true, bool withKey = true)
    {
        PlayerControllerB player = StandInGame.SetUpRound(withCruiser, withKey);
        ManualLogSource.Lines.Clear();
        new HarmonyLib.Harmony("test").UnpatchAll("LethalBikesAndCarts"); // a fresh game process has none
        Paths.ConfigPath = Directory.CreateTempSubdirectory("lbc-config").FullName;
        if (config != null) File.WriteAllText(ConfigFile, config);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Frames.Run(1);
        return player;
    }

    public static Item Item(string name) => Items.ShopItems.Single(shop => shop.item.itemName == name).item;

    // Spawns the item from its prefab at the player's feet and has the player pick it up.
    public static T Hold<T>(PlayerControllerB player, string name) where T : GrabbableObject
    {
        GameObject go = Object.Instantiate(Item(name).spawnPrefab, player.transform.position + player.transform.forward * 0.5f, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();
        T item = go.GetComponent<T>();
        Frames.Run(2);
        Assert.True(PlayerGrab.TryGrab(player, item));
        Frames.RunSeconds(0.5f);
        Assert.Same(item, player.currentlyHeldObjectServer);
        return item;
    }

    // Throws the keys a little down at open ground ahead, as a player summons; the vehicle that came out.
    public static RideVehicle Summon(VehicleKeysItem keys)
    {
        keys.playerHeldBy.gameplayCamera.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(3f);
        return RideVehicle.All.LastOrDefault();
    }

    public static InputAction Action(string name) => IngamePlayerSettings.Instance.playerInput.actions.FindAction(name);

    public static string LastTip => HUDManager.Instance.LastTip.Body;

    public static string[] ControlTips => HUDManager.Instance.ControlTips;

    public static bool Logged(string text) => ManualLogSource.Lines.Any(line => line.Contains(text));
}
