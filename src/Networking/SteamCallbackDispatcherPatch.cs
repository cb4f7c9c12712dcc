/*
 * Harmony prefix on Steamworks CallbackDispatcher.RunFrame that lets game-server frames run
 * normally but replaces client frames with SteamNative's own client callback pump.
 */
using HarmonyLib;
using Steamworks;

namespace _9_Kings_Mod.Networking
{
    [HarmonyPatch(typeof(CallbackDispatcher), nameof(CallbackDispatcher.RunFrame))]
    internal static class SteamCallbackDispatcherPatch
    {
        private static bool Prefix(bool isGameServer)
        {
            if (isGameServer)
            {
                return true;
            }

            SteamNative.RunClientCallbackFrame();
            return false;
        }
    }
}
