/*
 * Sets the mod up when BepInEx starts it. Awake registers the RPC handlers, then loads the asset
 * bundle that sits next to the DLL. Only if every vehicle, item and the paint material is found
 * does it go on: it sets up paints, registers both vehicle prefabs and five shop items with their
 * terminal pages and icons, and finally applies the Harmony patches. Any load failure returns
 * early, before patching, so the mod then does nothing in game. Each registered prefab gets a
 * network hash built from its name, so every machine agrees on which prefab a spawn means.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalBikesAndCarts
{
    [BepInPlugin("LethalBikesAndCarts", "LethalBikesAndCarts", "1.0.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides BaseUnityPlugin's instance Logger with a static one that Awake fills in, so static
        /// code such as the patches can log.
        /// </summary>
        internal static new ManualLogSource Logger = null;
        internal static PluginConfig BoundConfig { get; private set; } = null;
        private const string BundleName = "lethalbikesandcartsassets";

        /// <summary>
        /// Both prefabs stay null until Awake loads them. GetVehiclePrefab returns the golf cart
        /// for any kind other than Motorbike.
        /// </summary>
        private static GameObject motorbikePrefab;
        private static GameObject golfCartPrefab;

        // The prefab for a vehicle, for anything that picks one generically.
        public static GameObject GetVehiclePrefab(RideKind kind) =>
            kind == RideKind.Motorbike ? motorbikePrefab : golfCartPrefab;

        // Debug log; silent in this build.
        internal static void Log(string message)
        {
        }

        private void Awake()
        {
            Plugin.Logger = base.Logger;
            BoundConfig = new PluginConfig(base.Config);

            // Netcode's RPC handlers are registered by [RuntimeInitializeOnLoadMethod] methods,
            // which Unity doesn't run for a plugin DLL.
            InitializeNetworkBehaviours();

            // The bundle's name is also its file name, looked for in the folder the plugin DLL was
            // loaded from.
            var bundlePath = Path.Combine(Path.GetDirectoryName(this.Info.Location), Plugin.BundleName);
            var bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Logger.LogError($"Could not load the asset bundle '{Plugin.BundleName}' next to the DLL.");
                return;
            }

            Plugin.motorbikePrefab = bundle.LoadAsset<GameObject>("MotorbikeVehicle");
            Plugin.golfCartPrefab = bundle.LoadAsset<GameObject>("GolfCartVehicle");
            var motorbikeKeys = bundle.LoadAsset<Item>("MotorbikeKeys");
            var golfCartKeys = bundle.LoadAsset<Item>("GolfCartKeys");
            var towChains = bundle.LoadAsset<Item>("TowChains");
            var paintCan = bundle.LoadAsset<Item>("PaintCan");
            var detonator = bundle.LoadAsset<Item>("RemoteDetonator");
            var paintTemplate = bundle.LoadAsset<Material>("PaintTemplate");

            // All eight assets are checked together before anything is registered, so a partial
            // bundle leaves nothing half registered.
            if (Plugin.motorbikePrefab == null || Plugin.golfCartPrefab == null || motorbikeKeys == null
                || golfCartKeys == null || towChains == null || paintCan == null || detonator == null || paintTemplate == null)
            {
                Logger.LogError("The asset bundle is missing vehicles or items. Rebuild it with RidesBuilder.");
                return;
            }

            // Paints is set up first, because the finishes list below reads its count and names.
            Paints.Init(paintTemplate);

            RegisterVehicle(Plugin.motorbikePrefab);
            RegisterVehicle(Plugin.golfCartPrefab);

            var controls = Plugin.BoundConfig;
            // The key labels come from the bound config, so the terminal text shows whatever keys
            // the player has set.
            var driving = "Drive: W/S, A/D, Shift brakes, " +
                $"{controls.ShiftUp.Label}/{controls.ShiftDown.Label} shift through 3 gears, " +
                "Space gets off. Shift + W + A/D together spins it round.\n";
            var usage = driving +
                $"Lights: {controls.LowBeams.Label} low, {controls.HighBeams.Label} high. Its screen shows the gear, speed, health and lights.\n" +
                "Crashes and long falls damage it; too much and it catches fire and explodes. The damage stays until the end of the day, even if you put it away.\n";

            RegisterShopItem(motorbikeKeys, Plugin.BoundConfig.MotorbikePrice.Value,
                "Keys to a three-gear motorbike for one rider.\n\n" +
                "Outside the facility, left click to throw the keys: it pops out where they land and the keys fly back to your hand. " +
                "Left click near it with the keys to put it away. Don't lose the keys: no keys, no ride.\n" +
                usage + "You can't drive while carrying a two-handed item.\n\n");

            RegisterShopItem(golfCartKeys, Plugin.BoundConfig.GolfCartPrice.Value,
                "Keys to a three-gear, two-seat golf cart.\n\n" +
                "Outside the facility, left click to throw the keys: it pops out where they land and the keys fly back to your hand. " +
                "Left click near it with the keys to put it away. Don't lose the keys: no keys, no ride.\n" +
                usage + "The passenger can ride along carrying a two-handed item; the driver can't. More can ride on the roof or in the back.\n" +
                "With tow chains (sold separately) it drags up to 4 items or bodies behind it.\n\n");

            RegisterShopItem(towChains, Plugin.BoundConfig.ChainsPrice.Value,
                "Tow chains for the golf cart.\n\n" +
                "Left click next to a cart to attach them for good. Then, holding an item or a body, press [E] at the back of the cart to hook it. " +
                "Up to 4; pick one up to unhook it.\n\n");

            var finishes = new System.Collections.Generic.List<string>();
            // Starts at 1, so index 0 is not listed; the text mentions Factory separately.
            for (int i = 1; i < Paints.Count; i++) finishes.Add(Paints.NameOf(i));
            RegisterShopItem(paintCan, Plugin.BoundConfig.PaintCanPrice.Value,
                "A bottomless can of paint for your golf cart or motorbike.\n\n" +
                "Press Q / E to pick a finish, then left click next to your motorbike or golf cart to paint it. " +
                "Its keys change colour too.\n\n" +
                $"Finishes: {string.Join(", ", finishes)} (and Factory, to undo it).\n\n");

            RegisterShopItem(detonator, Plugin.BoundConfig.DetonatorPrice.Value,
                "A remote that blows up your motorbike or golf cart.\n\n" +
                "Press [Q] next to it to link the remote to it. Then left click, from anywhere, to start a " +
                "5 second countdown; click again to stop it. Anyone riding it is warned.\n" +
                "A vehicle that blows up is gone for good: its keys stop working.\n\n");
            // Each icon is made from the item's own prefab. The keys pass their paint slot with
            // finish 0, the can passes its slot and its selected finish, and -1 marks items
            // without a slot. When no icon comes back, the bundle's own icon stays.
            SetIcon(motorbikeKeys, motorbikeKeys.spawnPrefab.GetComponent<VehicleKeysItem>().paintSlot, 0);
            SetIcon(golfCartKeys, golfCartKeys.spawnPrefab.GetComponent<VehicleKeysItem>().paintSlot, 0);
            SetIcon(towChains, -1, 0);
            var can = paintCan.spawnPrefab.GetComponent<PaintCanItem>();
            SetIcon(paintCan, can.paintSlot, can.selected);
            SetIcon(detonator, -1, 0);

            // Patching comes last, so the hooks only run once every asset has loaded and been
            // registered.
            new Harmony("LethalBikesAndCarts").PatchAll(typeof(Patches));
            Logger.LogInfo("Plugin LethalBikesAndCarts 1.0.0 is loaded!");
        }

        private static void RegisterVehicle(GameObject prefab)
        {
            // The hash is set before registering, since Netcode matches network prefabs across
            // machines by GlobalObjectIdHash.
            SetStableNetworkHash(prefab);
            NetworkPrefabs.RegisterNetworkPrefab(prefab);
            // Puts the prefab's audio on the game's mixer groups.
            Utilities.FixMixerGroups(prefab);
        }

        // Every item this plugin put in the shop.
        internal static readonly System.Collections.Generic.List<Item> OurItems = new System.Collections.Generic.List<Item>();

        private static void SetIcon(Item item, int paintSlot, int paint)
        {
            var icon = ItemIcons.Get(item.spawnPrefab, paintSlot, paint);
            if (icon != null) item.itemIcon = icon;
        }

        private static void RegisterShopItem(Item item, int price, string info)
        {
            SetStableNetworkHash(item.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(item.spawnPrefab);
            Utilities.FixMixerGroups(item.spawnPrefab); // for the item's in-hand audio

            // The item's info page in the terminal.
            var page = ScriptableObject.CreateInstance<TerminalNode>();
            page.name = item.itemName + "InfoNode";
            page.clearPreviousText = true;
            page.maxCharactersToType = 25;
            page.displayText = info;
            Items.RegisterShopItem(item, null, null, page, price);
            // OurItems records every item once LethalLib has registered it.
            OurItems.Add(item);
        }

        // A network hash from the prefab's name (FNV-1a), the same on every machine.
        private static void SetStableNetworkHash(GameObject prefab)
        {
            var networkObject = prefab.GetComponent<NetworkObject>();
            // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime. Each UTF-16 char
            // of the key is XORed in, then the hash is multiplied, wrapping at 32 bits. The result
            // depends only on the prefab's name, so renaming a prefab in the bundle changes its
            // hash.
            uint hash = 2166136261u;
            string key = $"LethalBikesAndCarts.{prefab.name}";
            foreach (char c in key)
            {
                hash ^= c;
                hash *= 16777619u;
            }

            // GlobalObjectIdHash is not public, so it is written through reflection on the
            // prefab's NetworkObject.
            typeof(NetworkObject)
                .GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(networkObject, hash);
        }

        // Runs this assembly's [RuntimeInitializeOnLoadMethod] methods, which register the RPC handlers.
        private static void InitializeNetworkBehaviours()
        {
            // Every type in the plugin assembly is walked once, at startup. Only non-public
            // methods, instance or static, are searched, and each marked one is invoked with no
            // target and no arguments.
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }
    }
}
