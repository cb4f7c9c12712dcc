/*
 * Registers the plugin with BepInEx and, on load, stores the BepInEx logger in a static field that
 * the other classes read through Plugin.Log, applies every Harmony patch in this assembly, and
 * attaches the PvPDebugOverlay component that drives the PvP systems each frame.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Steamworks;
using TMPro;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace _9_Kings_Mod
{
    [BepInPlugin("com.belbenex.ninekings.pvp", "Nine Kings 1v1 PvP", "0.2.1")]
    public class Plugin : BasePlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        private HarmonyLib.Harmony _harmony;

        public override void Load()
        {
            // Log is assigned first so that the patches and the overlay's Awake can already write
            // through Plugin.Log.
            Log = base.Log;
            Log.LogInfo("=========================================");
            Log.LogInfo("Nine Kings 1v1 PvP v0.2.1 is loaded!");
            Log.LogInfo("=========================================");

            _harmony = new HarmonyLib.Harmony("com.belbenex.ninekings.pvp");
            _harmony.PatchAll();

            AddComponent<UI.PvPDebugOverlay>();
            Log.LogInfo("Harmony patches and PvPDebugOverlay initialized successfully.");
        }
    }
}
