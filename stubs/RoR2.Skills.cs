// Stand-in for the game's skills (defs, families, slots, locator): only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, mustKeyPress, isCombatSkill = true, cancelSprintingOnActivation = true, canceledFromSprinting, beginSkillCooldownOnSkillEnd, resetCooldownTimerOnUse;
        public virtual bool CanExecute(GenericSkill skillSlot) => skillSlot.stock >= requiredStock && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// The constructor body is empty in this stub, so a node keeps neither its name nor its
            /// parent; the game's Node stores its name and links itself under the parent it is
            /// given.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill FindSkill(string skillName) => GetComponents<GenericSkill>().FirstOrDefault(s => s.skillName == skillName);
    }

    /// <summary>One skill slot: the def chosen in the loadout (or an override), its stocks and its recharge.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Contextual = 4 }
        public string skillName, loadoutTitleToken;
        [SerializeField] SkillFamily _skillFamily;
        [NonSerialized] SkillDef baseSkillField, overrideDef;
        [NonSerialized] readonly List<Tuple<object, SkillDef, SkillOverridePriority>> overrides = new List<Tuple<object, SkillDef, SkillOverridePriority>>();
        [NonSerialized] public float rechargeStopwatch;
        [NonSerialized] int stockField;
        [NonSerialized] bool stateRunning;
        public float cooldownScale { get; set; } = 1f;
        public int bonusStockFromBody { get; private set; }
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill => baseSkillField ?? (_skillFamily ? _skillFamily.defaultSkillDef : null);
        public SkillDef skillDef => overrideDef ?? baseSkill;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public int stock { get => stockField; set => stockField = Mathf.Min(value, maxStock); }
        public int maxStock => skillDef ? skillDef.baseMaxStock + bonusStockFromBody : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale));
        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        void Awake() { if (skillDef) stockField = maxStock; }

        public void SetBaseSkill(SkillDef newSkillDef) { baseSkillField = newSkillDef; Assigned(); }
        public void SetBonusStockFromBody(int newBonusStockFromBody)
        {
            bonusStockFromBody = newBonusStockFromBody;
        }
        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Add(Tuple.Create(source, skillDef, priority));
            Pick();
        }
        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.Item1 == source && o.Item2 == skillDef && o.Item3 == priority);
            Pick();
        }
        void Pick()
        {
            var top = overrides.OrderByDescending(o => o.Item3).Select(o => o.Item2).FirstOrDefault();
            if (top == overrideDef) return;
            overrideDef = top;
            Assigned();
        }
        void Assigned()
        {
            rechargeStopwatch = 0f;
            if (skillDef && skillDef.fullRestockOnAssign) stockField = maxStock;
            else stockField = Mathf.Min(stockField, maxStock);
        }

        /// <summary>Starts the def's state on its machine when it has the stock and the machine accepts the interrupt.</summary>
        public bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !CanExecute()) return false;
            var machine = stateMachine;
            var state = EntityState.Instantiate(def.activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            if (!machine.SetInterruptState(state, def.interruptPriority)) return false;
            stockField -= def.stockToConsume;
            if (def.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            if (def.beginSkillCooldownOnSkillEnd) { stateRunning = true; runningState = state; }
            var body = characterBody;
            if (body && def.cancelSprintingOnActivation) body.isSprinting = false;
            if (body) body.OnSkillActivated(this);
            return true;
        }
        [NonSerialized] EntityState runningState;
        public void AddOneStock() => stock = stock + 1;

        void FixedUpdate()
        {
            if (stateRunning)
            {
                var machine = stateMachine;
                if (machine && machine.state == runningState) return;
                stateRunning = false; runningState = null;
            }
            if (stockField >= maxStock) { stockField = maxStock; rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch -= finalRechargeInterval;
                stockField = Mathf.Min(maxStock, stockField + (skillDef ? skillDef.rechargeStock : 1));
            }
        }
    }
}
