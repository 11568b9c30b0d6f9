using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;

namespace SoDPatch
{
    [BepInPlugin(GUID, "Alnotra's Assortment", VER)]
    [BepInDependency("AssetBundleLoader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("truedartt.citiesv2", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("truedartt.fasterelevators", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BasePlugin
    {
        public const string GUID = "alnotra.sod.assortment";
        // The name this plugin shipped under before; its settings file is carried over.
        private const string OldGuid = "alnotra.dev.patch";
        public const string VER = "1.0.0";
        internal static ManualLogSource L;
        internal static ConfigEntry<bool> DetailedLog;
        const bool DevLog =
#if DEVLOG
            true;
#else
            false;
#endif

        internal static void Info(string s)
        {
            if (DetailedLog == null || DetailedLog.Value) L.LogInfo(s);
        }

        public override void Load()
        {
            L = Log;
            CarryOverOldConfig();
            DetailedLog = Config.Bind("Debug", "DetailedLog", false,
                "On = writes detailed lines about what each feature does to the BepInEx log. Only needed when reporting a problem.");
            ConfigWatch.Start(this);
            var h = new Harmony(GUID);
            h.PatchAll(typeof(SellRowNames));
            h.PatchAll(typeof(LoadBegins));
            h.PatchAll(typeof(GameStarts));
            h.PatchAll(typeof(PlaceNames));
            h.PatchAll(typeof(FavouritesGuard));
            h.PatchAll(typeof(CityNameField));
            FloorUpdates.Apply(h, this);
            Elevators.Apply(h, this);
            SecurityCams.Apply(h, this);
            ClosedDoors.Apply(h, this);
            DoneMurders.Apply(h, this);
            MurderPause.Apply(this);
            MurderWatch.Apply(this);
            KnownPasswords.Apply(h, this);
            Reminders.Apply(h, this);         // hotel bills and loan payments ahead of time, shop hours

            AddComponent<PatchTicker>();
            AddComponent<FrameTicker>();

            AddressHours.Apply(h, this);
            ComputerPasswords.Apply(h, this);
            NoteCodes.Apply(h, this);
            KeypadCodes.Apply(h, this);
            Bedrolls.Apply(h, this);
            Safe("Decor", () => Decor.Apply(h, this));
            Safe("TypedCodes", () => TypedCodes.Apply(h, this));
            Safe("PasscodeOrder", () => PasscodeOrder.Apply(h, this));
            Safe("SearchBoxFocus", () => SearchBoxFocus.Apply(h));
            Safe("StablePasswords", () => StablePasswords.Apply(h, this));
            Safe("ShopSort", () => ShopSort.Apply(h, this));
            Safe("BoardGuard", () => BoardGuard.Apply(h, this));
            Safe("DialogSkip", () => DialogSkip.Apply(h, this));
            Safe("KnockHurry", () => KnockHurry.Apply(h, this));
            Safe("LandmarkCopies", () => LandmarkCopies.Apply(h, this));
            Safe("PinAnyDocument", () => PinAnyDocument.Apply(h, this));
            Safe("ApartmentNumbers", () => ApartmentNumbers.Apply(h, this));
            Safe("LocationButtons", () => LocationButtons.Apply(h, this));
            Safe("SpokenCodes", () => SpokenCodes.Apply(h, this));
            Safe("Unstuck", () => Unstuck.Apply(h, this));
            Safe("ItemClipping", () => ItemClipping.Apply(h, this));
            Safe("RingingPhones", () => RingingPhones.Apply(this));
            Safe("History", () => History.Apply(this));
            Safe("CruncherPeek", () => CruncherPeek.Apply(h, this));
            Safe("Tiredness", () => Tiredness.Apply(h, this));
            Safe("ModSettings", () => ModSettingsMenu.Apply(h, this));
            Safe("QuickMenu", () => QuickMenuHook.Apply(h));
            Safe("CitiesV2Reload", () => CitiesV2Reload.Apply(h));
            Safe("ShopPasswords", () => ShopPasswords.Apply(h, this));
            if (DevLog) LoadWatch.CheckConfigs();

            L.LogInfo($"Alnotra's Assortment {VER} loaded");
        }

        /// <summary>
        /// Copies the old name's settings file over this plugin's own, but only when the
        /// own file is missing or holds no section yet. The old file is left in place.
        /// </summary>
        void CarryOverOldConfig()
        {
            try
            {
                string target = Config.ConfigFilePath;
                string source = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(target),
                    OldGuid + ".cfg");

                if (!System.IO.File.Exists(source)) return;

                if (System.IO.File.Exists(target))
                {
                    foreach (string line in System.IO.File.ReadAllLines(target))
                        if (line.StartsWith("[")) return; // a patch that has been run before
                }

                System.IO.File.Copy(source, target, overwrite: true);
                Config.Reload();
                Info($"[SETTINGS] carried the settings over from {OldGuid}.cfg to {GUID}.cfg (the old file is left in place)");
            }
            catch (Exception e)
            {
                L.LogWarning($"[SETTINGS] could not carry the old settings over: {e.GetType().Name} {e.Message}");
            }
        }

        /// <summary>Runs one piece of setup on its own, so that a failure in it loses only that
        /// piece and the log says which one.</summary>
        static void Safe(string name, Action apply)
        {
            try { apply(); }
            catch (Exception e)
            {
                L.LogError($"[{name}] not active, it could not hook into the game: {e.GetType().Name} {e.Message}");
            }
        }

        /// <summary>Shows a short game message with the given text. A failure is only
        /// logged as a warning.</summary>
        internal static void Toast(string text)
        {
            try
            {
                InterfaceController.Instance?.NewGameMessage(
                    InterfaceController.GameMessageType.top, 0, text,
                    InterfaceControls.Icon.person, null, false, default, -1, 0f,
                    null, GameMessageController.PingOnComplete.none, null, null, null);
            }
            catch (Exception e) { L.LogWarning($"[TOAST] {e.GetType().Name} {e.Message}"); }
        }
    }
}
