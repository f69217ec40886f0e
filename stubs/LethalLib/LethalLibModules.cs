// Stands in for LethalLib.Modules: the network prefab and shop item registries (readable by tests and the
// stand-in game) and FixMixerGroups, which points a prefab's audio at the game's mixer groups by name.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("LethalLib");
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        // Every prefab registered, in order, each once.
        public static IReadOnlyList<GameObject> Prefabs => prefabs;

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                Log.LogError($"Network prefab {prefab.name} has no NetworkObject; not registered.");
                return;
            }
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
        }

        public static void Reset() => prefabs.Clear();
    }

    public static class Items
    {
        public sealed class ShopItem
        {
            public Item item;
            public TerminalNode itemInfo;
            public int price;
        }

        private static readonly List<ShopItem> shopItems = new List<ShopItem>();

        // Every item put in the store, in order, with its info page and price.
        public static IReadOnlyList<ShopItem> ShopItems => shopItems;

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price)
        {
            if (shopItem == null) throw new ArgumentNullException(nameof(shopItem));
            shopItems.Add(new ShopItem { item = shopItem, itemInfo = itemInfo, price = price });
        }

        public static void Reset() => shopItems.Clear();
    }

    public static class Utilities
    {
        // The game's mixer groups by name; the stand-in game fills this when it sets up its audio.
        public static readonly Dictionary<string, AudioMixerGroup> GameMixerGroups = new Dictionary<string, AudioMixerGroup>();

        // Every AudioSource in the prefab (inactive children too) whose group the game has by name is
        // pointed at the game's group; sources without a group are left alone.
        public static void FixMixerGroups(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                var group = source.outputAudioMixerGroup;
                if (group != null && GameMixerGroups.TryGetValue(group.name, out var gameGroup) && gameGroup != null)
                    source.outputAudioMixerGroup = gameGroup;
            }
        }

        public static void Reset() => GameMixerGroups.Clear();
    }
}
