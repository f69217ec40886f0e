// The example host: does BepInEx's part and no more. It sets up the stand-in round, loads the
// plugin from the folder of the built DLL with its .cfg in a config folder, lets the game start,
// and prints what the plugin registered.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LethalBikesAndCarts;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Console.WriteLine($"Config folder: {Paths.ConfigPath}");

StandInGame.SetUpRound();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Frames.Run(1); // the game starts: StartOfRound.Start and its postfix run

Console.WriteLine("\nShop items:");
foreach (var shop in Items.ShopItems)
{
    Console.WriteLine($"- {shop.item.itemName}: {shop.price} credits, icon: {(shop.item.itemIcon != null ? shop.item.itemIcon.name : "none")}");
    Console.WriteLine("  " + shop.itemInfo.displayText.TrimEnd().Replace("\n", "\n  "));
}

Console.WriteLine("\nNetwork prefabs:");
foreach (var prefab in NetworkPrefabs.Prefabs)
    Console.WriteLine($"- {prefab.name}: hash {prefab.GetComponent<NetworkObject>().PrefabIdHash}");

Console.WriteLine("\nPatched methods:");
foreach (var method in Harmony.GetAllPatchedMethods())
    Console.WriteLine($"- {method.DeclaringType.FullName}.{method.Name}");
