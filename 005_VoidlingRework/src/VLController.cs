/*
 * Runs the voidling boss fight on the server, driving a numeric stage (10 for phase 1, 20–23 for
 * phase 2, 30–32 for phase 3, 40–46 for the later phases) that health thresholds in
 * CheckThresholds advance through the Enter methods. Each FixedUpdate first serves any pending
 * checkpoint jump, then the continuous tickers (singularity, void waves, barrage, final spirals),
 * then a per-stage ticker for the stages that run one. Otherwise it feeds a scheduler that
 * dequeues attacks from a per-stage cycle and hands them to the Weapon or Body state machine. The
 * gap, arm and busy fields pace that scheduler together, and timestamp fields (blinkInAt,
 * interludeAt, p12At, showAt) sequence the hidden transitions between stages. Start must run
 * first, since it finds the components and sets the starting stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using static VoidlingRework.VoidlingReworkPlugin;
using Random = UnityEngine.Random;

namespace VoidlingRework {
	// ==================================================================================
	//  Gameplay - the pattern machine and the attacks
	// ==================================================================================

	public class VLController : MonoBehaviour {
		/// <summary>
		/// phase is read by Start to choose the starting stage and by NoDeath; while hidden is set,
		/// thresholds and the attack scheduler stand still.
		/// </summary>
		public int phase; public int stage; public Arena arena; public GameObject lastAttacker;
		public bool hidden, ultimate;
		public GameObject singularity;
		CharacterBody body; EntityStateMachine weapon, bodyEsm; VLHazards hz;
		/// <summary>
		/// gap is the countdown before the next attack is drawn; arm is a short lockout after an
		/// attack starts, so the state machines have time to leave their main state before Idle is
		/// checked; fogTimer throttles fog-zone registration to once a second.
		/// </summary>
		float gap, arm, fogTimer;
		/// <summary>
		/// Set when an attack starts; the first idle tick afterwards clears it and sets the next
		/// gap.
		/// </summary>
		bool busy;
		/// <summary>
		/// Only the flags Protect itself added, so switching protection off never strips flags the
		/// body already had.
		/// </summary>
		CharacterBody.BodyFlags addedFlags;
		/// <summary>
		/// cycle holds the drawn pattern for the stage; followUps holds attacks queued by another
		/// attack and is served first, with only a 0.1 s gap.
		/// </summary>
		readonly Queue<Atk> cycle = new Queue<Atk>(), followUps = new Queue<Atk>();
		/// <summary>
		/// One-shot override for the next gap; -1 means none.
		/// </summary>
		float pendingGap = -1f;
		/// <summary>
		/// Keyed by bucket number (1, 2, 3) so consecutive draws from one bucket differ.
		/// </summary>
		readonly Dictionary<int, Atk> lastPick = new Dictionary<int, Atk>();
		/// <summary>
		/// Every master here is killed by KillSummons; the three wave lists are capped per kind by
		/// TopUp.
		/// </summary>
		public readonly List<CharacterMaster> summons = new List<CharacterMaster>();
		readonly List<CharacterMaster> waveDevastators = new List<CharacterMaster>();
		readonly List<CharacterMaster> waveJailers = new List<CharacterMaster>();
		readonly List<CharacterMaster> waveReavers = new List<CharacterMaster>();
		/// <summary>
		/// The adds whose deaths advance stages 22 and 42; each is also put in summons.
		/// </summary>
		readonly List<CharacterMaster> adds = new List<CharacterMaster>();
		GenericSkill spinSlot, vacuumSlot, multiSlot;
		/// <summary>
		/// Side attacks layered on a vacuum or spin beam; ClearSide turns them off at the next idle
		/// tick.
		/// </summary>
		bool sideRain, sidePizza;
		float sideRainAcc, sidePizzaTimer;
		float singUntil, singKillTimer;
		/// <summary>
		/// Countdown timers for the five ultimate layers; uStart is when the ultimate began.
		/// </summary>
		float uPizza, uRain, uMaze, uWander, uCrush, uStart;
		/// <summary>
		/// Threshold summons already done in this phase, so each health step summons once.
		/// </summary>
		int summonSteps;
		/// <summary>
		/// Seconds since the last SetStage; TickAdds uses it as a grace period.
		/// </summary>
		float StageAge => Time.time - stageTime;
		float stageTime;
		float finalSpiralTimer;
		int finalSpirals;
		bool addsSpawned;
		bool voidWaves;
		float voidWaveTimer;
		/// <summary>
		/// barrageRate 0 switches the barrage off; otherwise both barrage intervals are divided by
		/// it.
		/// </summary>
		float barrageRate, bRain, bCrush;
		bool mazePizza;
		float mpMaze, mpPizza;
		/// <summary>
		/// p4Step walks 0 to 4 through the phase 9 timeline; the three counters count spawns since
		/// meteorStart so each is launched once.
		/// </summary>
		int p4Step, meteorsFired, mazesFired, spiralsFired;
		/// <summary>
		/// Starting angle and direction shared by one run of spirals, so successive spirals
		/// alternate direction around the same angle.
		/// </summary>
		float spiralA0;
		/// <summary>
		/// seedPending arms the one-time half-health check of stage 46; seedUsed stops it from
		/// firing twice.
		/// </summary>
		bool seedPending, seedUsed;
		float pendingP4 = -1f, pendingP12 = -1f;
		/// <summary>
		/// All of these are Time.time targets; -1 means not scheduled.
		/// </summary>
		float blinkInAt = -1f, interludeAt = -1f, p12At = -1f, showAt = -1f;
		float p4Start = -1f, meteorStart = -1f;
		float spiralSign = 1f;

		/// <summary>
		/// Buckets drawn by Pick for stages 10, 20/23 and 30 onward.
		/// </summary>
		static readonly Atk[] P1 = { Atk.LaserBurst, Atk.SpinBeam, Atk.Vacuum, Atk.Crush, Atk.PortalBeams, Atk.Maze, Atk.Pizza };
		static readonly Atk[] P2 = { Atk.LaserBurst2, Atk.SpinBeam2, Atk.Crush2, Atk.PortalBeams2, Atk.Maze2, Atk.Pizza2, Atk.GiantMeteor, Atk.Spiral, Atk.LaserCircle, Atk.LaserGrid, Atk.GiantLaserPizza };
		static readonly Atk[] P3 = { Atk.LaserBurst3, Atk.Crush3, Atk.PortalBeams3, Atk.Maze3, Atk.GiantMeteor2, Atk.Spiral2, Atk.LaserCircle2, Atk.LaserGrid2, Atk.GiantLaserPizza2, Atk.SafeZone, Atk.QuadMeteors };

		// The ultimate's layers switch on one after another, an intro delay apart
		bool UltLayerOn(int k) {
			// Layer k switches on k intro delays after uStart; with a delay of 2 s, layer 3 starts
			// at 6 s and layer 0 is on at once.
			return Time.time - uStart >= k * UltIntroDelay.Value;
		}

		/// <summary>
		/// The adds are in summons too, so they die here as well.
		/// </summary>
		public void KillSummons() {
			foreach (List<CharacterMaster> list in new[] { summons, waveDevastators, waveJailers, waveReavers }) {
				foreach (CharacterMaster m in list)
					if (m) { try { m.TrueKill(); } catch { } }
				list.Clear();
			}
		}

		void Start() {
			// Finds the two named state machines and the three vanilla skill slots by skill name,
			// and adds a VLHazards if the body has none.
			body                = GetComponent<CharacterBody>();
			weapon              = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
			bodyEsm             = EntityStateMachine.FindByCustomName(gameObject, "Body");
			hz                  = GetComponent<VLHazards>();
			if (!hz) hz         = gameObject.AddComponent<VLHazards>();
			foreach (GenericSkill gs in GetComponents<GenericSkill>()) {
				if (gs.skillName == "VLSpinBeam") spinSlot       = gs;
				else if (gs.skillName == "VLVacuum") vacuumSlot  = gs;
				else if (gs.skillName == "VLMultiBeam") multiSlot = gs;
			}
			arena               = ComputeArena(body);
			gap                 = StartDelay.Value;
			// The phase 9 testing jump: the snipe begins shortly after the fight loads
			if (phase == 3 && CheckpointStartPhase9) {
				CheckpointStartPhase9 = false;
				stage           = 30;
				stageTime       = Time.time;
				NoteStage(40);
				pendingP4       = Time.time + 2.5f;
				Log.LogInfo("Voidling fight: starting at phase 9.");
			} else if (phase == 3 && CheckpointStartPhase12) {
				CheckpointStartPhase12 = false;
				SetStage(44);
				pendingP12      = Time.time + 2.5f;
				Log.LogInfo("Voidling fight: starting just before phase 12.");
			} else SetStage(phase == 1 ? 10 : phase == 2 ? 20 : 30);
			// Phases 2 and 3 start protected; EnterP2S4 and EnterP12 remove the protection.
			if (phase >= 2) Protect(true);
		}

		void Protect(bool on) {
			if (!body) return;
			const CharacterBody.BodyFlags mask = CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.ImmuneToVoidDeath;
			if (on) {
				// Example: if the body already had ImmuneToExecutes, extra holds only
				// ImmuneToVoidDeath, and switching off later leaves ImmuneToExecutes in place.
				CharacterBody.BodyFlags extra = mask & ~body.bodyFlags;
				addedFlags |= extra;
				body.bodyFlags |= mask;
			} else {
				body.bodyFlags &= ~addedFlags;
				addedFlags = 0;
			}
		}

		/// <summary>
		/// True during stages 20–22 of phase 2 and during every phase 3 stage below 45.
		/// </summary>
		public bool NoDeath => (phase == 2 && stage < 23) || (phase == 3 && stage < 45);

		// ---- stage machine ----

		void SetStage(int s) {
			stage               = s;
			stageTime           = Time.time;
			NoteStage(s);
			// The titles read the voidling's own buff count (registered at plugin load) so other mods can see it as well
			try {
				if (StageBuff && body) body.SetBuffCount(StageBuff.buffIndex, s);
			} catch (Exception e) { Log.LogWarning("Stage buff: " + e.Message); }
			Log.LogInfo("Voidling fight: " + StageName(s) + ".");
		}

		// The Halcyon Seed, held by anyone alive on the player team
		static bool Seeded() {
			try {
				ItemDef seed    = RoR2Content.Items.TitanGoldDuringTP;
				return seed && Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs(seed.itemIndex) {
					requiredTeam = TeamIndex.Player, requiresAlive = true, requiresConnected = true
				}) > 0;
			} catch { return false; }
		}

		/// <summary>
		/// Each switch case moves the fight to another stage, so a threshold fires at most once.
		/// Stages 32 and 43 trigger once health is at or below about 1, and stage 46 triggers at
		/// half health only when the seed was armed by EnterP12.
		/// </summary>
		public void CheckThresholds() {
			if (!body || !body.healthComponent || !body.healthComponent.alive || hidden) return;
			HealthComponent hc  = body.healthComponent;
			float hp            = hc.fullHealth;
			if (hp <= 0) return;
			// ---- thresholds ----
			switch (stage) {
				case 20: if (Clamp(hc, 2f / 3f)) EnterP2S2(); break;
				case 21: if (Clamp(hc, 1f / 3f)) EnterP2S3(); break;
				case 30: if (Clamp(hc, 2f / 3f)) EnterP3S2(); break;
				case 31: if (Clamp(hc, 1f / 3f)) EnterP3S3(); break;
				case 32: if (hc.health <= 1.01f) EnterP4(); break;
				case 43: if (hc.health <= 1.01f) EndP11(); break;   // phase 11: dying pulls the voidling into a fake death
				case 46: if (seedPending && !seedUsed && hc.health <= hp * 0.5f) { seedUsed = true; seedPending = false; SeedAurelionite(); } break;
			}
			// ---- threshold summons ----
			if (hidden) return;
			float hpFraction    = hc.health / hp;
			if (phase == 1) {
				// Phase 1 summons at 75 %, 50 % and 25 % health. If a single tick drops health to
				// 45 % with no steps done, the loop runs twice and summons for 75 % and 50 %. The
				// 0.0001 lets an exact fraction count.
				while (summonSteps < 3 && hpFraction <= 1f - 0.25f * (summonSteps + 1) + 0.0001f) {
					summonSteps++; DoSummon(SummonCard, (int)SummonCount.Value, "Void Reavers (" + (100 - 25 * summonSteps) + "% health)");
				}
			} else if (phase == 2) {
				// Phase 2 steps are at 80, 60, 40 and 20 %.
				while (summonSteps < 4 && hpFraction <= 1f - 0.2f * (summonSteps + 1) + 0.0001f) {
					summonSteps++; DoSummon(JailerCard, (int)JailerCount.Value, "Void Jailers (" + (100 - 20 * summonSteps) + "% health)");
				}
			}
		}

		// Keeps health from crossing a fresh-stage boundary before the new pattern is running
		static bool Clamp(HealthComponent hc, float f) {
			// Example: full health 900 and f = 2/3 give a floor of 600; health 550 is raised to
			// 600 and the call returns true; health 600.005 also returns true but is left as it
			// is.
			float floor         = hc.fullHealth * f;
			if (hc.health <= floor + 0.01f) { if (hc.health < floor) hc.Networkhealth = floor; return true; }
			return false;
		}

		void DoSummon(SpawnCard card, int n, string what) {
			try {
				// Disabled by config, with no card, or with a count of zero or less, nothing is
				// summoned.
				if (!ThresholdSummons.Value || !card || n <= 0) return;
				RefreshArena();
				VLLib.Summon(Ctx.For(body), card, n);
				Log.LogInfo("Summoned " + what + ".");
			} catch (Exception e) { Log.LogWarning("Summon: " + e.Message); }
		}

		/// <summary>
		/// NoInlining stops the JIT from folding this method into its callers, so each use stays a
		/// real call to it; its body only logs.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SeedAurelionite() {
			Log.LogInfo("The Halcyon Seed is used: Aurelionite answers.");
		}

		public void RefreshArena() {
			// Recomputes the arena at most every 0.5 s; callers that need a fresh arena set
			// lastArenaRefresh to -100 first.
			if (Time.time - lastArenaRefresh < 0.5f) return;
			lastArenaRefresh      = Time.time;
			arena                 = ComputeArena(body);
		}

		// During explicit attacks the voidling stays where it was found; the teleporting attacks move it themselves
		float lastArenaRefresh       = -100f;
		bool anchored;
		Vector3 anchorPos;
		/// <summary>
		/// While anchored, FixedUpdate pins the body to anchorPos on every tick; the scheduler
		/// clears this at the next idle tick.
		/// </summary>
		void Anchor() {
			anchored = true;
			anchorPos = transform.position;
		}

		bool Idle() {
			// A missing state machine counts as idle.
			return (!weapon || weapon.IsInMainState()) && (!bodyEsm || bodyEsm.IsInMainState());
		}

		void FixedUpdate() {
			// Runs only on the server and only while the body is alive.
			if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
			float dt            = Time.fixedDeltaTime;

			// Pending checkpoint jumps run before anything else
			if (pendingP4 > 0f) { if (Time.time >= pendingP4) { pendingP4 = -1f; EnterP4(); } return; }
			if (pendingP12 > 0f) {
				if (Time.time >= pendingP12) {
					pendingP12 = -1f;
					// The blackout is scheduled through interludeAt, which the hidden branch below
					// serves.
					Interrupt(); BlinkOut();
					// The blackout sits a beat before phase 12 begins
					interludeAt = Time.time + Mathf.Max(0f, P12CheckpointDelay.Value);
				}
				return;
			}
			try { CheckThresholds(); } catch (Exception e) { Log.LogWarning("Thresholds: " + e.Message); }
			// Phase 3 clears the void fog inside the arena
			if (phase == 3 && RemoveP3Fog.Value) {
				// The static arena and its timestamp are refreshed every tick; fog buffs are then
				// cleared from every enemy body inside it.
				P3Arena           = arena;
				P3ArenaTime       = Time.time;
				fogTimer          -= dt;
				if (fogTimer <= 0f) { fogTimer = 1f; RegisterFogZone(); }
				foreach (CharacterBody b in Enemies(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Void, false))
					if (InP3Arena(b)) {
						if (RoR2Content.Buffs.VoidFogMild && b.HasBuff(RoR2Content.Buffs.VoidFogMild)) b.ClearTimedBuffs(RoR2Content.Buffs.VoidFogMild);
						if (RoR2Content.Buffs.VoidFogStrong && b.HasBuff(RoR2Content.Buffs.VoidFogStrong)) b.ClearTimedBuffs(RoR2Content.Buffs.VoidFogStrong);
					}
			}
			if (anchored && !hidden) {
				// Both the rigidbody and the transform are set, and a non-kinematic body has its
				// velocity zeroed so physics cannot drift it between ticks.
				Rigidbody rb  = GetComponent<Rigidbody>();
				if (rb) {
					rb.position = anchorPos;
					if (!rb.isKinematic) rb.velocity = Vector3.zero;
				}
				transform.position = anchorPos;
			}

			try { TickSingularity(dt); } catch (Exception e) { Log.LogWarning("Singularity: " + e.Message); }
			try { TickWaves(dt); TickBarrage(dt); TickFinalSpirals(dt); } catch (Exception e) { Log.LogWarning("Barrage: " + e.Message); }
			try {
				// These stages run their own tickers and return, so they never reach the attack
				// scheduler; an exception there also ends the tick.
				switch (stage) {
					case 21: TickUltimate(dt); return;
					case 22: case 42: TickAdds(); return;
					case 31: TickMazePizza(dt); return;
					case 40: case 41: TickPhase4(dt); return;
				}
			} catch (Exception e) { Log.LogWarning(StageName(stage) + ": " + e); return; }
			if (hidden) {
				if (blinkInAt > 0f && Time.time >= blinkInAt) { blinkInAt = -1f; if (bodyEsm) bodyEsm.SetNextState(new VLBlinkIn()); }
				if (interludeAt > 0f && Time.time >= interludeAt) { interludeAt = -1f; StartBlackout(); }
				if (p12At > 0f && Time.time >= p12At) { p12At = -1f; EnterP12(); }
				// Coming out of hiding restarts the scheduler with a full start delay and the 0.3
				// s arm.
				if (showAt > 0f && Time.time >= showAt) { showAt = -1f; hidden = false; gap = StartDelay.Value; busy = false; arm = 0.3f; }
				return;
			}

			try { TickSide(dt); } catch (Exception e) { Log.LogWarning("Side: " + e.Message); }
			// arm counts down first; only then must both state machines be back in their main
			// state before the gap counts.
			if (arm > 0f) { arm -= dt; return; }
			if (!Idle()) return;
			anchored = false;
			// The attack that just finished loses its anchor and side attacks.
			ClearSide();

			if (busy) {
				busy        = false;
				// pendingGap wins over the follow-up's 0.1 s gap and the stage gap.
				if (pendingGap >= 0f) { gap = pendingGap; pendingGap = -1f; }
				else gap    = followUps.Count > 0 ? 0.1f : GapFor(stage);
			}
			if (gap > 0f) { gap -= dt; return; }

			Atk atk;
			if (followUps.Count > 0) atk = followUps.Dequeue();
			else {
				if (cycle.Count == 0) BuildCycle();
				// An empty cycle right after a build means every attack of the stage is disabled;
				// it retries every second.
				if (cycle.Count == 0) { gap = 1f; return; }       // a bucket wiped by the toggles
				atk = cycle.Dequeue();
			}

			RefreshArena();
			// Even if Execute throws, busy and arm are still set, so the scheduler waits for idle
			// again before the next draw.
			try { Execute(atk); } catch (Exception e) { Log.LogError("Attack " + atk + ": " + e); }
			busy            = true;
			arm             = 0.3f;
		}

		static float GapFor(int s) {
			// Stages 45 and 46 use the final gap; all others use the normal attack gap.
			return s == 45 || s == 46 ? GapFinal.Value : AttackGap.Value;
		}

		// ---- pattern draws ----

		static bool On(Atk a) {
			// Attacks without a config entry count as enabled.
			return !AtkEnabled.TryGetValue(a, out ConfigEntry<bool> c) || c.Value;
		}

		// Draws from a bucket without repeating the last pick, unless the bucket holds only one attack
		void Pick(Atk[] bucket, int key) {
			// Example: with all seven P1 attacks on, Maze the last pick and Crush already queued,
			// the choice is among the other five. If every candidate is already queued, duplicates
			// are allowed again. With a single enabled attack it repeats. A bucket with none
			// enabled adds nothing.
			List<Atk> pool = bucket.Where(On).ToList();
			if (pool.Count == 0) return;
			if (pool.Count > 1 && lastPick.TryGetValue(key, out Atk last)) pool.Remove(last);
			List<Atk> fresh = pool.Where(o => !cycle.Contains(o)).ToList();
			if (fresh.Count > 0) pool = fresh;
			Atk a               = pool[Random.Range(0, pool.Count)];
			lastPick[key]       = a;
			cycle.Enqueue(a);
		}

		void Add(Atk a) {
			if (On(a)) cycle.Enqueue(a);
		}

		/// <summary>
		/// Stages without a case (21, 22, 31, 40–42, 44) build an empty cycle; all but 44 run their
		/// own tickers, and 44 stays hidden.
		/// </summary>
		void BuildCycle() {
			switch (stage) {
				case 10:
					Add(Atk.Disillusion); Add(Atk.Transpose1); Pick(P1, 1); Pick(P1, 1);
					break;

				case 20:
					Add(Atk.Transpose2); Pick(P2, 2); Pick(P2, 2); Pick(P2, 2);
					break;

				case 23:
					Add(Atk.Transpose2); Pick(P2, 2);
					break;

				case 30:
					Add(Atk.Transpose3); Pick(P3, 3); Pick(P3, 3); Pick(P3, 3); Pick(P3, 3); Pick(P3, 3);
					break;

				case 32:
				case 43:
					Add(Atk.Transpose3); Pick(P3, 3); Pick(P3, 3);
					break;

				case 45:
				case 46:
					Add(Atk.Transpose3); Pick(P3, 3); Pick(P3, 3); Pick(P3, 3); Pick(P3, 3); Pick(P3, 3);
					break;
			}
		}

		void Execute(Atk a) {
			switch (a) {
				case Atk.Disillusion:
					if (weapon) weapon.SetState(new VLDisillusion());
					break;
				case Atk.Transpose1:
					if (bodyEsm) bodyEsm.SetState(new VLTranspose { hops = 1, pizzas = 0 });
					break;
				case Atk.Transpose2:
					if (bodyEsm) bodyEsm.SetState(new VLTranspose { hops = 1, pizzas = 1 });
					break;
				case Atk.Transpose3:
					// Stage 3 transposes carry at least one pizza.
					if (bodyEsm) bodyEsm.SetState(new VLTranspose { hops = 1, pizzas = Mathf.Max(1, (int)T3Pizzas.Value) });
					break;
				case Atk.SpinBeam: Anchor(); RunVanilla(spinSlot); break;
				case Atk.Vacuum:   Anchor(); RunVanilla(vacuumSlot); break;
				case Atk.Vacuum2:  Anchor(); RunVanilla(vacuumSlot); sideRain = true; break;
				case Atk.Vacuum3:  Anchor(); RunVanilla(vacuumSlot); sideRain = true; sidePizza = true; break;
				case Atk.SpinBeam2:
					// The teleport runs on the body machine; the queued spin beam starts once both
					// machines are idle again.
					followUps.Enqueue(Atk.SpinBeam);
					if (bodyEsm) bodyEsm.SetState(new VLTeleportCenter());
					break;
				case Atk.SpinBeam3:
					followUps.Enqueue(Atk.SpinBeamPizza);
					if (bodyEsm) bodyEsm.SetState(new VLTeleportCenter());
					break;
				case Atk.SpinBeamPizza: Anchor(); RunVanilla(spinSlot); sidePizza = true; sidePizzaTimer = 0.5f; break;
				case Atk.SuperLaserBurst: {
					float sbLead = SuperLBTimer.Value;
					// A timer effect with lead sbLead is shown at the voidling's feet. The gap
					// leaves out the 0.3 s arm, so with a 3 s lead the queued burst starts about 3
					// s later, as the timer ends.
					FxTimer(body.footPosition, 0f, sbLead, 1);
					followUps.Enqueue(Atk.VanillaLaserBurst);
					pendingGap = Mathf.Max(0f, sbLead - 0.3f);
					break;
				}
				case Atk.VanillaLaserBurst:
					Anchor();
					if (multiSlot) RunVanilla(multiSlot);
					else if (weapon) weapon.SetState(new VLAttack { kind = (int)Atk.LaserBurst });
					break;
				case Atk.LaserBurst: case Atk.LaserBurst2: case Atk.LaserBurst3: case Atk.Singularity: case Atk.NeedleBurst:
					Anchor();
					if (weapon) weapon.SetState(new VLAttack { kind = (int)a });
					break;
				default:
					// The custom attack state reads which attack to run from the enum value cast
					// to int.
					if (weapon) weapon.SetState(new VLAttack { kind = (int)a });
					break;
			}
		}

		void RunVanilla(GenericSkill slot) {
			if (!slot || !slot.skillDef) return;
			// GenericSkill.Reset is invoked by reflection with any failure ignored, then the
			// normal ExecuteIfReady path is tried.
			try { AccessTools.Method(typeof(GenericSkill), "Reset")?.Invoke(slot, null); } catch { }
			bool executed       = false;
			try { executed      = slot.ExecuteIfReady(); } catch { }
			if (executed) return;

			// If the skill did not execute, its activation state is built directly and queued on
			// the state machine the skill names, with the slot attached when the state is a skill
			// state.
			SkillDef sd         = slot.skillDef;
			EntityStateMachine esm = EntityStateMachine.FindByCustomName(gameObject, sd.activationStateMachineName);
			if (!esm) return;
			EntityState next    = EntityStateCatalog.InstantiateState(ref sd.activationState);
			if (next is EntityStates.ISkillState skill) skill.activatorSkillSlot = slot;
			esm.SetNextState(next);
		}

		/// <summary>
		/// Clears every queued or ongoing attack effect and puts the scheduler back to a full
		/// attack gap behind the 0.3 s arm. The body machine is left alone while it is in the spawn
		/// state.
		/// </summary>
		void Interrupt() {
			cycle.Clear(); followUps.Clear();
			pendingGap = -1f;
			ClearSide(); KillSingularity();
			ultimate = false;
			mazePizza = false;
			anchored = false;
			if (weapon && !weapon.IsInMainState()) weapon.SetNextStateToMain();
			if (bodyEsm && !bodyEsm.IsInMainState() && !(bodyEsm.state is EntityStates.VoidRaidCrab.SpawnState)) bodyEsm.SetNextStateToMain();
			busy = false;
			arm = 0.3f;
			gap = AttackGap.Value;
		}

		// ---- fight interruption ----

		void Leave() {
			// Hides the voidling with no scheduled return; a later Reappear or BlinkIn sets
			// showAt.
			hidden = true;
			showAt = -1f;
			if (bodyEsm) bodyEsm.SetNextState(new VLLeave());
		}

		void Reappear(Vector3 foot) {
			try { VoidlingReworkPlugin.Teleport(body, foot); } catch (Exception e) { Log.LogWarning("Reappear teleport: " + e.Message); }
			if (bodyEsm) bodyEsm.SetNextState(new VLReappear());
			// FixedUpdate unhides the voidling 0.2 s after the reappear animation ends.
			showAt              = Time.time + VLReappear.Duration() + 0.2f;
		}

		void BlinkOut() {
			hidden              = true;
			showAt              = -1f;
			blinkInAt           = -1f;
			if (bodyEsm) bodyEsm.SetNextState(new VLBlinkOut());
		}

		/// <summary>
		/// Does not set hidden itself and is used after BlinkOut. FixedUpdate starts the blink-in
		/// state 0.4 s later, and showAt falls 0.2 s after that state's duration.
		/// </summary>
		void BlinkIn(Vector3 foot) {
			try { VoidlingReworkPlugin.Teleport(body, foot); } catch (Exception e) { Log.LogWarning("Blink teleport: " + e.Message); }
			blinkInAt           = Time.time + 0.4f;
			showAt              = blinkInAt + VLBlinkIn.Duration + 0.2f;
		}

		Vector3 ReturnPoint() {
			// Forces a fresh arena, then picks a point on a donut at the far teleport distance
			// around a chosen target, or around the arena centre when there is none.
			lastArenaRefresh = -100f;
			RefreshArena();
			CharacterBody target = PickTarget(body);
			Vector3 center      = target ? target.footPosition : arena.center;
			return PickOnDonut(arena, center, TFarDistance.Value, null);
		}

		void FarTeleport() {
			try {
				Vector3 p       = ReturnPoint();
				FxVanilla(BlinkEffect, body.corePosition, 75f);
				// The anchor is dropped before teleporting so the pinning in FixedUpdate cannot
				// pull the body back.
				anchored = false;
				VoidlingReworkPlugin.Teleport(body, p);
				FxVanilla(BlinkEffect, p, 75f);
				Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
			} catch (Exception e) { Log.LogWarning("Teleport: " + e.Message); }
			// Anchors even when the teleport failed, so the voidling then holds wherever it is.
			Anchor();
		}

		// ---- phase 2 ----

		void EnterP2S2() {
			// SetStage runs before Interrupt, so the ultimate starts under stage 21 and
			// TickUltimate takes over from the scheduler.
			SetStage(21);
			Interrupt();
			BeginUltimate();
		}

		void EnterP2S3() {
			SetStage(22);
			Interrupt();
			BlinkOut();
			adds.Clear(); addsSpawned = false;
			// The adds spawn half a second after the blink-out finishes; TickAdds serves that
			// time.
			addsAt = Time.time + VLBlinkOut.Duration + 0.5f;
		}

		float addsAt = -1f;

		void TickAdds() {
			if (!addsSpawned) {
				if (addsAt > 0f && Time.time >= addsAt) { addsSpawned = true; SpawnAdds(); }
				return;
			}
			// Masters that are gone, bodiless or dead are pruned before the cleared check.
			adds.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
			// A short grace period after the stage begins before an empty list counts as cleared
			if (adds.Count == 0 && StageAge > 3f) {
				if (stage == 42) {
					// Phase 10 moves on to phase 11 after a delay
					if (addsClearedAt < 0f) {
						addsClearedAt = Time.time;
						Log.LogInfo("Phase 10's adds are all dead.");
					}
					// addsClearedAt marks the first tick with no adds; phase 11 starts once the
					// configured delay has passed since then.
					if (Time.time - addsClearedAt >= Mathf.Max(0f, P11Delay.Value)) EnterP11();
				} else EnterP2S4();
			}
		}

		float addsClearedAt = -1f;

		void SpawnAdds() {
			lastArenaRefresh = -100f;
			RefreshArena();
			bool p10            = stage == 42;
			float mult          = p10 ? P3HealthMult.Value : P2HealthMult.Value;
			float frac          = p10 ? P10AddHealthFraction.Value : AddHealthFraction.Value;
			// Example: full health 30000 with a multiplier of 3 and a fraction of 0.1 gives each
			// add 1000 health; the divisor is kept at 0.01 or more.
			float hp            = body.healthComponent.fullHealth / Mathf.Max(0.01f, mult) * frac;
			int each            = p10 ? Mathf.Max(1, Mathf.RoundToInt(P10AddsEach.Value)) : 1;
			CharacterBody target = PickTarget(body);
			Vector3 center      = target ? target.footPosition : arena.center;
			List<Vector3> used  = new List<Vector3>();
			// Even indices spawn a Halcyon Knight and odd ones an Alloy Hunter, so stage 22 gets
			// one of each; placed positions are passed back to PickOnDonut to spread the adds out.
			for (int i = 0; i < each * 2; i++) {       // alternating kinds
				Vector3 pos     = PickOnDonut(arena, center, 45f, used);
				used.Add(pos);
				if (i % 2 == 0) SpawnAdd(HalcyoniteCard, pos, hp, "Voidtouched Halcyon Knight");
				else SpawnAdd(AlloyHunterCard, pos, hp, "Voidtouched Alloy Hunter");
			}
			if (adds.Count == 0) Log.LogWarning("No phase " + (p10 ? "10" : "4") + " adds could be spawned; the voidling comes back.");
		}

		void SpawnAdd(SpawnCard card, Vector3 pos, float hp, string what) {
			if (!card || !DirectorCore.instance) {
				Log.LogWarning("Missing spawn card for " + what + ".");
				return;
			}
			try {
				VLLib.Portal(pos, 12f);
				GameObject obj = null;
				// Staged fallbacks until one placement succeeds
				foreach (DirectorPlacementRule placement in new[] {
					new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, position = pos, minDistance = 0f, maxDistance = 20f },
					new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, position = pos, minDistance = 0f, maxDistance = 150f },
					new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.NearestNode, position = pos },
					new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = pos + Vector3.up * (card.nodeGraphType == RoR2.Navigation.MapNodeGroup.GraphType.Air ? 20f : 2f) }
				}) {
					DirectorSpawnRequest req = new DirectorSpawnRequest(card, placement, RoR2Application.rng) {
						teamIndexOverride = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Void,
						ignoreTeamMemberLimit = true
					};
					obj             = DirectorCore.instance.TrySpawnObject(req);
					if (obj) break;
				}
				CharacterMaster master = obj ? obj.GetComponent<CharacterMaster>() : null;
				if (!master) { Log.LogWarning("Could not spawn " + what + "."); return; }
				if (master.inventory) {
					EquipmentDef eq = VoidEliteEquip;
					if (eq) master.inventory.SetEquipmentIndex(eq.equipmentIndex);
					// Their own copy of the out-of-bounds item
					if (OobItem) master.inventory.GiveItemPermanent(OobItem, 1);
				}
				CharacterBody ab = master.GetBody();
				// A buff whose count carries the add's starting health
				if (ab) ab.SetBuffCount(AddBuff.buffIndex, Mathf.Max(1, Mathf.RoundToInt(hp)));
				// Being in summons too means KillSummons also removes the adds.
				adds.Add(master); summons.Add(master);
				// Join the voidling's boss bar through its combat squad
				try {
					CharacterMaster voidling = body.master;
					// Only the first combat squad that contains the voidling's master gets the
					// add.
					foreach (CombatSquad squad in InstanceTracker.GetInstancesList<CombatSquad>())
						if (squad && voidling && squad.ContainsMember(voidling)) { squad.AddMember(master); break; }
				} catch (Exception e) { Log.LogWarning("Boss bar: " + e.Message); }
				Log.LogInfo("Spawned " + what + " (" + Mathf.RoundToInt(hp) + " health).");
			} catch (Exception e) { Log.LogWarning("Spawn " + what + ": " + e.Message); }
		}

		// ---- phase 2 -> 3 transition ----

		void EnterP2S4() {
			SetStage(23);
			Protect(false);
			BlinkIn(ReturnPoint());
			// The rain fires on the first barrage tick; the first crush waits one intro delay.
			barrageRate = 1f; bRain = 0f; bCrush = UltIntroDelay.Value;
		}

		// ---- phase 3 ----

		void EnterP3S2() {
			SetStage(31);
			Interrupt();
			FarTeleport();
			// Both timers start at zero, so the first maze and pizza fire on the next tick.
			mazePizza = true; mpMaze = 0f; mpPizza = 0f;
		}

		void TickMazePizza(float dt) {
			if (!mazePizza) return;
			if (!anchored) Anchor();
			Ctx c               = Ctx.For(body);
			mpMaze              -= dt;
			if (mpMaze <= 0f) {
				float warn      = Maze3Warn.Value, fire = MazeFire.Value;
				// A new maze set starts only after the previous one's warn and fire time, so sets
				// never overlap.
				mpMaze          = warn + fire;
				VLLib.MazeSet(c, Dir(Random.Range(0f, 360f)), warn, fire, 0f, 3, true);
			}
			mpPizza             -= dt;
			if (mpPizza <= 0f) {
				mpPizza         = Mathf.Max(0.5f, MazePizzaInterval.Value);
				VLLib.PizzaBurst(c, UltStatic, (int)PizzaLines.Value, (int)PizzaCenters.Value);
			}
		}

		void EnterP3S3() {
			SetStage(32);
			Interrupt();
			// The first wave comes on the next tick.
			voidWaves = true; voidWaveTimer = 0f;
			barrageRate = 1f; bRain = 0f; bCrush = UltIntroDelay.Value;
		}

		// Reinforcements arrive until each cap is reached; dead ones are replaced on the next wave
		void TickWaves(float dt) {
			if (!voidWaves || hidden) return;
			voidWaveTimer       -= dt;
			if (voidWaveTimer > 0f) return;
			// Waves come at most every 5 s.
			voidWaveTimer       = Mathf.Max(5f, WaveInterval.Value);
			RefreshArena();
			Ctx c               = Ctx.For(body);
			TopUp(c, waveDevastators, DevastatorCard, (int)WaveDevastators.Value);
			TopUp(c, waveJailers, JailerCard, (int)WaveJailers.Value);
			TopUp(c, waveReavers, SummonCard, (int)WaveReavers.Value);
		}

		void TopUp(Ctx c, List<CharacterMaster> list, SpawnCard card, int cap) {
			list.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
			if (!card || !DirectorCore.instance) return;
			// Spawns until the list reaches the cap; a failed spawn is not counted and is retried
			// on the next wave. A cap of zero or less spawns nothing.
			for (int i = list.Count; i < cap; i++) {
				Vector3 pos     = c.RandomOnDonut(15f);
				VLLib.Portal(pos, 8f);
				try {
					DirectorSpawnRequest req = new DirectorSpawnRequest(card,
						new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, position = pos, minDistance = 0f, maxDistance = 25f },
						RoR2Application.rng) { teamIndexOverride = c.team, ignoreTeamMemberLimit = true };
					GameObject obj  = DirectorCore.instance.TrySpawnObject(req);
					CharacterMaster master = obj ? obj.GetComponent<CharacterMaster>() : null;
					if (master) list.Add(master);
				} catch (Exception e) { Log.LogWarning("Void wave: " + e.Message); }
			}
		}

		// ---- the snipe / phase 4 ----

		void EnterP4() {
			// Stops the waves and kills every summon before the voidling leaves; the counters are
			// reset for the timeline in TickPhase4.
			SetStage(40);
			Interrupt();
			voidWaves = false;
			KillSummons();
			Leave();
			p4Start         = Time.time;
			p4Step          = 0; meteorStart = -1f; meteorsFired = 0; mazesFired = 0; spiralsFired = 0;
		}

		void TickPhase4(float dt) {
			float elapsed   = Time.time - p4Start;
			float interlude = VLLeave.Duration() + Mathf.Max(0f, P4BlackoutDelay.Value);
			// The timeline from p4Start: the leave animation and blackout delay, then the screen
			// effect, then fade-in, message delay, message, fade-out and meteor delay before the
			// meteors begin.
			float snipeAt   = interlude + P4FadeIn.Value + P4MessageDelay.Value + P4MessageTime.Value + P4FadeOut.Value + P4MeteorDelay.Value;

			if (p4Step == 0 && elapsed >= interlude) {
				p4Step      = 1;
				FxScreen(1);
				// Players are protected for the whole screen effect plus half a second.
				ProtectPlayers(P4FadeIn.Value + P4MessageDelay.Value + P4MessageTime.Value + P4FadeOut.Value + 0.5f);
			}
			if (p4Step == 1 && elapsed >= snipeAt) {
				p4Step      = 2;
				meteorStart = Time.time;
				SetStage(41);
				lastArenaRefresh = -100f;
				RefreshArena();
				FxTimer(arena.center, 0f, SurviveTime.Value, 4);
				spiralA0        = Random.Range(0f, 360f);
				spiralSign      = Random.value < 0.5f ? 1f : -1f;
			}

			if (p4Step < 2) return;
			float since     = Time.time - meteorStart;
			float survive   = SurviveTime.Value;

			if (p4Step == 2) {
				Ctx c           = Ctx.For(body);
				float meteorsTime   = P4MeteorTime.Value;
				int meteors     = Mathf.Max(1, (int)P4Meteors.Value);
				// Meteors are spread evenly: 3 meteors over 6 s fire at 0, 2 and 4 s, each told
				// its 2 s slot. The while loop catches up if a tick overshoots.
				float slot      = meteorsTime / meteors;
				while (meteorsFired < meteors && since >= meteorsFired * slot) {
					meteorsFired++;
					VLLib.GiantMeteorAt(c, VLLib.BestSector(c), MeteorRadius.Value * P4MeteorRadiusMult.Value, slot, true);
					Util.PlaySound("Play_voidRaid_snipe_shoot", gameObject);
				}
				float inMaze    = since - meteorsTime;
				float mazeTime  = P4MazeTime.Value;
				if (inMaze >= 0f && inMaze < mazeTime) {
					float warn  = Maze3Warn.Value, fire = MazeFire.Value, cycle = warn + fire;
					// Only maze sets that end inside the maze window are launched: a 10 s window
					// with 4 s sets fires at 0 and 4 s, since a third would end at 12 s.
					while (mazesFired * cycle + cycle <= mazeTime + 0.01f && inMaze >= mazesFired * cycle) {
						mazesFired++;
						VLLib.MazeSet(c, Dir(Random.Range(0f, 360f)), warn, fire, 0f, 3, true);
					}
					float every = Mathf.Max(0.5f, Spiral2Delay.Value);
					float life  = SpiralWarn.Value + SpiralDuration.Value;
					// Spirals likewise launch only if they finish inside the maze window,
					// alternating direction from one to the next.
					while (spiralsFired * every + life <= mazeTime + 0.01f && inMaze >= spiralsFired * every) {
						VLLib.Spiral(c, c.arena.CenterAt(c.arena.groundY), Mathf.Max(1, (int)Spiral2Count.Value), spiralA0,
							spiralsFired % 2 == 0 ? spiralSign : -spiralSign,
							SpiralWarn.Value, SpiralDuration.Value);
						spiralsFired++;
					}
				}
				if (since >= survive) {
					p4Step      = 3;
					Log.LogInfo("Phase 9's timer has run out.");
				}
			}
			// After the timer has run out and the configured delay has passed, phase 10 starts
			// once, because step 4 matches no branch.
			if (p4Step == 3 && since >= survive + Mathf.Max(0f, P10Delay.Value)) {
				p4Step          = 4;
				EnterP10();
			}
		}

		void EnterP10() {
			// Phase 10: a fresh set of adds to clear
			SetStage(42);
			// addsSpawned is set here, so TickAdds skips its delayed spawn and only watches for
			// the adds' deaths.
			adds.Clear(); addsSpawned = true; addsClearedAt = -1f;
			SpawnAdds();
		}

		void EnterP11() {
			// Phase 11: the voidling returns at full health, with the void waves and the barrage
			SetStage(43);
			ApplyStageStats(body, 43);
			// Stats are recalculated before health is refilled, so the refill uses the new full
			// health.
			try { body.RecalculateStats(); body.healthComponent.Networkhealth = body.healthComponent.fullHealth; } catch (Exception e) { Log.LogWarning("Phase 11 health: " + e.Message); }
			Reappear(ReturnPoint());
			voidWaves = true; voidWaveTimer = 0f;
			barrageRate = 1f; bRain = 0f; bCrush = UltIntroDelay.Value;
			Log.LogInfo("Phase 11: " + Mathf.RoundToInt(body.healthComponent.fullHealth) + " health.");
		}

		void EndP11() {
			// End of phase 11: the waves and summons stop and the voidling fakes its death
			SetStage(44);
			Interrupt(); voidWaves = false;
			barrageRate = 0f;
			KillSummons();
			if (hz) hz.Clear();
			// Hidden with no return scheduled; interludeAt hands the next step to StartBlackout
			// through FixedUpdate.
			hidden = true; showAt = -1f; blinkInAt = -1f;
			if (bodyEsm) bodyEsm.SetNextState(new VLFakeDeath());
			interludeAt = Time.time + Mathf.Max(0f, P12BlackoutDelay.Value);
			p12At = -1f;
		}

		void StartBlackout() {
			// The phase 12 blackout: the screen effect with players protected, then the return
			float live = Mathf.Max(0f, P12FadeIn.Value) + Mathf.Max(0f, P12MessageDelay.Value) + Mathf.Max(0.5f, P12MessageTime.Value) + Mathf.Max(0.05f, P12FadeOut.Value);
			FxScreen(2);
			ProtectPlayers(live + 0.5f);
			p12At = Time.time + live + Mathf.Max(0f, P12ReturnDelay.Value);
			Log.LogInfo("Phase 12 blackout.");
		}

		void EnterP12() {
			// With the Halcyon Seed held, the final stage runs with doubled health
			bool seed           = SeedDoublesHealth.Value && Seeded();
			SetStage(seed ? 46 : 45);
			ApplyStageStats(body, stage);
			try { body.RecalculateStats(); body.healthComponent.Networkhealth = body.healthComponent.fullHealth; } catch (Exception e) { Log.LogWarning("Final health: " + e.Message); }
			seedPending         = seed; seedUsed = false;
			Protect(false);
			Reappear(ReturnPoint());
			finalSpiralTimer    = 2f; finalSpirals = 0;
			spiralA0            = Random.Range(0f, 360f);
			spiralSign          = Random.value < 0.5f ? 1f : -1f;
			// The first wave waits for the reappear animation.
			voidWaves           = true; voidWaveTimer = VLReappear.Duration();
			// The final barrage runs at its own rate
			barrageRate         = Mathf.Max(0.1f, FinalBarrageRate.Value);
			// The first crush is scaled by the rate too: an intro delay of 2 s at rate 2 gives 1
			// s.
			bRain               = 0f; bCrush = UltIntroDelay.Value / barrageRate;
			Log.LogInfo("Final battle: " + Mathf.RoundToInt(body.healthComponent.fullHealth) + " health" + (seed ? " (Halcyon Seed: doubled)" : "") + ".");
		}

		void TickFinalSpirals(float dt) {
			// Ticks only while visible in the final stages, so the 2 s first delay counts from the
			// reappearance.
			if (hidden || !P12Spirals.Value || (stage != 45 && stage != 46)) return;
			finalSpiralTimer    -= dt;
			if (finalSpiralTimer > 0f) return;
			finalSpiralTimer    = Mathf.Max(1f, SpiralSecondDelay.Value);
			RefreshArena();
			Ctx c               = Ctx.For(body);
			VLLib.Spiral(c, c.arena.CenterAt(c.arena.groundY), Mathf.Max(1, (int)SpiralCount.Value), spiralA0,
				finalSpirals % 2 == 0 ? spiralSign : -spiralSign, SpiralWarn.Value, SpiralDuration.Value);
			finalSpirals++;
		}

		// The continuous barrage: rains and crushes without the gaps (barrageRate scales the tempo per phase)
		void TickBarrage(float dt) {
			if (barrageRate <= 0f || hidden || (stage != 23 && stage != 32 && stage != 43 && stage != 45 && stage != 46)) return;
			Ctx c               = null;
			bRain               -= dt;
			if (bRain <= 0f) {
				// Example: a rain factor of 2 and a rain rate of 4 at barrage rate 1 fire four
				// shots (indices 0–3) every 0.5 s.
				bRain           = (UltRainFactor.Value / Mathf.Max(0.05f, RainRate.Value)) / barrageRate;
				c               = Ctx.For(body);
				for (int i = 0; i < 4; i++) VLLib.RainShot(c, i);
			}
			bCrush              -= dt;
			if (bCrush <= 0f) {
				// Example: a crush duration of 6 s with 3 crushes, factor 1 and barrage rate 2
				// give a crush every second. The context is built lazily and shared with the rain.
				bCrush          = (CrushDuration.Value / Mathf.Max(1f, CrushCount.Value)) * UltCrushFactor.Value / barrageRate;
				VLLib.CrushMeteor(c ?? Ctx.For(body));
			}
		}

		// ---- ultimate ----

		void BeginUltimate() {
			ultimate            = true;
			followUps.Clear();
			// Every layer timer starts at zero, so each layer fires on the tick it switches on.
			uPizza = 0f; uRain = 0f; uMaze = 0f; uWander = 0f; uCrush = 0f;
			uStart              = Time.time;
			FarTeleport();
			Log.LogInfo("Ultimate started.");
		}

		void TickUltimate(float dt) {
			if (!ultimate) return;
			if (!anchored) Anchor();
			Ctx c               = Ctx.For(body);
			float pizzaEvery    = PizzaDuration.Value / Mathf.Max(1f, PizzaBursts.Value) * UltPizzaFactor.Value;
			if (UltLayerOn(0)) {
				uPizza          -= dt;
				if (uPizza <= 0f) {
					uPizza      = Mathf.Max(0.5f, pizzaEvery);
					VLLib.PizzaBurst(c, VLLib.RotatingPizza(), 3, (int)PizzaCenters.Value);
				}
			}
			if (UltLayerOn(1)) {
				uRain           -= dt;
				if (uRain <= 0f) {
					uRain       = UltRainFactor.Value / Mathf.Max(0.05f, RainRate.Value);
					for (int i = 0; i < 4; i++) VLLib.RainShot(c, i);
				}
			}
			if (UltLayerOn(2)) {
				uMaze           -= dt;
				if (uMaze <= 0f) {
					float warn  = MazeWarn.Value, fire = MazeFire.Value;
					uMaze       = warn + fire + UltMazeDowntime.Value;
					VLLib.MazeSet(c, Dir(Random.Range(0f, 360f)), warn, fire, 0f, 1, true);
				}
			}
			if (UltLayerOn(3)) {
				uWander         -= dt;
				if (uWander <= 0f) {
					uWander     = Mathf.Max(3f, RLDuration.Value);
					// Each laser set lives 1.5 s longer than the interval, so consecutive sets
					// overlap.
					float life  = uWander + 1.5f;
					VLLib.Wander(c, (int)UltRandomLasers.Value, 1.5f, life, RLRadius.Value);
				}
			}
			if (UltLayerOn(4)) {
				uCrush          -= dt;
				if (uCrush <= 0f) {
					uCrush      = CrushDuration.Value / Mathf.Max(1f, CrushCount.Value) * UltCrushFactor.Value;
					VLLib.CrushMeteor(c);
				}
			}
		}

		// ---- side attacks ----

		void ClearSide() {
			sideRain = sidePizza = false;
			sideRainAcc = 0f; sidePizzaTimer = 0f;
		}

		void TickSide(float dt) {
			if (!sideRain && !sidePizza) return;
			Ctx c               = null;
			if (sideRain) {
				// Rain is accumulated fractionally: a rain rate of 2 with a factor of 0.5 adds 1
				// per second and fires one shot each time the total passes a whole unit; the rate
				// floor is 0.05.
				sideRainAcc     += dt * Mathf.Max(0.05f, RainRate.Value * VacRainFactor.Value);
				while (sideRainAcc >= 1f) { sideRainAcc -= 1f; if (c == null) c = Ctx.For(body); VLLib.RainShot(c, 0); }
			}
			if (sidePizza) {
				sidePizzaTimer  -= dt;
				if (sidePizzaTimer <= 0f) {
					sidePizzaTimer = PizzaDuration.Value / Mathf.Max(1f, PizzaBursts.Value);
					if (c == null) c = Ctx.For(body);
					VLLib.PizzaBurst(c, UltStatic, (int)SidePizzaLines.Value, (int)PizzaCenters.Value);
				}
			}
		}

		// ---- Singularity ----

		public void ExtendSingularity(float d) {
			// Replaces any earlier expiry with d seconds from now, and zeroes the burst timer so a
			// burst lands on the next tick.
			singUntil = Time.time + d;
			singKillTimer = 0f;
		}

		void KillSingularity() {
			if (singularity) {
				// Networked objects are destroyed through NetworkServer so clients lose them too;
				// errors are ignored and the reference is always cleared.
				try { if (singularity.GetComponent<NetworkIdentity>()) NetworkServer.Destroy(singularity); else UnityEngine.Object.Destroy(singularity); } catch { }
			}
			singularity = null;
		}

		void TickSingularity(float dt) {
			if (!singularity) return;
			if (Time.time > singUntil) { KillSingularity(); return; }
			Vector3 center      = singularity.transform.position;
			CharacterBody target = null;
			float best          = float.MaxValue;
			// The singularity turns to face the nearest enemy core; directions shorter than 0.1 m
			// are skipped.
			foreach (CharacterBody b in Enemies(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Void, false)) {
				float d         = (b.corePosition - center).sqrMagnitude;
				if (d < best) { best = d; target = b; }
			}
			if (target) {
				Vector3 to      = target.corePosition - center;
				if (to.sqrMagnitude > 0.01f) singularity.transform.rotation = Util.QuaternionSafeLookRotation(to.normalized);
			}
			singKillTimer       -= dt;
			if (singKillTimer <= 0f) {
				// A hazard burst at the core radius every 0.2 s until the singularity expires.
				singKillTimer   = 0.2f;
				if (hz) hz.AddBurst(0f, center, SingCoreRadius.Value, null);
			}
		}
	}
}
