/*
 * Entity states that take a boss out of play and bring it back, plus a one-shot missile attack.
 * VLLeave, VLBlinkOut and VLFakeDeath each play an exit sequence with hurtboxes off, then the
 * server switches to VLHidden. VLHidden keeps the body invisible, untargetable and still until it
 * exits, and its exit restores the materials that VLMaterialSnapshot saved before any dissolve.
 * VLReappear and VLBlinkIn play an entry sequence and return to the main state. VLFakeDeath stores
 * the animator layer it used in a static field, and VLReappear consumes it through ClearLayer so
 * that pose does not linger. Every invisibility or hurtbox counter that a state raises on entry is
 * lowered on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.VoidRaidCrab;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace VoidlingRework;

/// <summary>
/// Plays the configured EscapeDeath animation and sound, with an optional print dissolve, while the
/// body stays still and cannot be hit, then hands off to VLHidden.
/// </summary>
public class VLLeave : BaseState
{
	private float duration;

	private HurtBoxGroup hurtBoxes;

	/// <summary>
	/// Records whether this state raised the hurtbox counter, so OnExit lowers it only once and
	/// only when it was raised.
	/// </summary>
	private bool hurtOff;

	internal static float Duration()
	{
		try
		{
			// A template EscapeDeath is created only to read its configured fields and is never
			// entered. A thrown exception, a null result or a duration of 0.1 or less all fall
			// back to 4, so a template duration of 3.5 gives 3.5 and 0.05 gives 4.
			if (EntityStateCatalog.InstantiateState(typeof(EscapeDeath)) is EscapeDeath { duration: var seconds } && seconds > 0.1f)
			{
				return seconds;
			}
		}
		catch
		{
		}
		return 4f;
	}

	public override void OnEnter()
	{
		base.OnEnter();
		duration = 4f;
		EscapeDeath escapeDeath = null;
		try
		{
			escapeDeath = EntityStateCatalog.InstantiateState(typeof(EscapeDeath)) as EscapeDeath;
		}
		catch
		{
		}
		Transform modelTransform = GetModelTransform();
		if (modelTransform)
		{
			hurtBoxes = modelTransform.GetComponent<HurtBoxGroup>();
			if (hurtBoxes)
			{
				// This is a shared counter, so several states can hold hurtboxes off at once; each
				// increment must be matched by one decrement.
				hurtBoxes.hurtBoxesDeactivatorCounter++;
				hurtOff = true;
			}
		}
		if (escapeDeath != null)
		{
			if (escapeDeath.duration > 0.1f)
			{
				duration = escapeDeath.duration;
			}
			try
			{
				// Any exception from a missing animation is swallowed, so the state still times
				// out and moves on.
				PlayCrossfade(escapeDeath.animationLayerName, escapeDeath.animationStateName, escapeDeath.animationPlaybackRateParam, duration, 0.1f);
			}
			catch
			{
			}
			Util.PlaySound(escapeDeath.enterSoundString, base.gameObject);
			// Take fails when any renderer has no default material. In that case no print
			// controller is added, so there is never a dissolve without a saved snapshot to undo
			// it.
			if (escapeDeath.addPrintController && modelTransform && VLMaterialSnapshot.Take(modelTransform))
			{
				PrintController printController = modelTransform.gameObject.AddComponent<PrintController>();
				// Registers the controller so that VLMaterialSnapshot.Restore can later disable or
				// destroy it.
				VLMaterialSnapshot.Track(modelTransform, printController);
				printController.printTime = escapeDeath.printDuration;
				printController.enabled = true;
				printController.startingPrintHeight = escapeDeath.startingPrintHeight;
				printController.maxPrintHeight = escapeDeath.maxPrintHeight;
				// With both biases at zero, the dissolve runs only on print height, from the
				// template's starting height to its max height.
				printController.startingPrintBias = 0f;
				printController.maxPrintBias = 0f;
				// The controller stays at its final print after it finishes; only Restore turns it
				// off.
				printController.disableWhenFinished = false;
				printController.printCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
			}
		}
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (base.rigidbodyMotor)
		{
			// The move vector is cleared on every tick, not just on entry, so other input cannot
			// move the body during the animation.
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
		// The state switch happens only where NetworkServer.active is set; this code does not
		// switch states anywhere else.
		if (NetworkServer.active && base.fixedAge >= duration)
		{
			outer.SetNextState(new VLHidden());
		}
	}

	public override void OnExit()
	{
		if (hurtOff && hurtBoxes)
		{
			hurtBoxes.hurtBoxesDeactivatorCounter--;
			hurtOff = false;
		}
		base.OnExit();
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		// Only an interrupt of priority Frozen or higher can replace this state.
		return InterruptPriority.Frozen;
	}
}
/// <summary>
/// Holds the body invisible, without hurtboxes, with its motor disabled and, on the server, with
/// HiddenInvincibility. OnExit undoes all of this.
/// </summary>
public class VLHidden : BaseState
{
	private CharacterModel model;

	private HurtBoxGroup hurtBoxes;

	/// <summary>
	/// Set on entry and cleared on exit, so the undo in OnExit runs only once.
	/// </summary>
	private bool applied;

	private bool barHidden;

	public override void OnEnter()
	{
		base.OnEnter();
		Transform modelTransform = GetModelTransform();
		if (modelTransform)
		{
			model = modelTransform.GetComponent<CharacterModel>();
			hurtBoxes = modelTransform.GetComponent<HurtBoxGroup>();
		}
		applied = true;
		if (model)
		{
			model.invisibilityCount++;
		}
		if (hurtBoxes)
		{
			hurtBoxes.hurtBoxesDeactivatorCounter++;
		}
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
			base.rigidbodyMotor.enabled = false;
		}
		// The buff is added only when absent, so entering this state adds at most one stack.
		if (NetworkServer.active && base.characterBody && !base.characterBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
		{
			base.characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
		}
		UpdateBars();
	}

	private void UpdateBars()
	{
		// Bars are hidden in phase 3 unless StageBuff exists and has exactly 42 stacks. Phase 3
		// with 41 stacks hides them, phase 3 with 42 shows them, and phase 2 always shows them.
		bool hide = VoidlingReworkPlugin.PhaseOf(base.characterBody) == 3 && (!VoidlingReworkPlugin.StageBuff || base.characterBody.GetBuffCount(VoidlingReworkPlugin.StageBuff) != 42);
		// HideBossBars is called only when the decision changes, not on every frame.
		if (hide != barHidden)
		{
			barHidden = hide;
			VoidlingReworkPlugin.HideBossBars(hide);
		}
	}

	public override void Update()
	{
		base.Update();
		if (applied)
		{
			// The phase or buff count can change while hidden, so the decision is checked again on
			// every frame.
			UpdateBars();
		}
	}

	public override void OnExit()
	{
		if (applied)
		{
			applied = false;
			if (model)
			{
				model.invisibilityCount--;
			}
			if (hurtBoxes)
			{
				hurtBoxes.hurtBoxesDeactivatorCounter--;
			}
			if (base.rigidbodyMotor)
			{
				base.rigidbodyMotor.enabled = true;
			}
			// Puts back the default materials that Take saved before a dissolve, if a snapshot
			// exists.
			VLMaterialSnapshot.Restore(GetModelTransform());
			VoidlingReworkPlugin.DarkenIfFinal(base.characterBody);
			if (NetworkServer.active && base.characterBody)
			{
				// Removes every stack, including any stacks not added by this state.
				while (base.characterBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
				{
					base.characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
				}
			}
			if (barHidden)
			{
				barHidden = false;
				VoidlingReworkPlugin.HideBossBars(hide: false);
			}
		}
		base.OnExit();
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		return InterruptPriority.Frozen;
	}
}
/// <summary>
/// Plays the configured SpawnState animation, sound and muzzle effect, then the server returns to
/// the main state after the spawn duration.
/// </summary>
public class VLReappear : BaseState
{
	private float duration;

	internal static float Duration()
	{
		try
		{
			if (EntityStateCatalog.InstantiateState(typeof(SpawnState)) is SpawnState { duration: var seconds } && seconds > 0.1f)
			{
				return seconds;
			}
		}
		catch
		{
		}
		return 4f;
	}

	public override void OnEnter()
	{
		base.OnEnter();
		duration = 4f;
		try
		{
			if (EntityStateCatalog.InstantiateState(typeof(SpawnState)) is SpawnState spawnState)
			{
				if (spawnState.duration > 0.1f)
				{
					duration = spawnState.duration;
				}
				PlayAnimation(spawnState.animationLayerName, spawnState.animationStateName, spawnState.animationPlaybackRateParam, duration);
				// ClearLayer returns true only after it has rebound the animator, which resets
				// playback, so the spawn animation is started a second time.
				if (VLFakeDeath.ClearLayer(GetModelAnimator(), spawnState.animationLayerName))
				{
					PlayAnimation(spawnState.animationLayerName, spawnState.animationStateName, spawnState.animationPlaybackRateParam, duration);
				}
				Util.PlaySound(spawnState.spawnSoundString, base.gameObject);
				if (spawnState.spawnEffectPrefab)
				{
					// With transmit set to false, the effect is shown only on this machine.
					EffectManager.SimpleMuzzleFlash(spawnState.spawnEffectPrefab, base.gameObject, spawnState.spawnMuzzleName, transmit: false);
				}
			}
		}
		catch (Exception ex)
		{
			// The exception is logged, duration keeps 4 or the template value, and the state still
			// times out.
			VoidlingReworkPlugin.Log.LogWarning("Reappear: " + ex.Message);
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (NetworkServer.active && base.fixedAge >= duration)
		{
			outer.SetNextStateToMain();
		}
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		return InterruptPriority.Frozen;
	}
}
/// <summary>
/// Component on the model that stores its default materials and the print controllers added for
/// dissolves, so both can be undone together.
/// </summary>
public class VLMaterialSnapshot : MonoBehaviour
{
	/// <summary>
	/// Holds one material per baseRendererInfos entry, in the same order. Null means no snapshot is
	/// pending.
	/// </summary>
	public Material[] mats;

	public readonly List<PrintController> added = new List<PrintController>();

	internal static bool Take(Transform model)
	{
		CharacterModel characterModel = (model ? model.GetComponent<CharacterModel>() : null);
		if (!characterModel || characterModel.baseRendererInfos == null)
		{
			return false;
		}
		for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
		{
			// A renderer with no default material aborts the whole snapshot and returns false, so
			// the caller skips the dissolve.
			if (characterModel.baseRendererInfos[i].renderer && !characterModel.baseRendererInfos[i].defaultMaterial)
			{
				VoidlingReworkPlugin.Log.LogWarning("The voidling is missing a material; no dissolve this time.");
				return false;
			}
		}
		VLMaterialSnapshot snapshot = model.GetComponent<VLMaterialSnapshot>();
		if (!snapshot)
		{
			snapshot = model.gameObject.AddComponent<VLMaterialSnapshot>();
		}
		// An existing snapshot is never overwritten, so the materials from before the first
		// dissolve stay stored until Restore clears them.
		if (snapshot.mats == null)
		{
			snapshot.mats = (from r in characterModel.baseRendererInfos
				select r.defaultMaterial).ToArray();
		}
		return true;
	}

	internal static void Track(Transform model, PrintController pc)
	{
		VLMaterialSnapshot snapshot = (model ? model.GetComponent<VLMaterialSnapshot>() : null);
		if (snapshot && pc)
		{
			snapshot.added.Add(pc);
		}
	}

	internal static void Restore(Transform model)
	{
		if (!model)
		{
			return;
		}
		CharacterModel characterModel = model.GetComponent<CharacterModel>();
		VLMaterialSnapshot snapshot = model.GetComponent<VLMaterialSnapshot>();
		if (!snapshot || snapshot.mats == null)
		{
			return;
		}
		// Materials are written back only when the counts match. With 5 saved against 6 renderer
		// infos, nothing is written and the controllers are disabled but not destroyed.
		bool complete = characterModel && characterModel.baseRendererInfos != null && snapshot.mats.Length == characterModel.baseRendererInfos.Length;
		if (complete)
		{
			for (int i = 0; i < snapshot.mats.Length; i++)
			{
				if (snapshot.mats[i])
				{
					characterModel.baseRendererInfos[i].defaultMaterial = snapshot.mats[i];
				}
				else
				{
					// A null saved entry leaves that slot unchanged and marks the restore as
					// incomplete, but the other slots are still written.
					complete = false;
				}
			}
		}
		int removed = 0;
		foreach (PrintController item in snapshot.added)
		{
			if (item)
			{
				item.enabled = false;
				if (complete)
				{
					// Controllers are always disabled, but they are destroyed only when every
					// material was restored.
					Object.Destroy(item);
				}
				removed++;
			}
		}
		snapshot.added.Clear();
		// Clearing both fields lets the next Take build a new snapshot.
		snapshot.mats = null;
		VoidlingReworkPlugin.Log.LogInfo("The voidling's own materials are back (" + removed + " dissolve(s) removed" + (complete ? "" : ", some materials were missing") + ").");
	}
}
/// <summary>
/// Hides the body and its hurtboxes at once, plays the blink sound and, on the server, the blink
/// effect at the core position, then after 0.3 s switches to VLHidden.
/// </summary>
public class VLBlinkOut : BaseState
{
	internal const float Duration = 0.3f;

	private CharacterModel model;

	private HurtBoxGroup hurtBoxes;

	private bool applied;

	public override void OnEnter()
	{
		base.OnEnter();
		Transform modelTransform = GetModelTransform();
		if (modelTransform)
		{
			model = modelTransform.GetComponent<CharacterModel>();
			hurtBoxes = modelTransform.GetComponent<HurtBoxGroup>();
		}
		applied = true;
		if (model)
		{
			model.invisibilityCount++;
		}
		if (hurtBoxes)
		{
			hurtBoxes.hurtBoxesDeactivatorCounter++;
		}
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
		Util.PlaySound("Play_voidRaid_snipe_shoot_final", base.gameObject);
		if (NetworkServer.active && base.characterBody)
		{
			VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.BlinkEffect, base.characterBody.corePosition, 75f);
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
		if (NetworkServer.active && base.fixedAge >= Duration)
		{
			outer.SetNextState(new VLHidden());
		}
	}

	public override void OnExit()
	{
		if (applied)
		{
			applied = false;
			if (model)
			{
				model.invisibilityCount--;
			}
			if (hurtBoxes)
			{
				hurtBoxes.hurtBoxesDeactivatorCounter--;
			}
		}
		base.OnExit();
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		return InterruptPriority.Frozen;
	}
}
/// <summary>
/// Plays the blink sound and effect, then after 0.3 s the server returns to the main state.
/// </summary>
public class VLBlinkIn : BaseState
{
	internal const float Duration = 0.3f;

	public override void OnEnter()
	{
		base.OnEnter();
		Util.PlaySound("Play_voidRaid_snipe_shoot_final", base.gameObject);
		if (NetworkServer.active && base.characterBody)
		{
			VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.BlinkEffect, base.characterBody.corePosition, 75f);
		}
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (NetworkServer.active && base.fixedAge >= Duration)
		{
			outer.SetNextStateToMain();
		}
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		return InterruptPriority.Frozen;
	}
}
/// <summary>
/// Plays the configured DeathState animation, sound and effects while hurtboxes are off, then emits
/// the explosion effect and switches to VLHidden.
/// </summary>
public class VLFakeDeath : BaseState
{
	private float duration;

	private HurtBoxGroup hurtBoxes;

	private bool hurtOff;

	private bool barHidden;

	private DeathState template;

	/// <summary>
	/// Static, so it is shared by every instance. It is set when a death animation is tried and is
	/// read and reset by ClearLayer.
	/// </summary>
	private static string usedLayer;

	private static DeathState Template()
	{
		try
		{
			return EntityStateCatalog.InstantiateState(typeof(DeathState)) as DeathState;
		}
		catch
		{
			return null;
		}
	}

	internal static float Duration()
	{
		DeathState deathState = Template();
		if (deathState != null && deathState.duration > 0.1f)
		{
			return deathState.duration;
		}
		return 4f;
	}

	/// <summary>
	/// Reads and resets usedLayer, so each recorded layer is handled once. A null or empty layer,
	/// or one equal to the spawn layer, returns false. A layer with an "Empty" state is switched to
	/// that state and returns false. Otherwise the animator is rebound and true tells the caller to
	/// replay its animation. Exceptions return false.
	/// </summary>
	internal static bool ClearLayer(Animator animator, string spawnLayer)
	{
		string layer = usedLayer;
		usedLayer = null;
		if (!animator || string.IsNullOrEmpty(layer) || layer == spawnLayer)
		{
			return false;
		}
		try
		{
			int layerIndex = animator.GetLayerIndex(layer);
			int emptyState = Animator.StringToHash("Empty");
			if (layerIndex >= 0 && animator.HasState(layerIndex, emptyState))
			{
				animator.Play(emptyState, layerIndex, 0f);
				return false;
			}
			animator.Rebind();
			return true;
		}
		catch
		{
		}
		return false;
	}

	public override void OnEnter()
	{
		base.OnEnter();
		template = Template();
		// Written as a negated comparison, so a NaN duration also falls back to 4.
		duration = ((template == null || !(template.duration > 0.1f)) ? 4f : template.duration);
		Transform modelTransform = GetModelTransform();
		if (modelTransform)
		{
			hurtBoxes = modelTransform.GetComponent<HurtBoxGroup>();
			if (hurtBoxes)
			{
				hurtBoxes.hurtBoxesDeactivatorCounter++;
				hurtOff = true;
			}
		}
		// In phase 3 the boss bars are hidden for the whole fake death, and OnExit shows them
		// again.
		if (VoidlingReworkPlugin.PhaseOf(base.characterBody) == 3)
		{
			barHidden = true;
			VoidlingReworkPlugin.HideBossBars(hide: true);
		}
		try
		{
			if (base.sfxLocator && !string.IsNullOrEmpty(base.sfxLocator.deathSound))
			{
				// The death sound is played only on this machine, at the model's position if there
				// is one.
				PointSoundManager.EmitSoundLocal(base.sfxLocator.deathSound, modelTransform ? modelTransform.position : base.transform.position);
			}
		}
		catch
		{
		}
		if (template != null)
		{
			try
			{
				// The layer is recorded before the crossfade, so it is stored even if playback
				// throws.
				usedLayer = template.animationLayerName;
				PlayCrossfade(template.animationLayerName, template.animationStateName, template.animationPlaybackRateParam, duration, 0.1f);
				VoidlingReworkPlugin.Log.LogInfo("Death animation: " + template.animationLayerName + " / " + template.animationStateName + ", " + duration.ToString("0.0") + "s" + (template.addPrintController ? ", dissolve" : "") + ".");
			}
			catch (Exception ex)
			{
				VoidlingReworkPlugin.Log.LogWarning("Death animation: " + ex.Message);
			}
			try
			{
				if (template.initialEffectPrefab)
				{
					EffectManager.SimpleMuzzleFlash(template.initialEffectPrefab, base.gameObject, template.initialEffectMuzzle, transmit: false);
				}
			}
			catch
			{
			}
			if (template.addPrintController && modelTransform && VLMaterialSnapshot.Take(modelTransform))
			{
				PrintController printController = modelTransform.gameObject.AddComponent<PrintController>();
				VLMaterialSnapshot.Track(modelTransform, printController);
				printController.printTime = template.printDuration;
				printController.enabled = true;
				// Print height is pinned at 99, so this dissolve runs on the template's print bias
				// instead of on height.
				printController.startingPrintHeight = 99f;
				printController.maxPrintHeight = 99f;
				printController.startingPrintBias = template.startingPrintBias;
				printController.maxPrintBias = template.maxPrintBias;
				printController.disableWhenFinished = false;
				printController.printCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
			}
		}
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (base.rigidbodyMotor)
		{
			base.rigidbodyMotor.moveVector = Vector3.zero;
		}
		if (NetworkServer.active && base.fixedAge >= duration)
		{
			try
			{
				if (template != null && template.explosionEffectPrefab)
				{
					// This effect is transmitted to other clients, unlike the initial effect.
					EffectManager.SimpleMuzzleFlash(template.explosionEffectPrefab, base.gameObject, template.explosionEffectMuzzle, transmit: true);
				}
			}
			catch
			{
			}
			outer.SetNextState(new VLHidden());
		}
	}

	public override void OnExit()
	{
		if (hurtOff && hurtBoxes)
		{
			hurtBoxes.hurtBoxesDeactivatorCounter--;
			hurtOff = false;
		}
		if (barHidden)
		{
			barHidden = false;
			VoidlingReworkPlugin.HideBossBars(hide: false);
		}
		base.OnExit();
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		return InterruptPriority.Frozen;
	}
}
/// <summary>
/// Missile barrage. It fires a first wave on entry and more waves at even intervals. While a target
/// is tracked, it also drops bombs at the target's predicted position.
/// </summary>
public class VLDisillusion : BaseState
{
	private float duration;

	private float fireInterval;

	private float fireStopwatch;

	private float bombStopwatch;

	private Predictor predictor;

	private int wavesFired;

	public override void OnEnter()
	{
		base.OnEnter();
		// For example, a base of 6 with attack speed 1.5 gives 4 s. With 4 waves the interval is 1
		// s, so waves fire at about 0, 1, 2 and 3 s. Attack speed is floored at 0.1.
		duration = VoidlingReworkPlugin.DisBaseDuration.Value / Mathf.Max(0.1f, attackSpeedStat);
		// The divisor is floored at 1, which prevents division by zero. A fractional wave setting
		// such as 2.5 shortens the interval but still allows only (int)2.5 = 2 waves.
		fireInterval = duration / Mathf.Max(1f, VoidlingReworkPlugin.DisWaves.Value);
		if (NetworkServer.active)
		{
			CharacterBody target = VoidlingReworkPlugin.PickTarget(base.characterBody);
			if (target)
			{
				// Without a target no predictor is created, so no bombs are fired in this state.
				predictor = new Predictor(base.transform);
				predictor.SetTargetTransform(target.transform);
			}
			FireMissiles();
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (!NetworkServer.active)
		{
			return;
		}
		if (predictor != null)
		{
			predictor.Update();
			bombStopwatch += Time.fixedDeltaTime;
			if (bombStopwatch >= VoidlingReworkPlugin.DisBombInterval.Value && VoidlingReworkPlugin.BombPrefab)
			{
				// Subtracting the interval instead of resetting keeps the leftover time, so the
				// cadence does not drift. At most one bomb fires per tick.
				bombStopwatch -= VoidlingReworkPlugin.DisBombInterval.Value;
				// The target's position is predicted 1 s ahead. If prediction fails, that bomb is
				// skipped but the stopwatch has already been reduced.
				if (predictor.GetPredictedTargetPosition(1f, out var position))
				{
					ProjectileManager.instance.FireProjectile(new FireProjectileInfo
					{
						projectilePrefab = VoidlingReworkPlugin.BombPrefab,
						position = position,
						rotation = Quaternion.identity,
						owner = base.gameObject,
						damage = damageStat * VoidlingReworkPlugin.DisBombDamage.Value,
						force = 0f,
						crit = false
					});
				}
			}
		}
		fireStopwatch += Time.fixedDeltaTime;
		// Waves stop at the configured count even if time remains, because FireMissiles counts the
		// wave fired on entry.
		if (fireStopwatch >= fireInterval && wavesFired < (int)VoidlingReworkPlugin.DisWaves.Value)
		{
			fireStopwatch -= fireInterval;
			FireMissiles();
		}
		if (base.fixedAge > duration)
		{
			outer.SetNextStateToMain();
		}
	}

	private void FireMissiles()
	{
		wavesFired++;
		if (VoidlingReworkPlugin.MissileMuzzle)
		{
			EffectManager.SimpleMuzzleFlash(VoidlingReworkPlugin.MissileMuzzle, base.gameObject, "EyeProjectileCenter", transmit: true);
		}
		if (!VoidlingReworkPlugin.MissilePrefab)
		{
			return;
		}
		Ray aimRay = GetAimRay();
		Transform muzzle = FindModelChild("EyeProjectileCenter");
		Vector3 origin = (muzzle ? muzzle.position : aimRay.origin);
		Quaternion aim = Util.QuaternionSafeLookRotation(aimRay.direction);
		// The missile count is truncated toward zero, so 7.9 fires 7 missiles.
		int count = (int)VoidlingReworkPlugin.DisMissiles.Value;
		for (int i = 0; i < count; i++)
		{
			// A random roll about the forward axis, in whole degrees from 0 to 359, followed by a
			// tilt of up to 20°, places each missile inside a 20° cone around the aim direction.
			Quaternion spread = Quaternion.AngleAxis(Random.Range(0, 360), Vector3.forward) * Quaternion.AngleAxis(Random.Range(0f, 20f), Vector3.left);
			ProjectileManager.instance.FireProjectile(new FireProjectileInfo
			{
				projectilePrefab = VoidlingReworkPlugin.MissilePrefab,
				position = origin,
				rotation = aim * spread,
				owner = base.gameObject,
				damage = damageStat * 0.3f,
				force = 100f,
				crit = Util.CheckRoll(critStat, base.characterBody.master)
			});
		}
		if (VoidlingReworkPlugin.PortalBombMuzzle)
		{
			EffectManager.SimpleMuzzleFlash(VoidlingReworkPlugin.PortalBombMuzzle, base.gameObject, "EyeProjectileCenter", transmit: true);
		}
	}

	public override InterruptPriority GetMinimumInterruptPriority()
	{
		// This state has a lower priority than the Frozen states above, so a Stun interrupt or
		// higher can cut the attack short.
		return InterruptPriority.Stun;
	}
}
