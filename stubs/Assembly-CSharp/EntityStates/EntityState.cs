// Stand-in for the game: entity states (the base of every state, run by its state machine, outer), their
// catalog, and the base of the states that use a body's stats.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; set; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        // The host plays as the server and the local player: it has authority over every body.
        public bool isAuthority => true;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        public InputBankTest inputBank => outer ? outer.GetComponent<InputBankTest>() : null;

        public virtual void OnEnter() { }

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public float fixedAge;
        public float age;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public RigidbodyMotor rigidbodyMotor => outer.GetComponent<RigidbodyMotor>();
        public SfxLocator sfxLocator => outer.GetComponent<SfxLocator>();

        public T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public Transform GetModelTransform()
        {
            ModelLocator locator = outer.GetComponent<ModelLocator>();
            return locator ? locator.modelTransform : null;
        }

        public Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        public Transform FindModelChild(string childName)
        {
            Transform model = GetModelTransform();
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild(childName) : null;
        }

        public Ray GetAimRay()
        {
            InputBankTest bank = outer.GetComponent<InputBankTest>();
            return new Ray(transform.position, bank ? bank.aimDirection : transform.forward);
        }

        // Plays the state on the model's animator, on the layer of that name.
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration)
        {
            Animator animator = GetModelAnimator();
            if (!animator) return;
            // The rate parameter is always set to 1 here and duration is ignored, unlike the game,
            // which sets it so the clip lasts duration seconds.
            animator.SetFloat(playbackRateParam, 1f);
            animator.Play(animationStateName, animator.GetLayerIndex(layerName), 0f);
        }

        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition)
            => PlayAnimation(layerName, animationStateName, playbackRateParam, duration);

        /// <summary>
        /// The state is played at once here, with no crossfade, unlike the game, which blends into
        /// it over crossfadeDuration.
        /// </summary>
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
            => PlayAnimation(layerName, animationStateName, playbackRateParam, duration);
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
        }
    }

    public static class EntityStateCatalog
    {
        static readonly List<Type> stateTypes = new List<Type>();

        public static bool IsRegistered(Type stateType) => stateTypes.Contains(stateType);

        // The stand-in's own: adds a content pack's state type.
        public static void Register(Type stateType)
        {
            if (!stateTypes.Contains(stateType)) stateTypes.Add(stateType);
        }

        public static EntityState InstantiateState(Type stateType) => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);

        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType) => InstantiateState(serializableStateType.stateType);
    }
}
