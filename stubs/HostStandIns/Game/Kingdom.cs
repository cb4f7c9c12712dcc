// Stand-in for the game's assemblies (namespaces Core.Entities and Core.Kingdoms): entities, troops,
// castles, kings, the kingdom areas and the two bases, so the mod's code runs without the game.
// Bases attack on a timer while combat runs; nothing else about a battle is simulated.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using EntityList = Il2CppSystem.Collections.Generic.List<Core.Entities.Entity>;

namespace Core.Entities
{
    public enum TroopRole { Melee, Ranged, NotPriority }

    public class Entity : MonoBehaviour
    {
        private static Sprite s_Sprite;
        public bool IsEnemy, IsMultiplayerEnemy;
        public Core.Kingdoms.KingdomArea Area;
        public bool IsReady = true;
        public bool IsAlive => this != null && gameObject.activeInHierarchy;

        internal static Sprite BodySprite => s_Sprite ??= Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);

        // A new entity GameObject with a sprite body; troops are "ready" once their Start has run.
        public static T Spawn<T>(string name, Transform parent, Vector3 localPos, bool enemy, bool multiplayerEnemy) where T : Entity
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = BodySprite;
            sr.sortingOrder = 10;
            var e = go.AddComponent<T>();
            e.IsEnemy = enemy;
            e.IsMultiplayerEnemy = multiplayerEnemy;
            if (e is Troop t) { t.m_Renderers.Add(sr); t.IsReady = false; }
            Wave.Entities.Add(e);
            return e;
        }
    }

    public class Troop : Entity
    {
        public TroopRole Role;
        public Il2CppSystem.Collections.Generic.List<SpriteRenderer> m_Renderers = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            IsReady = true;
            if (!Wave.ValidTroops.Contains(this)) Wave.ValidTroops.Add(this);
        }
    }

    public class CastleBase : Entity
    {
        public int AttacksThisCombat;
        public float LastAttackTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCastleAttack()
        {
            LastAttackTime = Time.time;
            if (AttacksThisCombat++ == 0) Core.GameLog.Line($"{(IsMultiplayerEnemy ? "Opponent" : "Player")} castle '{name}' attacks");
        }
    }

    public class Castle : CastleBase { }
    public class Ent : CastleBase { }
    public class Stronghold : CastleBase { }
    public class Bastion : CastleBase { }

    // A king asset: its name and the card family it owns.
    public class KingSo : ScriptableObject
    {
        public static readonly System.Collections.Generic.List<KingSo> All = new();
        public CardOwnership Owner;
        public string DisplayName;

        internal static void CreateAll()
        {
            if (All.Count > 0) return;
            foreach (var (owner, title) in new[] { (CardOwnership.Ash, "King of Ash"), (CardOwnership.Brine, "King of Brine"),
                (CardOwnership.Cinder, "King of Cinder"), (CardOwnership.Dusk, "King of Dusk"), (CardOwnership.Ember, "King of Ember") })
            {
                var k = CreateInstance<KingSo>();
                k.name = "King_" + owner;
                k.Owner = owner;
                k.DisplayName = title;
                All.Add(k);
            }
        }

        public static KingSo Find(string name)
        {
            foreach (var k in All)
                if (string.Equals(k.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(k.name, "King_" + name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(k.Owner.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return k;
            return null;
        }
    }
}

namespace Core.Kingdoms
{
    using Core.Entities;

    // Something that attacks on its own: a base or the warlord. Its delegates decide when and where.
    public class BaseAttacker : MonoBehaviour
    {
        public Il2CppSystem.Func<bool> _canAttack;
        public Il2CppSystem.Func<bool> _attackFunction;
        public Il2CppSystem.Func<Vector3> _autoAttackPosition;
        public Il2CppSystem.Func<float> _getAttackCircleRadius;
    }

    public class PlayerBase : BaseAttacker
    {
        public bool _multiplayerEnemyBase;
        public KingdomArea _targetArea;
        public float _lastAttackTime, _nextAttackTime;
        public double attackDelay = 2.0;
        public bool forceAutoAttack, TakingDamage, HasTarget;
        public Vector3 AimingPosition, ExposedTarget;
        public bool CombatOn { get; private set; }

        // The game's own aiming: the first alive opposing troop, or the middle of the field.
        public Vector3 DefaultAim()
        {
            var list = _multiplayerEnemyBase ? Wave.Allies : Wave.Enemies;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i] != null && list[i].IsAlive) return list[i].transform.position;
            return Vector3.zero;
        }

        public void ResetAttacker(KingdomArea castleArea)
        {
            _targetArea = castleArea;
            _autoAttackPosition = new Il2CppSystem.Func<Vector3>(DefaultAim);
            _getAttackCircleRadius = new Il2CppSystem.Func<float>(() => 1.5f);
            _canAttack = null;
            _attackFunction = null;
            _lastAttackTime = _nextAttackTime = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CombatOn_Change(bool combatOn)
        {
            CombatOn = combatOn;
            if (combatOn)
            {
                _nextAttackTime = Math.Max(_nextAttackTime, Time.time + (float)attackDelay * 0.5f);
                foreach (var c in GetCastles()) c.AttacksThisCombat = 0;
            }
            else HasTarget = false;
            GameLog.Line($"{(_multiplayerEnemyBase ? "Opponent" : "Player")} base combat {(combatOn ? "ON" : "OFF")}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExposeTarget() => ExposedTarget = AimingPosition;

        internal CastleBase[] GetCastles()
        {
            var result = new System.Collections.Generic.List<CastleBase>();
            for (int i = 0; _targetArea != null && _targetArea.InPlot != null && i < _targetArea.InPlot.Count; i++)
                if (_targetArea.InPlot[i] is CastleBase c && c != null) result.Add(c);
            return result.ToArray();
        }

        // Called each frame while combat runs: attack when the delay has passed and there is a target.
        internal void CombatTick()
        {
            if (!CombatOn || Time.time < _nextAttackTime) return;
            if (_canAttack != null && !_canAttack.Invoke()) return;
            HasTarget = Wave.CountAlive(_multiplayerEnemyBase ? Wave.Allies : Wave.Enemies, false) > 0;
            if (!HasTarget && !forceAutoAttack) { _nextAttackTime = Time.time + 0.5f; return; }
            AimingPosition = _autoAttackPosition != null ? _autoAttackPosition.Invoke() : DefaultAim();
            ExposeTarget();
            foreach (var c in GetCastles()) c.StartCastleAttack();
            _attackFunction?.Invoke();
            _lastAttackTime = Time.time;
            _nextAttackTime = Time.time + (float)attackDelay;
        }
    }

    public class WarlordManager : BaseAttacker
    {
        public bool BannerShown;
        public void ShowBanner() => BannerShown = true;
        public void HideBanner() => BannerShown = false;
    }

    public class WallsRepresentation : MonoBehaviour
    {
        public int Walls;
        public void Clear(bool animate) => Walls = 0;
    }

    public class EnemyLifeVisual : MonoBehaviour
    {
        public int Lives;
        public void Set(int lives) => Lives = lives;
    }

    // One plot of a kingdom: the placed card and the entities standing in it.
    public class KingdomArea : MonoBehaviour
    {
        public EntityList InPlot = new();
        public EntityList Skeletons = new();
        public bool IsMultiplayerEnemy;
        public bool HasPlaced, IsTroop;
        public string PlacedCardName;
        public int TroopQuantity, TargetPhysicalTroopCount, PendingTroopSpawns;

        public static TroopRole RoleFor(string card) =>
            card != null && (card.IndexOf("Archer", StringComparison.OrdinalIgnoreCase) >= 0 || card.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0)
                ? TroopRole.Ranged : TroopRole.Melee;

        // Places a card here: a troop card (troops > 0) puts its troops in the plot, any other card a building.
        public void Place(string card, int troops)
        {
            PlacedCardName = card;
            TroopQuantity = Math.Max(0, troops);
            TargetPhysicalTroopCount = TroopQuantity;
            IsTroop = TroopQuantity > 0;
            HasPlaced = true;
            if (!IsTroop)
            {
                var b = Entity.Spawn<Entity>("Building_" + card, transform, Vector3.zero, IsMultiplayerEnemy, IsMultiplayerEnemy);
                b.Area = this;
                InPlot.Add(b);
                return;
            }
            for (int i = 0; i < TroopQuantity; i++)
            {
                var t = Entity.Spawn<Troop>($"{card}_{i}", transform, new Vector3((i % 5) * 0.3f - 0.6f, (i / 5) * 0.3f, 0f), IsMultiplayerEnemy, IsMultiplayerEnemy);
                t.Role = RoleFor(card);
                t.Area = this;
                InPlot.Add(t);
                (IsMultiplayerEnemy ? Wave.Enemies : Wave.Allies).Add(t);
            }
        }

        public void CancelPendingTroopSpawns() => PendingTroopSpawns = 0;

        public void ClearInternal(bool keepCard, bool playEffects, bool notify)
        {
            foreach (var e in InPlot.ToArray()) Wave.Despawn(e);
            foreach (var e in Skeletons.ToArray()) Wave.Despawn(e);
            InPlot.Clear();
            Skeletons.Clear();
            PendingTroopSpawns = 0;
            if (keepCard) return;
            HasPlaced = IsTroop = false;
            PlacedCardName = null;
            TroopQuantity = TargetPhysicalTroopCount = 0;
        }
    }

    public class KingdomAreaManager : MonoBehaviour
    {
        public static Il2CppReferenceArray<KingdomArea> areas;
        public static Il2CppReferenceArray<KingdomArea> multiplayerEnemyAreas;
        public static KingdomArea castleArea, multiplayerEnemyCastleArea;
        public static bool UsedAtLeastOneCardThisWave;
        public static Il2CppSystem.Collections.Generic.List<KingdomArea> _levelUpRequests = new();

        public static KingdomArea NextFreeArea(Il2CppReferenceArray<KingdomArea> list)
        {
            for (int i = 0; list != null && i < list.Length; i++)
                if (list[i] != null && !list[i].HasPlaced) return list[i];
            return null;
        }

        private void OnDestroy()
        {
            areas = multiplayerEnemyAreas = null;
            castleArea = multiplayerEnemyCastleArea = null;
            _levelUpRequests.Clear();
        }
    }
}
