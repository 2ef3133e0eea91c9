// Stand-in for the game's damage, attacks, searches, damage over time and orbs: only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker, inflictor;
        public Vector3 position;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool rejected;
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerOwnerMaster = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            victimBody = victim ? victim.body : null;
            victimTeamIndex = victimBody ? victimBody.teamIndex : TeamIndex.None;
        }
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster, attackerOwnerMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex;
        public readonly float damageDealt, combinedHealthBeforeDamage;
    }

    public class DamageDealtMessage
    {
        public GameObject victim, attacker;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ClientDamageNotified(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);
        internal static void OnCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            if (report.victimBody) report.victimBody.GetComponent<CharacterDeathBehavior>()?.OnDeath();
        }
        /// <summary>On-hit effects of a landed hit: its damage type's status effects on the victim.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // Only the shock and slow flags of the damage type take effect here, each as a timed
            // buff on the victim's body, while the game's OnHitEnemy also runs the attacker's
            // on-hit item effects, such as chance to bleed.
            if (damageInfo.procCoefficient <= 0f || damageInfo.rejected || !victim) return;
            var body = victim.GetComponent<CharacterBody>();
            if (body && (damageInfo.damageType.damageType & DamageType.Shock5s) != 0) body.AddTimedBuff(RoR2Content.Buffs.Shocked, 5f);
            if (body && (damageInfo.damageType.damageType & DamageType.SlowOnHit) != 0) body.AddTimedBuff(RoR2Content.Buffs.Slow50, 2f);
        }
        /// <summary>
        /// Empty in this stub, so hitting anything does nothing extra, whereas the game's OnHitAll
        /// runs the item effects that trigger on any hit.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    /// <summary>Removes a dead character after a moment, as the game's death state does.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public float destroyDelay = 2f;
        internal void OnDeath()
        {
            var body = GetComponent<CharacterBody>();
            if (body && body.characterMotor) body.characterMotor.moveDirection = Vector3.zero;
            foreach (var machine in GetComponents<EntityStateMachine>()) machine.SetState(new EntityStates.Idle());
            if (body && body.master) body.master.OnBodyDeath(body);
            Destroy(gameObject, destroyDelay);
        }
    }

    static class Hits
    {
        /// <summary>The living hurtboxes that another team's attack may hit, one per health component.</summary>
        internal static IEnumerable<HurtBox> Targets(TeamIndex attackerTeam, GameObject attacker, bool hitSelf)
            => HurtBox.readOnlyBullseyesList.Where(h => h && h.healthComponent && h.healthComponent.alive
                && (h.healthComponent.gameObject == attacker ? hitSelf : TeamManager.IsTeamEnemy(attackerTeam, h.teamIndex)))
                .GroupBy(h => h.healthComponent).Select(g => g.First()).ToArray();
        internal static void Deal(HealthComponent victim, DamageInfo info)
        {
            victim.TakeDamage(info);
            if (GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject); GlobalEventManager.instance.OnHitAll(info, victim.gameObject); }
        }
    }

    /// <summary>An AI character's attack: about once a second it bites the nearest living enemy within reach for its damage stat.</summary>
    class Bite : MonoBehaviour
    {
        const float Reach = 4f, Interval = 1f;
        float cooldown = Interval;
        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            if (!body.healthComponent.alive || (cooldown -= Time.fixedDeltaTime) > 0f) return;
            float Distance(HurtBox h) => Vector3.Distance(h.transform.position, body.corePosition);
            var target = Hits.Targets(body.teamIndex, gameObject, false).Where(h => Distance(h) <= Reach + h.radius).OrderBy(Distance).FirstOrDefault();
            if (!target) return;
            cooldown = Interval;
            Hits.Deal(target.healthComponent, new DamageInfo { damage = body.damage, attacker = gameObject, inflictor = gameObject, position = target.transform.position });
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { DefaultBullet = 1, Buckshot }
        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public uint bulletCount = 1;
        public float damage = 1f, force, procCoefficient = 1f, maxDistance = 200f, radius;
        public bool isCrit, smartCollision;
        public string muzzleName = "";
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        /// <summary>
        /// hitMask, stopperMask, force, smartCollision and muzzleName are never read, so bullets
        /// here pass through walls and push nothing; the game's bullets are raycasts that stop at
        /// world geometry.
        /// </summary>
        public LayerMask hitMask, stopperMask;
        public ProcChainMask procChainMask;

        /// <summary>Each bullet flies along the aim and hits the nearest enemy hurtbox within its radius, with the distance falloff of its model.</summary>
        public void Fire()
        {
            var team = owner && owner.GetComponent<TeamComponent>() ? owner.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;
            var dir = aimVector.normalized;
            for (int i = 0; i < bulletCount; i++)
            {
                HurtBox best = null; float bestDistance = float.MaxValue;
                foreach (var h in Hits.Targets(team, owner, false))
                {
                    var to = h.transform.position - origin;
                    float along = Vector3.Dot(to, dir);
                    if (along < 0f || along > maxDistance) continue;
                    if ((to - dir * along).magnitude > radius + h.radius) continue;
                    if (along < bestDistance) { bestDistance = along; best = h; }
                }
                if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = origin + dir * (best ? bestDistance : maxDistance), start = origin }, true);
                if (!best) continue;
                float scale = falloffModel == FalloffModel.DefaultBullet ? 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, bestDistance)) * 0.5f
                    : falloffModel == FalloffModel.Buckshot ? 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, bestDistance)) * 0.75f : 1f;
                var point = origin + dir * bestDistance;
                if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = point }, true);
                Hits.Deal(best.healthComponent, new DamageInfo { damage = damage * scale, crit = isCrit, attacker = owner, inflictor = weapon ? weapon : owner, position = point,
                    procCoefficient = procCoefficient, procChainMask = procChainMask, damageType = damageType, damageColorIndex = damageColorIndex });
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        /// <summary>
        /// baseForce and bonusForce are never applied in this stub, unlike the game, where a blast
        /// pushes the characters it hits.
        /// </summary>
        public float radius = 1f, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public ProcChainMask procChainMask;

        /// <summary>Hits every enemy whose hurtbox lies in the sphere, once per character, with the falloff of its model.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result Fire()
        {
            int hits = 0;
            bool hitSelf = attackerFiltering == AttackerFiltering.AlwaysHitSelf || attackerFiltering == AttackerFiltering.AlwaysHit;
            foreach (var h in Hits.Targets(teamIndex, attacker, hitSelf))
            {
                float distance = Vector3.Distance(h.transform.position, position);
                if (distance > radius + h.radius) continue;
                float t = Mathf.Clamp01(distance / Mathf.Max(0.01f, radius));
                float scale = falloffModel == FalloffModel.Linear ? 1f - t * 0.75f : falloffModel == FalloffModel.SweetSpot ? (t < 0.25f ? 1f : 0.5f) : 1f;
                if (impactEffect != EffectIndex.Invalid) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = h.transform.position }, true);
                Hits.Deal(h.healthComponent, new DamageInfo { damage = baseDamage * scale, crit = crit, attacker = attacker, inflictor = inflictor, position = h.transform.position,
                    procCoefficient = procCoefficient, procChainMask = procChainMask, damageType = damageType, damageColorIndex = damageColorIndex });
                hits++;
            }
            return new Result { hitCount = hits };
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { Distance = 1, Angle, DistanceAndAngle }
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByLoS = true, filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;
        List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>Gathers the hurtboxes of the teams in the mask within the distance and angle limits; with no world geometry every one is in sight.</summary>
        public void RefreshCandidates()
        {
            var dir = searchDirection.sqrMagnitude > 0f ? searchDirection.normalized : Vector3.forward;
            candidates = HurtBox.readOnlyBullseyesList.Where(h => h && h.healthComponent && teamMaskFilter.HasTeam(h.teamIndex)).Where(h =>
            {
                var to = h.transform.position - searchOrigin;
                float d = to.magnitude;
                return d >= minDistanceFilter && d <= maxDistanceFilter && Angle(dir, to) >= minAngleFilter && Angle(dir, to) <= maxAngleFilter;
            }).ToList();
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(h => (h.transform.position - searchOrigin).sqrMagnitude).ToList();
            else if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(h => Angle(dir, h.transform.position - searchOrigin)).ToList();
            else if (sortMode == SortMode.DistanceAndAngle) candidates = candidates.OrderBy(h => (h.transform.position - searchOrigin).magnitude * Angle(dir, h.transform.position - searchOrigin)).ToList();
            if (filterByDistinctEntity) candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
        }
        static float Angle(Vector3 dir, Vector3 to) => to.sqrMagnitude < 1e-8f ? 0f : Vector3.Angle(dir, to);
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates.ToArray();
    }

    /// <summary>Damage over time on a victim: ticks a share of the attacker's damage until the duration ends.</summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { Bleed }
        sealed class Dot { internal GameObject attacker; internal float remaining, tickTimer, damagePerTick; }
        readonly List<Dot> dots = new List<Dot>();
        const float Interval = 0.25f;

        /// <summary>
        /// hitHurtBox and maxStacksFromAttacker are ignored, so one attacker can stack any number
        /// of bleeds on a victim; the game caps stacks per attacker when that limit is given.
        /// </summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            if (!victimObject || !victimObject.GetComponent<HealthComponent>()) return;
            var attackerBody = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            var controller = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            float perSecond = (dotIndex == DotIndex.Bleed ? 0.8f : 0.5f) * (attackerBody ? attackerBody.damage : 0f) * damageMultiplier;
            controller.dots.Add(new Dot { attacker = attackerObject, remaining = duration, tickTimer = Interval, damagePerTick = perSecond * Interval });
            var body = victimObject.GetComponent<CharacterBody>();
            if (body && dotIndex == DotIndex.Bleed) body.AddTimedBuff(RoR2Content.Buffs.Bleeding, duration);
        }

        void FixedUpdate()
        {
            var health = GetComponent<HealthComponent>();
            for (int i = dots.Count - 1; i >= 0; i--)
            {
                var dot = dots[i];
                dot.remaining -= Time.fixedDeltaTime; dot.tickTimer -= Time.fixedDeltaTime;
                if (dot.tickTimer <= 0f && health && health.alive)
                {
                    dot.tickTimer += Interval;
                    health.TakeDamage(new DamageInfo { damage = dot.damagePerTick, attacker = dot.attacker, inflictor = dot.attacker, position = transform.position, procCoefficient = 0f,
                        damageType = new DamageTypeCombo { damageType = DamageType.DoT, damageSource = DamageSource.DOT }, damageColorIndex = DamageColorIndex.Bleed });
                }
                if (dot.remaining <= 0f) dots.RemoveAt(i);
            }
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float age;
        public abstract void Begin();
        public abstract void OnArrival();
    }

    /// <summary>Flies each orb to its target and lets it arrive once its travel time is up.</summary>
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        readonly List<Orb> orbs = new List<Orb>();
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public void AddOrb(Orb orb) { orb.Begin(); orbs.Add(orb); }
        void FixedUpdate()
        {
            foreach (var orb in orbs.ToArray())
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age < orb.duration) continue;
                orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }

    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele }
        public GameObject attacker, inflictor;
        public float damageValue, procCoefficient = 1f, range = 20f, damageCoefficientPerBounce = 1f, speed = 100f;
        public bool isCrit;
        public TeamIndex teamIndex;
        public ProcChainMask procChainMask;
        public LightningType lightningType;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public int bouncesRemaining, targetsToFindPerBounce = 1;
        public List<HealthComponent> bouncedObjects;

        public override void Begin() => duration = target ? Vector3.Distance(origin, target.transform.position) / speed : 0f;

        /// <summary>Damages the target, then jumps on to the nearest enemies not yet struck within range.</summary>
        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            var info = new DamageInfo { damage = damageValue, crit = isCrit, attacker = attacker, inflictor = inflictor, position = target.transform.position, procCoefficient = procCoefficient,
                procChainMask = procChainMask, damageType = damageType, damageColorIndex = damageColorIndex };
            target.healthComponent.TakeDamage(info);
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnHitEnemy(info, target.healthComponent.gameObject);
            if (bouncesRemaining <= 0) return;
            bouncedObjects?.Add(target.healthComponent);
            for (int i = 0; i < targetsToFindPerBounce; i++)
            {
                var next = PickNextTarget(target.transform.position);
                if (!next) break;
                bouncedObjects?.Add(next.healthComponent);
                OrbManager.instance?.AddOrb(new LightningOrb { attacker = attacker, inflictor = inflictor, origin = target.transform.position, target = next, damageValue = damageValue * damageCoefficientPerBounce,
                    procCoefficient = procCoefficient, range = range, damageCoefficientPerBounce = damageCoefficientPerBounce, isCrit = isCrit, teamIndex = teamIndex, procChainMask = procChainMask,
                    lightningType = lightningType, damageColorIndex = damageColorIndex, damageType = damageType, bouncesRemaining = bouncesRemaining - 1, targetsToFindPerBounce = targetsToFindPerBounce, bouncedObjects = bouncedObjects });
            }
        }

        public HurtBox PickNextTarget(Vector3 position)
        {
            var search = new BullseyeSearch { searchOrigin = position, searchDirection = Vector3.zero, maxDistanceFilter = range, teamMaskFilter = TeamMask.GetEnemyTeams(teamIndex), sortMode = BullseyeSearch.SortMode.Distance, filterByDistinctEntity = true };
            search.RefreshCandidates();
            return search.GetResults().FirstOrDefault(h => h.healthComponent.alive && (bouncedObjects == null || !bouncedObjects.Contains(h.healthComponent)));
        }
    }
}
