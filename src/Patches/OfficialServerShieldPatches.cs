/*
 * Harmony patches that cut the client off from the official game backend, and from Steam
 * achievements during modded PvP. Auth token lookup, multiplayer run submission and
 * mission-settings saves are skipped on every call. Outbound web requests are aborted when the
 * match controller asks for it or the URL looks official. Achievement unlocks are suppressed only
 * while a PvP match is active. IsOfficialBackendUrl caches the official API host the first time it
 * checks a non-empty URL.
 */
using System;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine.Networking;
using _9_Kings_Mod.Gameplay;

namespace _9_Kings_Mod.Patches
{
    /// <summary>
    /// Always-On Official Server Shield (Client-Side).
    /// Blocks official game backend traffic (run submission, auth tokens, leaderboards, mission settings)
    /// and suppresses Steam achievements while a modded PvP match is active.
    /// </summary>
    internal static class OfficialServerShieldPatches
    {
        private static string? _cachedOfficialApiHost;

        /// <summary>
        /// Matches by case-insensitive substring over the whole URL, so the host or a keyword may
        /// appear anywhere in it, including the query string.
        /// </summary>
        private static bool IsOfficialBackendUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            
            // Resolve official API host dynamically from official routes
            if (_cachedOfficialApiHost == null)
            {
                // The host comes from SubmitRunUrl, else HealthUrl. If neither parses as an
                // absolute URI, or reading them throws, an empty string is cached, so resolution
                // is never retried and only the keyword check applies.
                try
                {
                    if (Uri.TryCreate(MultiplayerSystems.MultiplayerRoutes.SubmitRunUrl ?? MultiplayerSystems.MultiplayerRoutes.HealthUrl ?? string.Empty, UriKind.Absolute, out var parsedUri) && !string.IsNullOrEmpty(parsedUri.Host))
                    {
                        _cachedOfficialApiHost = parsedUri.Host;
                    }
                    else
                    {
                        _cachedOfficialApiHost = string.Empty;
                    }
                }
                catch { _cachedOfficialApiHost = string.Empty; }
            }

            // 1. Official Game API host
            if (!string.IsNullOrEmpty(_cachedOfficialApiHost) && url.IndexOf(_cachedOfficialApiHost, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Fallback keyword check for official API paths
            return url.IndexOf("/runs", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   url.IndexOf("/matchmaking", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   url.IndexOf("/leaderboard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [HarmonyPatch(typeof(MultiplayerSystems.Multiplayer), nameof(MultiplayerSystems.Multiplayer.TryGetAuthToken))]
        private static class BlockOfficialAuthTokenPatch
        {
            /// <summary>
            /// Returning false skips the original method; the cleared token and false __result make
            /// every caller see a failed lookup.
            /// </summary>
            static bool Prefix(ref string? token, ref bool __result)
            {
                token = null;
                __result = false;
                Plugin.Log?.LogInfo("[PvP-Safety] Always-On Shield blocked Multiplayer.TryGetAuthToken.");
                return false; // Skip original method
            }
        }

        [HarmonyPatch(typeof(UnityWebRequest), nameof(UnityWebRequest.SendWebRequest))]
        private static class BlockOfficialWebRequestPatch
        {
            /// <summary>
            /// A void Prefix cannot skip SendWebRequest, so a matching request is neutralised
            /// instead. Its URL is replaced with a local placeholder and it is aborted before the
            /// original send runs.
            /// </summary>
            static void Prefix(UnityWebRequest __instance)
            {
                if (__instance == null) return;
                string url = __instance.url ?? string.Empty;

                // Block the request if the match controller asks for it or it targets the official backend
                if (PvPMatchController.Instance.ShouldBlockOfficialServers || IsOfficialBackendUrl(url))
                {
                    Plugin.Log?.LogWarning($"[PvP-Safety] Always-On Shield ABORTED outbound HTTP request: {url}");
                    __instance.url = "http://127.0.0.1:1/ninekingspvp-blocked";
                    __instance.Abort();
                }
            }
        }

        [HarmonyPatch(typeof(MultiplayerSystems.MultiplayerManager), nameof(MultiplayerSystems.MultiplayerManager.SubmitMultiplayerRun))]
        private static class BlockSubmitMultiplayerRunPatch
        {
            static bool Prefix()
            {
                Plugin.Log?.LogInfo("[PvP-Safety] Always-On Shield blocked MultiplayerManager.SubmitMultiplayerRun.");
                return false; // Skip original execution
            }
        }

        [HarmonyPatch(typeof(MultiplayerSystems.MultiplayerManager), nameof(MultiplayerSystems.MultiplayerManager.SaveMissionSettings))]
        private static class BlockSaveMissionSettingsPatch
        {
            static bool Prefix()
            {
                Plugin.Log?.LogInfo("[PvP-Safety] Always-On Shield blocked MultiplayerManager.SaveMissionSettings.");
                return false; // Skip original execution
            }
        }

        [HarmonyPatch(typeof(Steamworks.Steam), nameof(Steamworks.Steam.UnlockAchievement))]
        private static class BlockModdedAchievementsPatch
        {
            /// <summary>
            /// Shared by all unlock calls, so the log line appears once per wave number rather than
            /// once per achievement.
            /// </summary>
            private static int _lastLoggedWave = -1;

            static bool Prefix()
            {
                var pvp = PvPMatchController.Instance;
                // Outside an active match the Prefix returns true and the original unlock runs
                // unchanged.
                if (pvp.IsMatchActive)
                {
                    if (_lastLoggedWave != pvp.CurrentWaveNumber)
                    {
                        _lastLoggedWave = pvp.CurrentWaveNumber;
                        Plugin.Log?.LogInfo($"[PvP-Safety] Suppressed Steam achievement unlock(s) during modded 1v1 PvP Year {pvp.CurrentWaveNumber}.");
                    }
                    return false; // Skip original achievement execution
                }
                return true; // Allow normal achievements during normal single-player
            }
        }
    }
}
