/*
 * Harmony postfixes on the RegisterMessageHandlers method of Mirror's NetworkClient and
 * NetworkServer install the backpack handlers right after Mirror's own. Any exception is logged
 * instead of being thrown back into Mirror.
 */
using System;
using HarmonyLib;
using Mirror;

namespace Backpack.Net
{
    [HarmonyLib.HarmonyPatch(typeof(NetworkClient), "RegisterMessageHandlers")]
    internal static class NetworkClientRegisterPatch
    {
        private static void Postfix() { try { BackpackNet.RegisterClientHandlers(); } catch (Exception e) { Plugin.Log.LogError("Backpack: falha ao registrar handlers do cliente: " + e); } }
    }

    [HarmonyLib.HarmonyPatch(typeof(NetworkServer), "RegisterMessageHandlers")]
    internal static class NetworkServerRegisterPatch
    {
        private static void Postfix() { try { BackpackNet.RegisterServerHandlers(); } catch (Exception e) { Plugin.Log.LogError("Backpack: falha ao registrar handlers do servidor: " + e); } }
    }
}
