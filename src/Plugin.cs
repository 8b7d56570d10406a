/*
 * Binds the general settings and each kind's settings, and applies every Harmony patch in the
 * assembly. Any later setting change reloads the matching kind and rebuilds the prefabs through
 * Prefabs.Refresh. In Start, a ValheimUnified stack-limit hook is looked up by reflection and, if
 * present, given a limit function for the deep chests. It also provides a wrap-around GUI stepper
 * for settings with a closed value list, and logging helpers that do nothing until Awake has
 * stored the logger.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DeepSlots
{
    /// <summary>
    /// Plugin entry: binds the settings, applies the Harmony patches and, when ValheimUnified is
    /// loaded, registers the stack limits of the deep chests with it.
    /// </summary>
    [BepInPlugin(Guid, "Deep Slots", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.deepslots";
        public const string Version = "0.1.1";

        private static ManualLogSource log;
        internal static Plugin Instance;

        internal static ConfigEntry<bool> Protect;
        internal static ConfigEntry<bool> DebugLog;

        private static GUIStyle centred;

        private void Awake()
        {
            log = Logger;
            Instance = this;

            Protect = Config.Bind("General", "ProtectWhileFilled", true,
                "A chest that holds anything takes no damage (monsters, weather, a lost support) and cannot be dismantled; empty, it is a normal piece. Off: when it breaks, its contents fall out in the game's stacks, a few per frame.\nСундук, в котором что-то лежит, не получает урона (монстры, погода, потеря опоры) и не разбирается; пустой - обычная постройка. Выключено: при разрушении содержимое выпадает обычными стопками игры, по несколько за кадр.");
            DebugLog = Config.Bind("General", "DebugLog", false, "More details in the log.\nПодробности в журнал.");

            foreach (Kind k in Kinds.All) k.Bind(Config);
            Kinds.BindCopies(Config);

            Config.SettingChanged += (_, args) =>
            {
                ConfigDefinition d = args.ChangedSetting.Definition;
                Kind k = Kinds.All.FirstOrDefault(x => x.Section == d.Section);
                // Any Copies setting only refreshes the prefabs, and a section that matches no
                // kind (such as General) is ignored.
                if (d.Section == "Copies") { Prefabs.Refresh(); return; }
                if (k == null) return;
                // The kind is reloaded before Refresh re-applies size, recipe, station and icon to
                // its prefab.
                k.Reload();
                Prefabs.Refresh();                // recipe, station, icon
            };

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log("Deep Slots " + Version);
        }

        private void Start()
        {
            try
            {
                // Every loaded assembly is searched for the type, and Register must be public,
                // static and take exactly (string, Func<Inventory, ItemData, int>). If the type is
                // absent or the signature differs, reg is null and nothing is registered.
                MethodInfo reg = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ValheimUnified.StackLimits", false)).FirstOrDefault(t => t != null)
                    ?.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(Func<Inventory, ItemDrop.ItemData, int>) }, null);
                if (reg == null) return;
                Func<Inventory, ItemDrop.ItemData, int> limit = (inv, item) =>
                {
                    Box box = Cells.Of(inv);
                    // The result is the box's Cap only for an inventory that Cells maps to a box
                    // and a stackable item (max stack above 1) that its rules accept; otherwise it
                    // is 0.
                    return box != null && item?.m_shared != null && item.m_shared.m_maxStackSize > 1 && box.Rules.Accepts(item) ? box.Cap : 0;
                };
                reg.Invoke(null, new object[] { Guid, limit });
                Log("ValheimUnified: stack limits of the deep chests registered");
            }
            catch (Exception e) { Warn("ValheimUnified stack limits: " + e.Message); }
        }

        // A choice from a closed list: < value >, not a row of buttons.
        internal static void Stepper(ConfigEntryBase entry)
        {
            AcceptableValueBase acc = entry.Description.AcceptableValues;
            // The value array is read by reflection, so the list works for any element type.
            Array values = acc?.GetType().GetProperty("AcceptableValues")?.GetValue(acc, null) as Array;
            if (values == null || values.Length == 0) { GUILayout.Label(entry.BoxedValue?.ToString() ?? "", new GUILayoutOption[0]); return; }
            // With 3 values and a current value missing from the list (at = -1), the left button
            // picks (0-1+3)%3 = 2, the last value, and the right button picks (-1+1)%3 = 0, the
            // first. From at = 0, the left button wraps to 2.
            int at = Array.IndexOf(values, entry.BoxedValue);
            // The style is made lazily, because GUI.skin can only be read during OnGUI.
            if (centred == null) centred = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            if (GUILayout.Button("‹", GUILayout.Width(28f))) entry.BoxedValue = values.GetValue((Math.Max(at, 0) - 1 + values.Length) % values.Length);
            GUILayout.Label(entry.BoxedValue?.ToString() ?? "", centred, GUILayout.MinWidth(120f), GUILayout.ExpandWidth(true));
            if (GUILayout.Button("›", GUILayout.Width(28f))) entry.BoxedValue = values.GetValue((at + 1) % values.Length);
        }

        internal static bool Russian => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";

        internal static void Log(string text) { log?.LogInfo(text); }
        internal static void Warn(string text) { log?.LogWarning(text); }
        internal static void Debug(string text) { if (DebugLog != null && DebugLog.Value) log?.LogInfo(text); }
    }
}
