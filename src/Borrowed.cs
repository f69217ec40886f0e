/*
 * Copies sounds, fonts, materials, lights, fire and seat settings from objects already present in
 * the loaded game onto this mod's vehicles and items. Most lookups go through FindCruiser, which
 * scans the terminal's buyable vehicles and caches the first vehicle prefab that has a driver
 * seat. Every Cruiser-derived property returns null while that search fails. Fallbacks are
 * layered: a seat without a Cruiser template gets only a cursor icon, and a font missing on the
 * ship monitors is taken from the HUD tip line. ApplyToItems keeps running on each call until the
 * vanilla key item is found, then marks itself done.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalBikesAndCarts
{
    /// <summary>
    /// Pieces borrowed from the game rather than built. Sounds, fonts, materials and lights
    /// come from objects that already exist in the loaded game: the Cruiser, the HUD, the
    /// ship's monitors and the game's item list.
    /// </summary>
    internal static class Borrowed
    {
        // Set once the key's icon and sounds have been copied onto our items.
        private static bool itemsDone;
        /// <summary>
        /// Cached Cruiser prefab. A failed search leaves it null, so the next call scans the
        /// terminal again.
        /// </summary>
        private static VehicleController cruiser;
        /// <summary>
        /// Cached cursor icon from FindAnyHoverIcon. It stays null, and the scene is searched
        /// again, while no trigger has an icon.
        /// </summary>
        private static Sprite anyHoverIcon;

        /// <summary>
        /// Set by ApplyToItems from the first spray paint prefab that has a spray sound, and null
        /// until then or if none exists. ShakeSounds comes from the same item and may be null even
        /// when SpraySound is set.
        /// </summary>
        public static AudioClip SpraySound { get; private set; }
        public static AudioClip[] ShakeSounds { get; private set; }

        /// <summary>The Cruiser prefab from the terminal's buyable vehicles, found once.</summary>
        private static VehicleController FindCruiser()
        {
            if (cruiser != null)
            {
                return cruiser;
            }
            // Without a Terminal in the scene, or with no buyable vehicle list, nothing is cached
            // and null is returned.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null || terminal.buyableVehicles == null)
            {
                return null;
            }
            foreach (BuyableVehicle buyable in terminal.buyableVehicles)
            {
                if (buyable == null || buyable.vehiclePrefab == null)
                {
                    continue;
                }
                VehicleController template = buyable.vehiclePrefab.GetComponent<VehicleController>();
                // Only a prefab with a driver seat counts, since seat copying depends on it. The
                // first such prefab wins and the loop stops.
                if (template != null && template.driverSeatTrigger != null)
                {
                    cruiser = template;
                    break;
                }
            }
            return cruiser;
        }

        /// <summary>The first cursor icon found on any interact trigger in the scene.</summary>
        private static Sprite FindAnyHoverIcon()
        {
            if (anyHoverIcon != null)
            {
                return anyHoverIcon;
            }
            // Scans every InteractTrigger in the scene, which is costly, so the result is cached
            // once found.
            foreach (InteractTrigger trigger in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
            {
                if (trigger.hoverIcon != null)
                {
                    anyHoverIcon = trigger.hoverIcon;
                    break;
                }
            }
            return anyHoverIcon;
        }

        /// <summary>Gives a seat the Cruiser's animation, stop animation, clamps and cursor icon.</summary>
        public static void ApplyToSeat(InteractTrigger seat, bool driver)
        {
            VehicleController template = FindCruiser();
            // A passenger seat reads the Cruiser's passengerSeatTrigger. If that one is null while
            // the driver seat exists, the seat still drops to the plain fallback below.
            InteractTrigger source = template == null ? null : (driver ? template.driverSeatTrigger : template.passengerSeatTrigger);
            if (source != null)
            {
                seat.animationString = source.animationString;
                seat.stopAnimationString = source.stopAnimationString;
                seat.animationWaitTime = source.animationWaitTime;
                seat.hoverIcon = source.hoverIcon;
                // Without a disabled icon on the source, the hover one is used.
                seat.disabledHoverIcon = source.disabledHoverIcon != null ? source.disabledHoverIcon : source.hoverIcon;
                seat.clampLooking = source.clampLooking;
                seat.minVerticalClamp = source.minVerticalClamp;
                seat.maxVerticalClamp = source.maxVerticalClamp;
                seat.horizontalClamp = source.horizontalClamp;
                Plugin.Log($"Seat ({(driver ? "driver" : "passenger")}) copies the Cruiser: animation '{source.animationString}', stop '{source.stopAnimationString}', clamp {source.clampLooking}");
            }
            else
            {
                Plugin.Logger.LogWarning("Cruiser seat not found; seats use default animation values.");
                // The fallback supplies only a cursor icon. Animation strings and look clamps keep
                // whatever values the seat already held.
                ApplyToPlainTrigger(seat);
            }
        }

        /// <summary>A cursor icon for a plain trigger: the Cruiser driver seat's one, or any other.</summary>
        public static void ApplyToPlainTrigger(InteractTrigger trigger)
        {
            // A trigger that already has a hover icon is left fully alone, including its disabled
            // icon.
            if (trigger.hoverIcon != null)
            {
                return;
            }
            VehicleController template = FindCruiser();
            Sprite icon = template != null && template.driverSeatTrigger != null ? template.driverSeatTrigger.hoverIcon : null;
            if (icon == null)
            {
                // When even this search finds nothing, the trigger is given a null icon.
                icon = FindAnyHoverIcon();
            }
            trigger.hoverIcon = icon;
            if (trigger.disabledHoverIcon == null)
            {
                trigger.disabledHoverIcon = icon;
            }
        }

        /// <summary>The font of the ship's quota and deadline monitors, else of the HUD's tip lines. Both null if not found.</summary>
        public static (TMP_FontAsset Font, Material Material) ScreenFont()
        {
            StartOfRound round = StartOfRound.Instance;
            // Tries the quota monitor, then the deadline monitor. A missing StartOfRound makes
            // both entries null, so the loop falls through to the HUD.
            foreach (TextMeshProUGUI monitor in new[]
            {
                round != null ? round.profitQuotaMonitorText : null,
                round != null ? round.deadlineMonitorText : null,
            })
            {
                if (monitor != null && monitor.font != null)
                {
                    // Returns the monitor's shared material, which carries its on-screen look. The
                    // tip line case below instead uses the font asset's own default material.
                    return (monitor.font, monitor.fontSharedMaterial);
                }
            }
            HUDManager hud = HUDManager.Instance;
            TextMeshProUGUI line = hud != null && hud.controlTipLines != null && hud.controlTipLines.Length > 0 ? hud.controlTipLines[0] : null;
            if (line != null && line.font != null)
            {
                return (line.font, line.font.material);
            }
            return (null, null);
        }

        // --- Parts of the Cruiser; null when the Cruiser is not found.

        public static AudioMixerGroup EffectsMixer => FindCruiser()?.miscAudio?.outputAudioMixerGroup;

        /// <summary>
        /// Each of these properties calls FindCruiser on every read. After the first success, that
        /// call only reads the cached field.
        /// </summary>
        public static AudioClip[] LightCollisions => FindCruiser()?.minCollisions;
        public static AudioClip[] MediumCollisions => FindCruiser()?.medCollisions;
        public static AudioClip[] HeavyCollisions => FindCruiser()?.maxCollisions;

        public static AudioClip[] GearSounds => FindCruiser()?.gearStickAudios;
        public static AudioSource Horn => FindCruiser()?.hornAudio;
        public static AudioClip HeadlightSwitch => FindCruiser()?.headlightsToggleSFX;
        public static Material HeadlightOn => FindCruiser()?.headlightsOnMat;
        public static GameObject CruiserExplosion => FindCruiser()?.truckDestroyedExplosion;

        public static AudioClip Beep
        {
            get
            {
                HUDManager hud = HUDManager.Instance;
                // Returns the first HUD warning sound, or null when the HUD or its list is missing
                // or empty.
                return hud != null && hud.warningSFX != null && hud.warningSFX.Length > 0 ? hud.warningSFX[0] : null;
            }
        }

        /// <summary>The Cruiser's two headlight templates: bright beam and dim beam. Either may be null.</summary>
        public static (Light BrightTemplate, Light DimTemplate) HeadlightTemplates()
        {
            GameObject container = FindCruiser()?.headlightsContainer;
            Light bright = null;
            Light dim = null;
            if (container == null)
            {
                return (null, null);
            }
            // Includes inactive lights and skips non-spot lights. The first spot at 60 degrees or
            // wider becomes the bright template, and the first narrower one becomes the dim
            // template. For example, spots of 80 and 45 degrees give bright 80 and dim 45; any
            // later spots are ignored.
            foreach (Light light in container.GetComponentsInChildren<Light>(true))
            {
                if (light.type != LightType.Spot)
                {
                    continue;
                }
                if (light.spotAngle >= 60f)
                {
                    if (bright == null)
                    {
                        bright = light;
                    }
                }
                else if (dim == null)
                {
                    dim = light;
                }
            }
            return (bright, dim);
        }

        /// <summary>A copy of the Cruiser's hood fire under <paramref name="parent"/>, or null if the Cruiser is not loaded.</summary>
        public static GameObject MakeFire(Transform parent)
        {
            ParticleSystem template = FindCruiser()?.hoodFireParticle;
            if (template == null)
            {
                return null;
            }
            // Parented without keeping its world position, then zeroed locally so the fire sits
            // exactly on the parent's origin.
            GameObject fire = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            fire.name = "LethalBikesAndCartsFire";
            fire.transform.localPosition = Vector3.zero;
            fire.transform.localRotation = Quaternion.identity;
            foreach (ParticleSystem particles in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Every particle system is stopped and cleared, so the copy shows no flames until
                // something plays it.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            AudioSource source = fire.GetComponentInChildren<AudioSource>(true);
            // The Cruiser's hood fire audio is only used to build a new source when the copied
            // object carries none of its own.
            AudioSource fireAudio = FindCruiser()?.hoodFireAudio;
            if (source == null && fireAudio != null && fireAudio.clip != null)
            {
                // The copy has no audio source; make one with the Cruiser's fire clip.
                source = fire.AddComponent<AudioSource>();
                source.clip = fireAudio.clip;
                source.volume = fireAudio.volume;
                // Fully 3D regardless of the template, so the sound fades with distance from the
                // vehicle.
                source.spatialBlend = 1f;
                source.rolloffMode = fireAudio.rolloffMode;
                source.minDistance = fireAudio.minDistance;
                source.maxDistance = fireAudio.maxDistance;
                source.outputAudioMixerGroup = fireAudio.outputAudioMixerGroup;
            }
            if (source != null)
            {
                source.loop = true;
                source.playOnAwake = false;
                // Looping but stopped, so the fire stays silent until a caller plays it.
                source.Stop();
            }
            // Activated yet idle: particles are cleared and audio is stopped.
            fire.SetActive(true);
            return fire;
        }

        /// <summary>Icons, grab sounds and the spray sound come from the game: key icon, spray paint sounds.</summary>
        public static void ApplyToItems(StartOfRound round)
        {
            // A missing item list returns before itemsDone is set, so a later call tries again.
            if (itemsDone || round.allItemsList == null)
            {
                return;
            }
            Item key = null;
            foreach (Item item in round.allItemsList.itemsList)
            {
                if (item == null)
                {
                    continue;
                }
                if (item.itemName == "Key")
                {
                    // No break here, so the spray sound can be found in the same pass. If a later
                    // item is also named Key, it replaces the earlier one.
                    key = item;
                }
                if (SpraySound == null && item.spawnPrefab != null)
                {
                    SprayPaintItem spray = item.spawnPrefab.GetComponent<SprayPaintItem>();
                    if (spray != null && spray.spraySFX != null)
                    {
                        SpraySound = spray.spraySFX;
                        ShakeSounds = spray.sprayCanShakeSFX;
                    }
                }
            }
            if (SpraySound == null)
            {
                Plugin.Logger.LogWarning("Spray paint item not found; painting is silent.");
            }
            if (key == null)
            {
                Plugin.Logger.LogWarning("Vanilla key item not found; our items keep no icon.");
                // Returns before itemsDone is set, so the next call scans again. The spray sound
                // found above is kept.
                return;
            }
            foreach (Item mine in Plugin.OurItems)
            {
                // Only empty fields are filled, so icons or sounds our items already carry are
                // never replaced.
                if (mine.itemIcon == null) mine.itemIcon = key.itemIcon;
                if (mine.grabSFX == null) mine.grabSFX = key.grabSFX;
                if (mine.dropSFX == null) mine.dropSFX = key.dropSFX;
                if (mine.pocketSFX == null) mine.pocketSFX = key.pocketSFX;
            }
            itemsDone = true;
        }
    }
}
