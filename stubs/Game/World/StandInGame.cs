// Stand-in only: sets up a round as the game has it once the ship has landed (flat ground, the
// local host player, HUD, terminal with the Cruiser, item list, input), for the tests and the example.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public static class StandInGame
{
    public const int PlayerCount = 4;
    public const int PlayersLayer = 3;
    public const int PropsLayer = 6;
    public const int RoomLayer = 8;
    public const int EnemiesLayer = 19;
    public const int RagdollLayer = 20;

    // The game's effects mixer group (the Cruiser's sounds go through it).
    public static AudioMixerGroup SfxMixer { get; private set; }

    // Scene from scratch: players 1..3 exist but are not controlled. Returns the local player (id 0).
    public static PlayerControllerB SetUpRound(bool withCruiser = true, bool withKey = true)
    {
        // Leaving the last session despawns what it had spawned, as the game does on going back to the menu.
        if (NetworkManager.Singleton != null)
            foreach (NetworkObject spawned in new List<NetworkObject>(NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values))
                if (spawned != null && spawned.IsSpawned) spawned.Despawn();
        Frames.Reset();
        Reset();
        LethalLib.Modules.NetworkPrefabs.Reset();
        LethalLib.Modules.Items.Reset();
        LethalLib.Modules.Utilities.Reset();
        SfxMixer = new AudioMixerGroup("SFX");
        LethalLib.Modules.Utilities.GameMixerGroups[SfxMixer.name] = SfxMixer;
        NetworkManager.StartStandIn();

        // Flat ground: a 400 x 400 slab on the room layer, its top at y = 0.
        var ground = new GameObject("Ground") { layer = RoomLayer };
        // The ground is one flat box collider on the room layer, with no mesh or renderer, where
        // the game's moons have shaped terrain under the players.
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);

        var keyboard = new Keyboard();
        keyboard.MakeCurrent();
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        new GameObject("QuickMenuManager").AddComponent<QuickMenuManager>();

        // Round: landed, with the game's masks and item list.
        GameObject roundObject = NetworkedObject("StartOfRound");
        StartOfRound round = roundObject.AddComponent<StartOfRound>();
        round.shipHasLanded = true;
        round.playersContainer = new GameObject("PlayersContainer").transform;
        round.allItemsList = BuildItemList(withKey);
        (TMP_FontAsset monitorFont, Material monitorMaterial) = Font("MonitorFont");
        round.profitQuotaMonitorText = Text("ProfitQuotaMonitor", roundObject.transform, monitorFont, "PROFIT QUOTA: 0 / 130");
        round.profitQuotaMonitorText.fontSharedMaterial = monitorMaterial;
        round.deadlineMonitorText = Text("DeadlineMonitor", roundObject.transform, monitorFont, "DEADLINE: 3 DAYS");
        round.deadlineMonitorText.fontSharedMaterial = monitorMaterial;
        roundObject.GetComponent<NetworkObject>().Spawn();

        GameObject managerObject = NetworkedObject("RoundManager");
        managerObject.AddComponent<RoundManager>();
        managerObject.GetComponent<NetworkObject>().Spawn();

        BuildHud();

        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.buyableVehicles = withCruiser
            ? new[] { new BuyableVehicle { vehiclePrefab = BuildCruiser() } }
            : new BuyableVehicle[0];
        // The terminal is used through a trigger with the game's pointing-hand cursor icon.
        terminal.gameObject.AddComponent<InteractTrigger>().hoverIcon = Icon("TerminalHandIcon");

        // Players: the local host (0) at the origin facing +z, and three uncontrolled ones.
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        round.allPlayerScripts = new PlayerControllerB[PlayerCount];
        for (int i = 0; i < PlayerCount; i++)
        {
            PlayerControllerB player = PlayerControllerB.CreateStandIn(i, i == 0 ? "Player" : $"Player #{i}");
            player.transform.SetParent(round.playersContainer, false);
            player.transform.SetPositionAndRotation(i == 0 ? Vector3.zero : new Vector3(-20f - 5f * i, 0f, -40f), Quaternion.identity);
            player.isPlayerControlled = i == 0;
            round.allPlayerScripts[i] = player;
        }
        network.localPlayerController = round.allPlayerScripts[0];
        return network.localPlayerController;
    }

    // Clears what the stand-in game keeps between rounds (the scene itself goes with Frames.Reset).
    public static void Reset()
    {
        StartOfRound.Instance = null;
        RoundManager.Instance = null;
        HUDManager.Instance = null;
        GameNetworkManager.Instance = null;
        IngamePlayerSettings.Instance = null;
        Landmine.Explosions.Clear();
    }

    // An enemy of the given size at a spot, its collider on the enemies layer, spawned.
    public static T SpawnEnemy<T>(EnemySize size, Vector3 position) where T : EnemyAI
    {
        GameObject go = NetworkedObject(typeof(T).Name);
        go.transform.position = position;
        T enemy = go.AddComponent<T>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.name = typeof(T).Name;
        enemy.enemyType.EnemySize = size;
        var collision = new GameObject("Collision") { layer = EnemiesLayer };
        collision.transform.SetParent(go.transform, false);
        float scale = size == EnemySize.Giant ? 4f : size == EnemySize.Medium ? 1f : 0.5f;
        BoxCollider box = collision.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(scale, scale * 2f, scale);
        box.center = new Vector3(0f, scale, 0f);
        collision.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        go.GetComponent<NetworkObject>().Spawn();
        return enemy;
    }

    private static GameObject NetworkedObject(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        return go;
    }

    // ---------------------------------------------------------------- HUD

    // HUD > ControlTips > ControlTip0..3 (lines 20 apart from the top right), Inventory > Slot0..3, ItemOnlySlot.
    private static void BuildHud()
    {
        var root = new GameObject("HUD", typeof(RectTransform));
        root.AddComponent<Canvas>();
        HUDManager hud = root.AddComponent<HUDManager>();
        (TMP_FontAsset font, _) = Font("HudFont");

        var tips = new GameObject("ControlTips", typeof(RectTransform));
        tips.transform.SetParent(root.transform, false);
        hud.controlTipLines = new TextMeshProUGUI[4];
        for (int i = 0; i < 4; i++)
        {
            TextMeshProUGUI line = Text($"ControlTip{i}", tips.transform, font, "");
            var rect = (RectTransform)line.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(400f, 20f);
            rect.anchoredPosition = new Vector2(-20f, -20f - 20f * i);
            line.fontSize = 16f;
            line.alignment = TextAlignmentOptions.Right;
            hud.controlTipLines[i] = line;
        }

        var inventory = new GameObject("Inventory", typeof(RectTransform));
        inventory.transform.SetParent(root.transform, false);
        hud.itemSlotIcons = new Image[4];
        for (int i = 0; i < 4; i++) hud.itemSlotIcons[i] = SlotIcon($"Slot{i}", inventory.transform);
        hud.itemOnlySlotIcon = SlotIcon("ItemOnlySlot", inventory.transform);
        hud.warningSFX = new[] { Clip("WarningBeep", 0.3f), Clip("WarningLong", 1f) };
    }

    private static Image SlotIcon(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image icon = go.AddComponent<Image>();
        icon.enabled = false;
        return icon;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.font = font;
        tmp.text = text;
        return tmp;
    }

    private static (TMP_FontAsset, Material) Font(string name)
    {
        // The font asset is created empty, with no glyph atlas or face data, unlike the game's
        // imported font assets; it only gives the text objects a named font and material.
        TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = name + " SDF";
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" };
        var screen = new Material(font.material) { name = name + " Screen Material" };
        return (font, screen);
    }

    // ---------------------------------------------------------------- assets

    private static AudioClip Clip(string name, float seconds = 0.5f) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);

    /// <summary>
    /// Each clip from Clip is silent, since AudioClip.Create is given no sample data, and is mono
    /// at 44100 Hz, where the game's clips hold recorded sound; Clips numbers its clips from 1, so
    /// a count of 2 gives SprayCanShake1 and SprayCanShake2.
    /// </summary>
    private static AudioClip[] Clips(string name, int count)
    {
        var clips = new AudioClip[count];
        for (int i = 0; i < count; i++) clips[i] = Clip($"{name}{i + 1}");
        return clips;
    }

    private static Sprite Icon(string name)
    {
        // No pixels are written to the 64 x 64 texture, unlike the game's drawn icons, so only the
        // sprite's name and size stand in for them.
        var texture = new Texture2D(64, 64) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // The game's item list: the vanilla key (unless withKey is false) and the spray paint with its sounds.
    private static AllItemsList BuildItemList(bool withKey)
    {
        AllItemsList list = ScriptableObject.CreateInstance<AllItemsList>();
        list.name = "AllItemsList";
        if (withKey)
        {
            Item key = ScriptableObject.CreateInstance<Item>();
            key.name = key.itemName = "Key";
            key.itemIcon = Icon("KeyIcon");
            key.grabSFX = Clip("KeyGrab");
            key.dropSFX = Clip("KeyDrop");
            key.pocketSFX = Clip("KeyPocket");
            list.itemsList.Add(key);
        }

        Item spray = ScriptableObject.CreateInstance<Item>();
        spray.name = spray.itemName = "Spray paint";
        spray.itemIcon = Icon("SprayPaintIcon");
        spray.spawnPrefab = Object.AsAsset(() =>
        {
            var prefab = new GameObject("SprayPaintItem");
            prefab.AddComponent<NetworkObject>();
            SprayPaintItem can = prefab.AddComponent<SprayPaintItem>();
            can.itemProperties = spray;
            can.spraySFX = Clip("SprayPaint");
            can.sprayCanShakeSFX = Clips("SprayCanShake", 2);
            return prefab;
        });
        list.itemsList.Add(spray);
        return list;
    }

    // The Cruiser prefab as an asset (never in the scene): the parts src/Borrowed.cs copies.
    private static GameObject BuildCruiser()
    {
        return Object.AsAsset(() =>
        {
            var root = new GameObject("CompanyCruiser") { layer = 30 };
            root.AddComponent<NetworkObject>();
            VehicleController cruiser = root.AddComponent<VehicleController>();
            Sprite hand = Icon("HandIcon");
            cruiser.driverSeatTrigger = Seat(root.transform, "DriverSeat", "SA_CarDriver", hand);
            cruiser.passengerSeatTrigger = Seat(root.transform, "PassengerSeat", "SA_CarPassenger", hand);

            cruiser.miscAudio = Child(root.transform, "MiscAudio").AddComponent<AudioSource>();
            cruiser.miscAudio.playOnAwake = false;
            cruiser.miscAudio.outputAudioMixerGroup = SfxMixer;
            cruiser.minCollisions = Clips("CarHitLight", 2);
            cruiser.medCollisions = Clips("CarHitMedium", 2);
            cruiser.maxCollisions = Clips("CarHitHeavy", 2);
            cruiser.gearStickAudios = Clips("GearShift", 3);
            cruiser.headlightsToggleSFX = Clip("HeadlightsToggle", 0.2f);
            cruiser.headlightsOnMat = new Material(Shader.Find("HDRP/Lit")) { name = "HeadlightsOn" };

            AudioSource horn = Child(root.transform, "HornAudio").AddComponent<AudioSource>();
            horn.clip = Clip("CarHorn", 1f);
            horn.outputAudioMixerGroup = SfxMixer;
            horn.loop = true;
            horn.playOnAwake = false;
            horn.spatialBlend = 1f;
            horn.rolloffMode = AudioRolloffMode.Linear;
            horn.minDistance = 4f;
            horn.maxDistance = 60f;
            cruiser.hornAudio = horn;

            // Two spot lights: the bright 80 degree beam and the dim 45 degree one.
            GameObject headlights = Child(root.transform, "Headlights");
            SpotLight(headlights.transform, "HighBeam", 80f, 40f, 800f);
            SpotLight(headlights.transform, "LowBeam", 45f, 25f, 400f);
            cruiser.headlightsContainer = headlights;

            // Hood fire: flames with smoke and embers under them, and the fire's sound.
            GameObject fire = Child(root.transform, "HoodFire");
            // The flame, smoke and ember particle systems keep Unity's default settings, so none
            // of the game's fire look is set up.
            cruiser.hoodFireParticle = fire.AddComponent<ParticleSystem>();
            Child(fire.transform, "Smoke").AddComponent<ParticleSystem>();
            Child(fire.transform, "Embers").AddComponent<ParticleSystem>();
            AudioSource fireAudio = fire.AddComponent<AudioSource>();
            fireAudio.clip = Clip("HoodFireLoop", 2f);
            fireAudio.outputAudioMixerGroup = SfxMixer;
            fireAudio.loop = true;
            fireAudio.playOnAwake = false;
            fireAudio.spatialBlend = 1f;
            fireAudio.maxDistance = 30f;
            cruiser.hoodFireAudio = fireAudio;

            // The explosion effect: its own asset, not part of the Cruiser.
            var explosion = new GameObject("CarExplosion");
            // The explosion particle system also keeps Unity's default settings, and its clip is a
            // silent two-second one, unlike the game's blast effect and sound.
            explosion.AddComponent<ParticleSystem>();
            AudioSource boom = explosion.AddComponent<AudioSource>();
            boom.clip = Clip("CarExplosion", 2f);
            boom.outputAudioMixerGroup = SfxMixer;
            cruiser.truckDestroyedExplosion = explosion;
            return root;
        });
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        return go;
    }

    private static InteractTrigger Seat(Transform parent, string name, string animation, Sprite hand)
    {
        InteractTrigger seat = Child(parent, name).AddComponent<InteractTrigger>();
        seat.animationString = animation;
        seat.stopAnimationString = "SA_CarExit";
        seat.animationWaitTime = 0.3f;
        seat.hoverIcon = hand;
        seat.specialCharacterAnimation = true;
        seat.setVehicleAnimation = true;
        seat.clampLooking = true;
        seat.minVerticalClamp = -40f;
        seat.maxVerticalClamp = 60f;
        seat.horizontalClamp = 80f;
        return seat;
    }

    private static void SpotLight(Transform parent, string name, float angle, float range, float intensity)
    {
        GameObject go = Child(parent, name);
        Light light = go.AddComponent<Light>();
        light.type = LightType.Spot;
        light.spotAngle = angle;
        light.range = range;
        light.intensity = intensity;
        go.AddComponent<HDAdditionalLightData>();
    }
}
