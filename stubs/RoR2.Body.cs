// Stand-in for the game's characters (bodies, health, hurtboxes, motors, input, models, inventories, buffs): only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public float baseMaxHealth = 110f, levelMaxHealth = 33f, baseRegen = 1f, levelRegen = 0.2f, baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public bool isChampion;
        public HurtBox mainHurtBox;
        public Transform coreTransform;
        public BodyIndex bodyIndex = BodyIndex.None;
        [NonSerialized] public uint skinIndex;
        [NonSerialized] CharacterMaster masterField;
        [NonSerialized] bool statsDirty = true, sprinting;
        [NonSerialized] int[] buffs = new int[0];
        [NonSerialized] readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        [NonSerialized] float outOfDangerStopwatch = 99f;
        struct TimedBuff { internal BuffIndex index; internal float timer; }

        public float maxHealth { get; set; }
        public float maxShield { get; set; }
        public float regen { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float armor { get; set; }
        public int maxJumpCount { get; set; }
        public float cursePenalty { get; set; } = 1f;
        public float level { get; set; } = 1f;

        public CharacterMaster master { get => masterField; set => masterField = value; }
        public Inventory inventory => masterField ? masterField.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        /// <summary>
        /// In this stub hasEffectiveAuthority is always true. The game works it out from the body's
        /// network state.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool isBoss => isChampion;
        public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; MarkAllStatsDirty(); } }
        public bool outOfDanger => outOfDangerStopwatch >= 7f;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;
        public Vector3 aimOrigin => transform.position + Vector3.up * 1.5f;
        public TeamIndex teamIndex => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public string GetUserName() => Util.GetBestMasterName(masterField);
        public string GetDisplayName() => Language.GetString(baseNameToken);
        /// <summary>
        /// SetAimTimer has an empty body in this stub, so the duration is ignored. In the game it
        /// keeps the body's model turned toward its aim for that long.
        /// </summary>
        public void SetAimTimer(float duration) { }
        public void MarkAllStatsDirty() => statsDirty = true;

        void Awake() { if (buffs.Length < BuffCatalog.buffCount) Array.Resize(ref buffs, BuffCatalog.buffCount); }
        void Start() { RecalculateStats(); var hc = healthComponent; if (hc) hc.health = maxHealth; }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i]; t.timer -= dt; timedBuffs[i] = t;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.index); }
            }
            if (statsDirty) RecalculateStats();
        }
        internal void OnTakeDamage() { outOfDangerStopwatch = 0f; }
        /// <summary>Fires on the peer with authority when one of the body's skills starts.</summary>
        public event Action<GenericSkill> onSkillActivatedAuthority;
        public void OnSkillActivated(GenericSkill skill) => onSkillActivatedAuthority?.Invoke(skill);

        /// <summary>Base and level stats, then the buffs that change them, then sprint; skills get their scales reset before anything adds to them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // In this stub the stats come only from base and per-level values, three speed buffs,
            // Cripple's armor loss, Beetle Juice and sprint. The game's version also takes in
            // items and many more buffs.
            statsDirty = false;
            if (masterField) level = masterField.level;
            float l = level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * l;
            maxShield = baseMaxShield + levelMaxShield * l;
            regen = baseRegen + levelRegen * l;
            damage = baseDamage + levelDamage * l;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * l;
            crit = baseCrit + levelCrit * l;
            armor = baseArmor + levelArmor * l;
            jumpPower = baseJumpPower + levelJumpPower * l;
            acceleration = baseAcceleration;
            maxJumpCount = baseJumpCount;
            float speed = baseMoveSpeed + levelMoveSpeed * l, speedBonus = 1f, speedPenalty = 1f;
            if (HasBuff(RoR2Content.Buffs.Slow50)) speedPenalty += 0.5f;
            if (HasBuff(RoR2Content.Buffs.Cripple)) { speedPenalty += 0.5f; armor -= 20f; }
            if (HasBuff(RoR2Content.Buffs.CloakSpeed)) speedBonus += 0.4f;
            damage *= 1f - 0.1f * GetBuffCount(RoR2Content.Buffs.BeetleJuice);
            moveSpeed = speed * speedBonus / speedPenalty;
            if (sprinting) moveSpeed *= sprintingSpeedMultiplier;
            var skills = skillLocator;
            if (skills)
                foreach (var s in GetComponents<GenericSkill>()) { s.cooldownScale = 1f; s.SetBonusStockFromBody(0); }
            var hc = healthComponent;
            if (hc && oldMax > 0f && maxHealth > oldMax) hc.health += maxHealth - oldMax;
        }

        int Index(BuffIndex b) { if ((int)b >= buffs.Length) Array.Resize(ref buffs, Math.Max(BuffCatalog.buffCount, (int)b + 1)); return (int)b; }
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public int GetBuffCount(BuffIndex buffType) => buffType < 0 ? 0 : buffs[Index(buffType)];
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0) return;
            int i = Index(buffType);
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack) newCount = Mathf.Min(newCount, 1);
            if (buffs[i] == newCount) return;
            buffs[i] = Mathf.Max(0, newCount);
            MarkAllStatsDirty();
        }
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void AddBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        /// <summary>A stackable buff gets one more stack with its own timer; a single buff has its timer refreshed to the longer one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex < 0) return;
            var index = buffDef.buffIndex;
            if (!buffDef.canStack && HasBuff(index))
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == index) timedBuffs[i] = new TimedBuff { index = index, timer = Mathf.Max(timedBuffs[i].timer, duration) };
                return;
            }
            timedBuffs.Add(new TimedBuff { index = index, timer = duration });
            AddBuff(index);
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public static class TeamManager
    {
        public static bool IsTeamEnemy(TeamIndex a, TeamIndex b) => a != b && a != TeamIndex.None && b != TeamIndex.None;
    }

    public class HealthComponent : MonoBehaviour
    {
        [NonSerialized] public float health, shield, barrier;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;

        void FixedUpdate()
        {
            if (!alive || !body) return;
            // A maximum lowered since the last step (an item sold, a buff ended) caps the health now.
            health = Mathf.Min(health, fullHealth);
            float dt = Time.fixedDeltaTime;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
            if (body.regen > 0f && health < fullHealth) Heal(body.regen * dt, default, false);
            else if (body.regen < 0f) health = Mathf.Max(1f, health + body.regen * dt);
        }

        /// <summary>Invincibility rejects the hit; armor and crits scale it; barrier, then shield, then health take it; the game's damage and death events follow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            var victimBody = body;
            if (victimBody && (victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || victimBody.HasBuff(RoR2Content.Buffs.Immune))) damageInfo.rejected = true;
            if (damageInfo.rejected) return;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= 2f;
            float armor = victimBody ? victimBody.armor : 0f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            damage = Mathf.Max(0f, damage);
            float before = combinedHealth;
            float left = damage;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) left = Mathf.Min(left, health - 1f);
            health -= Mathf.Max(0f, left);
            if (health < 0f) health = 0f;
            float dealt = before - combinedHealth;
            if (victimBody) victimBody.OnTakeDamage();
            var report = new DamageReport(damageInfo, this, dealt, before);
            GlobalEventManager.ServerDamageDealt(report);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage { victim = gameObject, attacker = damageInfo.attacker });
            if (!alive) GlobalEventManager.OnCharacterDeath(report);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullBarrier); }
        public void Suicide(GameObject killerOverride = null)
        {
            if (alive) TakeDamage(new DamageInfo { damage = combinedHealth * 10f, attacker = killerOverride, position = transform.position, damageType = DamageType.BypassArmor });
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye = true;
        public float radius = 0.8f;
        static readonly List<HurtBox> bullseyes = new List<HurtBox>();
        public static IReadOnlyList<HurtBox> readOnlyBullseyesList => bullseyes;
        public TeamIndex teamIndex => healthComponent && healthComponent.body ? healthComponent.body.teamIndex : TeamIndex.None;
        void OnEnable() { if (isBullseye) bullseyes.Add(this); }
        void OnDisable() => bullseyes.Remove(this);
    }

    /// <summary>A hurtbox as a message carries it: its character's object and its place in the group.</summary>
    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            if (!hurtBox || !hurtBox.healthComponent) return default;
            var group = hurtBox.hurtBoxGroup;
            return new HurtBoxReference { rootObject = hurtBox.healthComponent.gameObject, hurtBoxIndexPlusOne = (byte)(group ? Array.IndexOf(group.hurtBoxes, hurtBox) + 1 : 0) };
        }
        public HurtBox ResolveHurtBox()
        {
            var body = rootObject ? rootObject.GetComponent<CharacterBody>() : null;
            var group = body && body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            return group && hurtBoxIndexPlusOne > 0 && hurtBoxIndexPlusOne <= group.hurtBoxes.Length ? group.hurtBoxes[hurtBoxIndexPlusOne - 1] : body ? body.mainHurtBox : null;
        }
        /// <summary>
        /// In this stub Write sends the object's instance id, and Read finds the object by scanning
        /// live objects. That only matches within one process, whereas the game sends the object's
        /// network identity.
        /// </summary>
        public void Write(UnityEngine.Networking.NetworkWriter writer) { writer.Write(rootObject ? rootObject.GetInstanceID() : 0); writer.Write(hurtBoxIndexPlusOne); }
        public void Read(UnityEngine.Networking.NetworkReader reader)
        {
            int id = reader.ReadInt32();
            rootObject = GameObject.Live().FirstOrDefault(g => g.GetInstanceID() == id);
            hurtBoxIndexPlusOne = reader.ReadByte();
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
    }

    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() => antiGravityNeutralizerCount > 0 || environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0;
    }

    /// <summary>Moves the body over a flat floor at height 0: walking toward moveDirection at the body's speed, gravity, jumps.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
        public int jumpCount;
        public float airControl = 0.25f;
        public bool useGravity = true;
        [NonSerialized] bool grounded = true;
        public CharacterGravityParameters gravityParameters { get; set; }
        public bool isGrounded => grounded;
        public bool hasEffectiveAuthority => true;
        public CharacterBody body => GetComponent<CharacterBody>();
        public const float Gravity = -30f;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var b = body;
            float speed = b ? b.moveSpeed : 7f, accel = (b ? b.acceleration : 80f) * (grounded ? 1f : airControl);
            var target = moveDirection * speed;
            var horizontal = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), accel * dt);
            velocity.x = horizontal.x; velocity.z = horizontal.z;
            if (useGravity && gravityParameters.CheckShouldUseGravity() && !(grounded && velocity.y <= 0f)) velocity.y += Gravity * dt;
            var p = transform.position + velocity * dt;
            if (p.y <= 0f && velocity.y <= 0f)
            {
                p.y = 0f; velocity.y = 0f;
                if (!grounded) jumpCount = 0;
                grounded = true;
            }
            else if (p.y > 0.001f) grounded = false;
            transform.position = p;
        }
        internal void Launch() => grounded = false;
    }

    /// <summary>Turns the body toward moveVector at turnSpeed degrees a second.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public float turnSpeed = 360f;
        public bool driveFromRootRotation;
        public Transform targetTransform;
        [NonSerialized] float yaw;
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) { yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; Apply(); } }
        }
        void Awake() { yaw = transform.eulerAngles.y; }
        void Update()
        {
            var m = moveVector; m.y = 0f;
            if (m.sqrMagnitude > 1e-6f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg, turnSpeed * Time.deltaTime);
            Apply();
        }
        void Apply() { (targetTransform ? targetTransform : transform).rotation = Quaternion.Euler(0f, yaw, 0f); }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
        }
        public Vector3 moveVector;
        [NonSerialized] Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set => aim = value.sqrMagnitude > 0f ? value.normalized : Vector3.forward; }
        public Vector3 aimOrigin => GetComponent<CharacterBody>() is CharacterBody b ? b.aimOrigin : transform.position;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, activateEquipment, interact;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
        public void AddChild(string childName, Transform transform)
        {
            Array.Resize(ref transformPairs, transformPairs.Length + 1);
            transformPairs[transformPairs.Length - 1] = new NameTransformPair { name = childName, transform = transform };
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    [Serializable]
    public struct ItemDisplayRule
    {
        public string childName;
        public Vector3 localPos;
    }
    [Serializable] public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }
    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable] public struct KeyAssetRuleGroup { public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public SkinDef.MeshReplacement[] meshReplacements;
        public SkinDef.GameObjectActivation[] gameObjectActivations;
        public SkinDef.ProjectileGhostReplacement[] projectileGhostReplacements;
        public SkinDef.MinionSkinReplacement[] minionSkinReplacements;
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct GameObjectActivation { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
        public string nameToken, unlockableName;
        public UnlockableDef unlockableDef;
        public SkinDef[] baseSkins;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public GameObjectActivation[] gameObjectActivations;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
        public UnityEngine.AddressableAssets.AssetReferenceT<SkinDefParams> skinDefParamsAddress, optimizedSkinDefParamsAddress;
        object _runtimeSkin;
        /// <summary>Puts this skin's materials on the model's renderers (matched by their path under the root object).</summary>
        public void Apply(GameObject modelObject)
        {
            // In this stub Apply changes only the renderer materials. The game also applies the
            // mesh replacements, object activations and other parts listed on the skin.
            _runtimeSkin = this;
            var infos = rendererInfos ?? skinDefParams?.rendererInfos;
            if (infos == null || !rootObject) return;
            foreach (var info in infos)
            {
                if (!info.renderer) continue;
                var path = PathUnder(info.renderer.transform, rootObject.transform);
                var target = path == null ? null : path.Length == 0 ? modelObject.transform : modelObject.transform.Find(path);
                var r = target ? target.GetComponent<Renderer>() : null;
                if (r && info.defaultMaterial) r.sharedMaterial = info.defaultMaterial;
            }
        }
        static string PathUnder(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (; t && t != root; t = t.parent) parts.Insert(0, t.name);
            return t == root ? string.Join("/", parts) : null;
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public class Inventory : MonoBehaviour
    {
        [NonSerialized] int[] items = new int[0];
        public event Action onInventoryChanged;
        public int GetItemCount(ItemIndex itemIndex) => itemIndex < 0 || (int)itemIndex >= items.Length ? 0 : items[(int)itemIndex];
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex < 0 || count <= 0) return;
            if ((int)itemIndex >= items.Length) Array.Resize(ref items, Math.Max(ItemCatalog.itemCount, (int)itemIndex + 1));
            items[(int)itemIndex] += count;
            Changed();
        }
        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex < 0 || count <= 0 || (int)itemIndex >= items.Length) return;
            items[(int)itemIndex] = Math.Max(0, items[(int)itemIndex] - count);
            Changed();
        }
        void Changed()
        {
            onInventoryChanged?.Invoke();
            var body = GetComponent<CharacterMaster>() is CharacterMaster m ? m.GetBody() : null;
            if (body) body.MarkAllStatsDirty();
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
        public float cooldownTimer { get; internal set; }
        /// <summary>
        /// In this stub stock is always 1. The game counts the charges of the held equipment.
        /// </summary>
        public int stock => 1;
        void FixedUpdate() => MyFixedUpdate(Time.fixedDeltaTime);
        /// <summary>Uses the held equipment when the Equipment key is pressed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void MyFixedUpdate(float deltaTime)
        {
            var body = characterBody;
            cooldownTimer = Mathf.Max(0f, cooldownTimer - deltaTime);
            // In this stub a press only starts a one-second cooldown, and no equipment action
            // runs. In the game the press fires the held equipment's effect.
            if (body && body.inputBank && body.inputBank.activateEquipment.justPressed && equipmentIndex != EquipmentIndex.None && cooldownTimer <= 0f) cooldownTimer = 1f;
        }
    }
}
