/*
 * Swaps a base's auto-attack position delegate for a wrapper when a clash-phase combat starts and
 * its target area holds a Castle, Ent, Stronghold or Bastion, and pushes its next attack back by
 * 1.5 seconds. OnPlayerBaseCombatOnChanged drives both steps: combat on installs the wrapper,
 * combat off puts back the local player's saved delegate. The fields remember that original and
 * the installed wrappers, so a later call can tell whether a base is already wrapped.
 */
using System;
using BepInEx.Logging;
using Core;
using Core.Entities;
using Core.Kingdoms;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

using Func = Il2CppSystem.Func<UnityEngine.Vector3>;

namespace _9_Kings_Mod.Gameplay
{
    internal sealed partial class ClashCastleAutoAim
    {
        private CastleBase _cachedLocalPlayerCastle;
        /// <summary>
        /// Original delegate of the local player's base, held so
        /// RestorePlayerBaseAutoAttackDelegate can write it back; the enemy base's original is
        /// never stored here.
        /// </summary>
        private Func _savedPlayerBaseAutoAttackPos;
        /// <summary>
        /// The two wrapper fields are compared by native Pointer, so a later install on an already
        /// wrapped base returns early.
        /// </summary>
        private Func _wrappedPlayerBaseAutoAttackPos;
        private Func _wrappedEnemyBaseAutoAttackPos;

        /// <summary>
        /// Only drops references; nothing is written back to any base, so a wrapper still on a base
        /// stays there.
        /// </summary>
        public void Reset()
        {
            _cachedLocalPlayerCastle = null;
            _savedPlayerBaseAutoAttackPos = null;
            _wrappedPlayerBaseAutoAttackPos = null;
            _wrappedEnemyBaseAutoAttackPos = null;
        }

        public void OnPlayerBaseCombatOnChanged(PlayerBase pb, bool combatOn, bool isClashPhase)
        {
            if (pb == null) return;

            if (!combatOn)
            {
                // When combat ends, only the non-enemy base gets its delegate back; the enemy base
                // keeps whatever it has.
                if (!pb._multiplayerEnemyBase)
                {
                    RestorePlayerBaseAutoAttackDelegate();
                }
                return;
            }

            if (!isClashPhase) return;

            try
            {
                // Sets a floor on the first attack. For example, at Time.time 10 the next attack
                // comes no earlier than 11.5, and a _nextAttackTime of 12 is left as it is.
                float targetTime = Time.time + 1.50f;
                if (pb._nextAttackTime < targetTime)
                {
                    pb._nextAttackTime = targetTime;
                }

                if (IsAoEClusterTargetCastle(pb, out float leadSeconds))
                {
                    InstallSmartClusterAutoAim(pb, leadSeconds);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] OnPlayerBaseCombatOnChanged warning: {ex.Message}");
            }
        }

        public void RestorePlayerBaseAutoAttackDelegate()
        {
            try
            {
                if (_savedPlayerBaseAutoAttackPos != null && BaseWaveBrain.PlayerBase != null)
                {
                    BaseWaveBrain.PlayerBase._autoAttackPosition = _savedPlayerBaseAutoAttackPos;
                }
            }
            catch { }
            finally
            {
                _savedPlayerBaseAutoAttackPos = null;
                _wrappedPlayerBaseAutoAttackPos = null;
                _wrappedEnemyBaseAutoAttackPos = null;
            }
        }

        private static bool IsAoEClusterTargetCastle(PlayerBase pb, out float leadSeconds)
        {
            // The default only matters on a false return, where callers ignore it.
            leadSeconds = 0.65f;
            KingdomArea targetArea = pb?._targetArea;
            if (targetArea == null || targetArea.InPlot == null) return false;

            // The first entity in list order that matches decides the lead; within one entity, the
            // checks run Castle, Ent, Stronghold, Bastion. For example, a list [Ent, Castle] gives
            // 0.55.
            for (int i = 0; i < targetArea.InPlot.Count; i++)
            {
                var ent = targetArea.InPlot[i];
                // Skips empty slots and entries whose native object pointer is zero.
                if (ent == null || ent.Pointer == IntPtr.Zero) continue;

                if (ent.TryCast<Castle>() != null)
                {
                    leadSeconds = 0.75f;
                    return true;
                }
                if (ent.TryCast<Ent>() != null)
                {
                    leadSeconds = 0.55f;
                    return true;
                }
                if (ent.TryCast<Stronghold>() != null)
                {
                    leadSeconds = 0.60f;
                    return true;
                }
                if (ent.TryCast<Bastion>() != null)
                {
                    leadSeconds = 0.45f;
                    return true;
                }
            }

            return false;
        }

        private void InstallSmartClusterAutoAim(PlayerBase pb, float leadSeconds)
        {
            Func origDelegate = pb._autoAttackPosition;
            if (origDelegate == null) return;

            bool isEnemyBase = pb._multiplayerEnemyBase;

            if (!isEnemyBase && _wrappedPlayerBaseAutoAttackPos != null && origDelegate.Pointer == _wrappedPlayerBaseAutoAttackPos.Pointer)
            {
                return;
            }
            if (isEnemyBase && _wrappedEnemyBaseAutoAttackPos != null && origDelegate.Pointer == _wrappedEnemyBaseAutoAttackPos.Pointer)
            {
                return;
            }

            if (!isEnemyBase)
            {
                _savedPlayerBaseAutoAttackPos = origDelegate;
            }

            // The closure captures the base, its side, the lead and the previous delegate, and
            // hands all of them to ComputeSmartCastleTargetPosition on every call.
            System.Func<Vector3> netFunc = () => ComputeSmartCastleTargetPosition(pb, isEnemyBase, leadSeconds, origDelegate);
            // Turns the managed lambda into an Il2Cpp Func the game's side can invoke.
            Func wrappedFunc = DelegateSupport.ConvertDelegate<Func>(netFunc);

            pb._autoAttackPosition = wrappedFunc;
            if (!isEnemyBase)
            {
                _wrappedPlayerBaseAutoAttackPos = wrappedFunc;
            }
            else
            {
                _wrappedEnemyBaseAutoAttackPos = wrappedFunc;
            }

            Plugin.Log?.LogInfo($"[PvPMatch] Smart Cluster+Lead Auto-Aim enabled for {(isEnemyBase ? "ENEMY" : "PLAYER")} AoE Castle " +
                                $"(openingHold=1.50s, lead={leadSeconds:0.00}s).");
        }
    }
}
