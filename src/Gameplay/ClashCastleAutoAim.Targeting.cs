using System;
using System.Collections.Generic;
using Core;
using Core.Entities;
using Core.Kingdoms;
using UnityEngine;

namespace _9_Kings_Mod.Gameplay
{
    /// <summary>
    /// The local castle cache and the "Smart Cluster+Lead Auto-Aim" point of ClashCastleAutoAim.
    /// </summary>
    internal sealed partial class ClashCastleAutoAim
    {
        // Troops within this distance of one another count as one cluster.
        private const float ClusterRadius = 2.0f;
        // A jump faster than this between two samples is a respawn or teleport, not motion.
        private const float MaxTrackedSpeed = 8.0f;
        // A sample older than this gives no velocity; the troop is treated as standing still.
        private const float TrackStaleSeconds = 1.0f;

        private struct TroopTrack
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public float Time;
        }

        private readonly Dictionary<IntPtr, TroopTrack> _troopTracks = new Dictionary<IntPtr, TroopTrack>();
        private KingdomArea _cachedLocalCastleArea;
        private Transform _cachedLocalCastleParent;
        private bool _loggedAimWarning;

        /// <summary>
        /// Caches the local castle (the first live, non-enemy castle in the local base's target
        /// area) together with its area and parent. An invalid board leaves the old cache alone.
        /// </summary>
        public void CacheLocalPlayerCastleIfValid()
        {
            try
            {
                if (Wave.Instance == null) return;
                KingdomArea area = Wave.PlayerBase?._targetArea;
                CastleBase castle = FindLocalCastleIn(area);
                if (castle == null) return;

                _cachedLocalPlayerCastle = castle;
                _cachedLocalCastleArea = area;
                _cachedLocalCastleParent = castle.transform.parent;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] CacheLocalPlayerCastleIfValid warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Puts the cached local castle back where a board clear or rebuild lost it: reactivates its
        /// GameObject, re-parents it, restores the local base's target area and the castle's place
        /// in that area's plot. Runs every frame in a match, so it is silent when nothing is wrong.
        /// </summary>
        public void EnsureLocalPlayerCastleInstanceIntact(string context)
        {
            try
            {
                if (Wave.Instance == null) return;

                CastleBase castle = _cachedLocalPlayerCastle;
                if (ReferenceEquals(castle, null))
                {
                    CacheLocalPlayerCastleIfValid();
                    return;
                }

                if (castle == null || castle.Pointer == IntPtr.Zero)
                {
                    // The instance itself is gone; nothing to put back. Take the board's current
                    // castle, if any.
                    _cachedLocalPlayerCastle = null;
                    CacheLocalPlayerCastleIfValid();
                    Plugin.Log?.LogWarning($"[PvPMatch] Cached local castle was destroyed ({context}); re-cached: {(_cachedLocalPlayerCastle != null ? _cachedLocalPlayerCastle.name : "none")}.");
                    return;
                }

                var repairs = new List<string>();

                if (!castle.gameObject.activeSelf)
                {
                    castle.gameObject.SetActive(true);
                    repairs.Add("reactivated");
                }

                Transform parent = _cachedLocalCastleParent;
                if (parent != null && castle.transform.parent != parent)
                {
                    castle.transform.SetParent(parent, true);
                    repairs.Add("re-parented");
                }

                PlayerBase pb = Wave.PlayerBase;
                KingdomArea area = _cachedLocalCastleArea;
                if (pb != null && pb._targetArea == null && area != null)
                {
                    pb._targetArea = area;
                    repairs.Add("base target area restored");
                }

                if (area != null && area.InPlot != null && !area.InPlot.Contains(castle))
                {
                    area.InPlot.Add(castle);
                    repairs.Add("re-added to plot");
                }

                if (repairs.Count > 0)
                {
                    Plugin.Log?.LogInfo($"[PvPMatch] Restored local castle '{castle.name}' ({context}): {string.Join(", ", repairs)}.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PvPMatch] EnsureLocalPlayerCastleInstanceIntact({context}) warning: {ex.Message}");
            }
        }

        private static CastleBase FindLocalCastleIn(KingdomArea area)
        {
            if (area == null || area.InPlot == null) return null;
            for (int i = 0; i < area.InPlot.Count; i++)
            {
                var ent = area.InPlot[i];
                if (ent == null || ent.Pointer == IntPtr.Zero) continue;
                CastleBase castle = ent.TryCast<CastleBase>();
                if (castle != null && !castle.IsMultiplayerEnemy && castle.gameObject.activeSelf)
                {
                    return castle;
                }
            }
            return null;
        }

        /// <summary>
        /// The wrapped auto-attack point: the centre of the densest cluster of opposing troops, led
        /// by the cluster's motion over leadSeconds. With no opposing troop alive, or on any
        /// failure, the original delegate's point.
        /// Opposing troops: for the local base the opponent's (multiplayer enemy) troops, for the
        /// opponent's base the local allies.
        /// </summary>
        private Vector3 ComputeSmartCastleTargetPosition(PlayerBase pb, bool isEnemyBase, float leadSeconds, Il2CppSystem.Func<Vector3> original)
        {
            try
            {
                if (Wave.Instance != null)
                {
                    var positions = new List<Vector3>();
                    var velocities = new List<Vector3>();
                    CollectOpposingTroops(isEnemyBase, Time.time, positions, velocities);
                    if (positions.Count > 0)
                    {
                        return PickClusterAimPoint(positions, velocities, leadSeconds);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_loggedAimWarning)
                {
                    _loggedAimWarning = true;
                    Plugin.Log?.LogWarning($"[PvPMatch] Smart auto-aim fell back to the original aim: {ex.Message}");
                }
            }

            return original != null ? original.Invoke() : Vector3.zero;
        }

        private void CollectOpposingTroops(bool isEnemyBase, float now, List<Vector3> positions, List<Vector3> velocities)
        {
            var list = isEnemyBase ? Wave.Allies : Wave.Enemies;
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                Troop troop = list[i]?.TryCast<Troop>();
                if (troop == null || troop.Pointer == IntPtr.Zero || !troop.gameObject.activeInHierarchy) continue;
                // The local base shoots only the opponent's troops (not leftover PvE enemies); the
                // opponent's base shoots only the local troops.
                if (troop.IsMultiplayerEnemy == isEnemyBase) continue;

                Vector3 pos = troop.transform.position;
                positions.Add(pos);
                velocities.Add(TrackVelocity(troop.Pointer, pos, now));
            }

            PruneStaleTracks(now);
        }

        /// <summary>Velocity from the position remembered at the previous call for this troop.</summary>
        private Vector3 TrackVelocity(IntPtr id, Vector3 pos, float now)
        {
            Vector3 vel = Vector3.zero;
            if (_troopTracks.TryGetValue(id, out TroopTrack prev))
            {
                float dt = now - prev.Time;
                if (dt <= 0.0001f)
                {
                    // Called again in the same frame: keep the last estimate.
                    return prev.Velocity;
                }
                if (dt <= TrackStaleSeconds)
                {
                    vel = new Vector3((pos.x - prev.Position.x) / dt, (pos.y - prev.Position.y) / dt, 0f);
                    float speed = Mathf.Sqrt((vel.x * vel.x) + (vel.y * vel.y));
                    if (speed > MaxTrackedSpeed) vel = Vector3.zero;
                }
            }

            _troopTracks[id] = new TroopTrack { Position = pos, Velocity = vel, Time = now };
            return vel;
        }

        private void PruneStaleTracks(float now)
        {
            if (_troopTracks.Count < 256) return;
            var stale = new List<IntPtr>();
            foreach (var kv in _troopTracks)
            {
                if (now - kv.Value.Time > TrackStaleSeconds) stale.Add(kv.Key);
            }
            foreach (var id in stale) _troopTracks.Remove(id);
        }

        /// <summary>
        /// Densest cluster: the troop with the most others within ClusterRadius (first one on a
        /// tie); the point is the mean position of the troops within that radius of it, moved by
        /// their mean velocity times leadSeconds. Distances are measured on x and y.
        /// </summary>
        internal static Vector3 PickClusterAimPoint(IReadOnlyList<Vector3> positions, IReadOnlyList<Vector3> velocities, float leadSeconds)
        {
            float r2 = ClusterRadius * ClusterRadius;
            int best = 0;
            int bestCount = 0;
            for (int i = 0; i < positions.Count; i++)
            {
                int count = 0;
                for (int j = 0; j < positions.Count; j++)
                {
                    if (Distance2(positions[i], positions[j]) <= r2) count++;
                }
                if (count > bestCount)
                {
                    bestCount = count;
                    best = i;
                }
            }

            float px = 0f, py = 0f, pz = 0f, vx = 0f, vy = 0f;
            int n = 0;
            for (int j = 0; j < positions.Count; j++)
            {
                if (Distance2(positions[best], positions[j]) > r2) continue;
                px += positions[j].x;
                py += positions[j].y;
                pz += positions[j].z;
                vx += velocities[j].x;
                vy += velocities[j].y;
                n++;
            }

            return new Vector3((px + (vx * leadSeconds)) / n, (py + (vy * leadSeconds)) / n, pz / n);
        }

        private static float Distance2(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return (dx * dx) + (dy * dy);
        }
    }
}
