/*
 * Keeps the local player unhurt, and optionally unable to act or move, while a teleport plays.
 * Hold stores the player with the current frame and time and must be called again to extend the
 * hold. The player counts as held while at most two frames have passed since the last call or less
 * than half a second has, whichever lasts longer, or until Release. Three Harmony patches read
 * IsFrozen and IsImmune to drop input and to skip incoming damage.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalMonuments
{
    // Holds the local player during the teleport dust: no damage, and, when frozen,
    // no input.  The hold lasts a few frames and a short time after the last Hold call.
    internal static class MonumentTeleportLock
    {
        private const float LetGoSeconds = 0.5f;
        private const int LetGoFrames = 2;

        /// <summary>
        /// Starts far in the past, so nothing counts as held before the first Hold.
        /// </summary>
        private static int _lastFrame = -100;
        private static Player _player;
        private static bool _frozen;
        private static float _lastTime;

        // frozen: the input is blocked too, not only the damage.
        public static void Hold(Player player, bool frozen)
        {
            _player = player;
            _frozen = frozen;
            _lastTime = Time.time;
            _lastFrame = Time.frameCount;
        }

        // The arrival dust over, or the teleport gone instantly.
        public static void Release()
        {
            _player = null;
            _frozen = false;
        }

        private static bool Held(Player player)
        {
            // With Hold at frame 100 and time 10.0, frame 102 still holds by frames, time 10.3
            // still holds by time, and frame 140 at time 10.6 no longer holds; with the lock
            // setting off nothing holds.
            return player != null && player == _player && player == Player.m_localPlayer
                   && MonumentSettings.TeleportLock.Value
                   && (Time.frameCount - _lastFrame <= LetGoFrames || Time.time - _lastTime < LetGoSeconds);
        }

        public static bool IsImmune(Player player)
        {
            return Held(player);
        }

        public static bool IsFrozen(Player player)
        {
            return _frozen && Held(player);
        }

        // The player's own input is refused while frozen.
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class BlockActions
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (__result && MonumentTeleportLock.IsFrozen(__instance))
                {
                    __result = false;
                }
            }
        }

        // The movement input is blocked in PlayerController; looking around stays.
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        private static class BlockMovement
        {
            /// <summary>
            /// Harmony injects the controller's private m_character field here.
            /// </summary>
            private static void Postfix(Player ___m_character, bool look, ref bool __result)
            {
                if (__result && !look && MonumentTeleportLock.IsFrozen(___m_character))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class BlockDamage
        {
            private static bool Prefix(Character __instance)
            {
                // Only players can be held; any other character takes damage as usual.
                return !(__instance is Player player) || !MonumentTeleportLock.IsImmune(player);
            }
        }
    }
}
