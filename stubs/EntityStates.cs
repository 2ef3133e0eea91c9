// Stand-in for the game's entity states and state machines: only what this plug-in calls, in plain form.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Frozen = 5, Death = 7 }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        public CharacterMotor characterMotor => outer ? outer.GetComponent<CharacterMotor>() : null;
        public CharacterDirection characterDirection => outer ? outer.GetComponent<CharacterDirection>() : null;
        public InputBankTest inputBank => outer ? outer.GetComponent<InputBankTest>() : null;
        public SkillLocator skillLocator => outer ? outer.GetComponent<SkillLocator>() : null;
        /// <summary>
        /// In this stub isAuthority is always true. The game's version instead reports whether this
        /// peer holds network authority over the object.
        /// </summary>
        public bool isAuthority => true;
        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public static EntityState Instantiate(SerializableEntityStateType type) => type.stateType == null ? null : (EntityState)Activator.CreateInstance(type.stateType);
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1f, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; critStat = body.crit; moveSpeedStat = body.moveSpeed;
        }
        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && Util.CheckRoll(critStat, characterBody.master);
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    /// <summary>The body's main state: moves and jumps from the input bank and fires each skill whose button is held.</summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            HandleMovements();
            PerformInputs();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void HandleMovements()
        {
            var body = characterBody; var input = inputBank; var motor = characterMotor;
            if (!body || !input) return;
            var move = input.moveVector; move.y = 0f;
            body.isSprinting = input.sprint.down && move.sqrMagnitude > 0.01f;
            if (motor) motor.moveDirection = move;
            var dir = characterDirection;
            if (dir) dir.moveVector = move;
            if (motor && input.jump.justPressed && motor.jumpCount < body.maxJumpCount)
            {
                ApplyJumpVelocity(motor, body, 1f, 1f, false);
                motor.jumpCount++;
            }
        }

        void PerformInputs()
        {
            var skills = skillLocator; var input = inputBank;
            if (!skills || !input) return;
            Handle(skills.primary, ref input.skill1);
            Handle(skills.secondary, ref input.skill2);
            Handle(skills.utility, ref input.skill3);
            Handle(skills.special, ref input.skill4);
        }
        static void Handle(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !button.down) return;
            if (skill.mustKeyPress && button.hasPressBeenClaimed) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }

        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            var v = characterMotor.moveDirection * characterBody.moveSpeed * horizontalBonus;
            v.y = characterBody.jumpPower * verticalBonus;
            characterMotor.velocity = v;
            characterMotor.Launch();
        }
    }
}

namespace RoR2
{
    using EntityStates;

    /// <summary>Runs one entity state at a time: queued states start on the next fixed step, interrupts follow priority.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        [NonSerialized] EntityState current, next;
        public EntityState state => current;

        void Awake() { SetState(EntityState.Instantiate(initialStateType.stateType != null ? initialStateType : mainStateType) ?? new Idle()); }
        void FixedUpdate()
        {
            if (next != null) { var s = next; next = null; SetState(s); }
            current?.FixedUpdate();
            if (next != null) { var s = next; next = null; SetState(s); }
        }
        void Update() => current?.Update();
        void OnDestroy() { current?.OnExit(); current = null; }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            next = null;
            var old = current;
            current = newState;
            newState.outer = this;
            old?.OnExit();
            if (current == newState) newState.OnEnter();
        }
        public void SetNextState(EntityState newNextState) { newNextState.outer = this; next = newNextState; }
        public void SetNextStateToMain() => SetNextState(EntityState.Instantiate(mainStateType) ?? new Idle());
        public bool CanInterruptState(InterruptPriority interruptPriority) => (next ?? current).GetMinimumInterruptPriority() <= interruptPriority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
        public bool IsInMainState() => current != null && mainStateType.stateType != null && current.GetType() == mainStateType.stateType;
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
            => gameObject ? gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName) : null;
    }
}
