/*
 * Reworks the Treebot character through a BepInEx plugin: a health-based damage and armor passive,
 * new skill numbers and text, and a stacking Convalescence buff that offsets Curse. Awake binds
 * config, builds CharacterBody setters, creates the buff and registers it through a content pack
 * provider, fills the text table, then applies Harmony patches. OnGameLoaded edits skill and
 * projectile assets once the catalogs exist. The static patch methods share the config entries,
 * the buff def and the body index with the plugin instance, and the hit patch hands buff timing to
 * a per-body ConvalescenceController.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using EntityStates.Treebot;
using EntityStates.Treebot.Weapon;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Projectile;
using UnityEngine.AddressableAssets;

#pragma warning disable CS1591
namespace RexEnhancements
{
	[BepInPlugin("com.Mitetix.RexEnhancements", "Rex Enhancements", "1.1.0")]
	public class RexEnhancementsPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Static so the static patch methods and nested classes can log; it is assigned first in
		/// Awake.
		/// </summary>
		internal static BepInEx.Logging.ManualLogSource Log;

		// Configuration
		public static ConfigEntry<float> maxBonusDamage;
		public static ConfigEntry<float> maxBonusArmor;
		public static ConfigEntry<float> brambleVolleyDamage;
		/// <summary>
		/// Written into the skill asset's baseRechargeInterval in OnGameLoaded, so the 0.01 default
		/// gives a near-instant base cooldown.
		/// </summary>
		public static ConfigEntry<float> disperseCooldown;
		public static ConfigEntry<bool> harvestEndlagReduction;
		/// <summary>
		/// Read once in ModifyPrefabs at game load and written onto both syringe projectile
		/// prefabs.
		/// </summary>
		public static ConfigEntry<float> injectProcCoefficient;
		public static ConfigEntry<float> injectDamage;
		public static ConfigEntry<bool> enableNewPassive;
		public static ConfigEntry<bool> enableConvalescenceBuff;

		/// <summary>
		/// Created in SetupBuff; both patches check its buffIndex against None first, so they do
		/// nothing until the catalog has assigned one.
		/// </summary>
		public static BuffDef curseCleanserBuff;

		private const string TreebotBodyPath = "RoR2/Base/Treebot/TreebotBody.prefab";
		private const string KeywordToken = "KEYWORD_CONVALESCENCE";
		private const string TreebotNameToken = "TREEBOT_BODY_NAME";

		/// <summary>
		/// Token-to-text table filled by BuildLanguage; LanguagePrefix answers from it before the
		/// game's own lookup runs.
		/// </summary>
		internal static readonly Dictionary<string, string> LanguageOverrides = new Dictionary<string, string>();
		/// <summary>
		/// Only skill defs whose description token is in this set get the Convalescence keyword in
		/// AddKeyword.
		/// </summary>
		private static readonly HashSet<string> ConvalescenceSkillTokens = new HashSet<string>
		{
			"TREEBOT_SECONDARY_DESCRIPTION",
			"TREEBOT_SECONDARY_ALT1_DESCRIPTION",
			"TREEBOT_SPECIAL_DESCRIPTION",
			"TREEBOT_SPECIAL_ALT1_DESCRIPTION"
		};

		// Reflection delegates
		private static Action<CharacterBody, float> setDamage;
		private static Action<CharacterBody, float> setArmor;
		private static Action<CharacterBody, float> setMaxHealth;
		private static Action<CharacterBody, float> setCursePenalty;

		/// <summary>
		/// Stays None until OnGameLoaded finds the body; IsRex falls back to the name token while
		/// it is None.
		/// </summary>
		private static BodyIndex treebotBodyIndex = BodyIndex.None;

		private Harmony harmony;

		private void Awake()
		{
			Log = Logger;

			// Configuration
			enableNewPassive = Config.Bind("Passive", "Enable New Passive", true, "If true, grants a new passive which increases armor and damage based on missing health");
			maxBonusDamage = Config.Bind("Passive", "Max Bonus Damage", 4f, "Maximum percentage damage increase granted when at minimum health");
			maxBonusArmor = Config.Bind("Passive", "Max Bonus Armor", 50f, "Maximum armor increase granted when at minimum health");
			
			harvestEndlagReduction = Config.Bind("Existing Skills", "Enable Faster Harvest", true, "If true, halves the endlag of DIRECTIVE: HARVEST");
			injectProcCoefficient = Config.Bind("Existing Skills", "DIRECTIVE - Inject Proc Coefficient", 0.8f, "Proc coefficient for DIRECTIVE: INJECT");
			brambleVolleyDamage = Config.Bind("Skills - Utility", "Bramble Volley Damage", 40f, "Damage coefficient for Bramble Volley");
			disperseCooldown = Config.Bind("Skills - Utility", "Directive Disperse Cooldown", 0.01f, "Base cooldown in seconds for Directive: DISPERSE");
			injectDamage = Config.Bind("Existing Skills", "DIRECTIVE - Inject Damage", 0.8f, "Damage coefficient for DIRECTIVE: INJECT");

			enableConvalescenceBuff = Config.Bind("Existing Skills", "Enable Convalescence Buff", true, "If true, specific abilities grant the Convalescence buff which temporarily reduce Curse");

			// Setters are built before any patch is applied, because RecalculateStatsPostfix calls
			// them.
			setDamage = MakeSetter("damage");
			setArmor = MakeSetter("armor");
			setMaxHealth = MakeSetter("maxHealth");
			setCursePenalty = MakeSetter("cursePenalty");

			// The buff must exist before the provider loads, since LoadStaticContentAsync adds
			// curseCleanserBuff to the pack.
			SetupBuff();
			ContentManager.collectContentPackProviders += add => { add(new RexContentPackProvider()); };

			// Runs after the config is bound because the texts embed config values; they are built
			// once, so later config edits do not change them.
			BuildLanguage();

			harmony = new Harmony("com.Mitetix.RexEnhancements");
			
			// Apply Patches
			Patch(AccessTools.Method(typeof(Language), "GetLocalizedStringByToken", new Type[]{ typeof(string) }), prefix: "LanguagePrefix");
			Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: "RecalculateStatsPostfix");
			Patch(AccessTools.Method(typeof(TreebotFireFruitSeed), "OnEnter"), prefix: "FireFruitSeedPrefix");
			Patch(AccessTools.Method(typeof(FireSyringe), "OnEnter"), prefix: "FireSyringePrefix");
			Patch(AccessTools.Method(typeof(FirePlantSonicBoom), "OnEnter"), prefix: "FirePlantSonicBoomPrefix");
			Patch(AccessTools.Method(typeof(GlobalEventManager), "OnHitEnemy", new Type[]{ typeof(DamageInfo), typeof(GameObject) }), postfix: "OnHitEnemyPostfix");

			RoR2Application.onLoad += OnGameLoaded;
		}

		private void OnDestroy()
		{
			// Removes only patches registered under this instance's id.
			if (harmony != null) harmony.UnpatchAll(harmony.Id);
			RoR2Application.onLoad -= OnGameLoaded;
		}

		/// <summary>
		/// Turns the prefix and postfix names into static methods on this class. A missing target
		/// or a failed patch is logged rather than thrown, so the remaining patches still apply.
		/// </summary>
		private void Patch(MethodInfo target, string prefix = null, string postfix = null)
		{
			if (target == null) { Log.LogError($"Patch target not found for {prefix ?? postfix}"); return; }
			try { harmony.Patch(target, prefix: prefix != null ? new HarmonyMethod(typeof(RexEnhancementsPlugin), prefix) : null, postfix: postfix != null ? new HarmonyMethod(typeof(RexEnhancementsPlugin), postfix) : null); }
			catch (Exception e) { Log.LogError($"Failed to patch {target.DeclaringType}.{target.Name}: {e}"); }
		}

		/// <summary>
		/// Tries a direct open delegate for speed and falls back to reflective Invoke on each call
		/// if CreateDelegate fails. A missing setter yields a no-op, so callers never throw.
		/// </summary>
		private static Action<CharacterBody, float> MakeSetter(string property)
		{
			var setter = AccessTools.PropertySetter(typeof(CharacterBody), property);
			if (setter == null) { Log.LogError($"CharacterBody.{property} setter not found."); return (b, v) => {}; }
			try { return (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setter); }
			catch { return (b, v) => setter.Invoke(b, new object[] { v }); }
		}

		private void SetupBuff()
		{
			curseCleanserBuff = ScriptableObject.CreateInstance<BuffDef>();
			curseCleanserBuff.name = "Convalescence";
			// Stacking is required: stack count drives both the curse reduction and the
			// remaining-time bands.
			curseCleanserBuff.canStack = true;
			curseCleanserBuff.isDebuff = false;
			curseCleanserBuff.isHidden = false;
			curseCleanserBuff.iconSprite = LoadSpriteFromManifest("Convalescence.png");
		}

		private Sprite LoadSpriteFromManifest(string fileName)
		{
			try
			{
				// The resource name is the namespace prefix plus the file name; a missing resource
				// gives a null sprite and an icon-less buff.
				using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RexEnhancements." + fileName))
				{
					if (stream == null) return null;
					byte[] data = new byte[stream.Length];
					stream.Read(data, 0, data.Length);
					// Placeholder size; LoadImage replaces the texture contents with the decoded
					// image's size.
					var tex = new Texture2D(2, 2);
					// Use reflection so we don't require an ImageConversionModule assembly reference in the build.
					var imageCvType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
					var loadImage = imageCvType != null ? imageCvType.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) }) : null;
					if (loadImage == null) { Log.LogWarning("ImageConversion.LoadImage not found; buff icon unavailable."); return null; }
					loadImage.Invoke(null, new object[] { tex, data });
					// The rect spans the whole decoded texture, with the pivot at its centre.
					return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
				}
			}
			catch (Exception e) { Log.LogError(e); return null; }
		}

		/// <summary>
		/// Carries just the one buff. GenerateContentPackAsync copies it into the output pack, and
		/// each step reports full progress at once.
		/// </summary>
		private class RexContentPackProvider : IContentPackProvider
		{
			private readonly ContentPack contentPack = new ContentPack();
			public string identifier => "com.Mitetix.RexEnhancements";
			public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
			{
				try
				{
					var prop = AccessTools.Property(typeof(ContentPack), "identifier");
					// A failure only logs a warning; the buff is still added below.
					if (prop != null) prop.SetValue(contentPack, identifier, null);
				}
				catch (Exception e) { Log.LogWarning($"Could not set content pack identifier: {e.Message}"); }
				contentPack.buffDefs.Add(new[] { curseCleanserBuff });
				args.ReportProgress(1f);
				yield break;
			}
			public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(contentPack, args.output); args.ReportProgress(1f); yield break; }
			public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
		}

		private void OnGameLoaded()
		{
			treebotBodyIndex = BodyCatalog.FindBodyIndex("TreebotBody");

			try
			{
				// WaitForCompletion blocks until the asset is loaded.
				var disperse = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Treebot/TreebotBodySonicBoom.asset").WaitForCompletion();
				if (disperse) disperse.baseRechargeInterval = disperseCooldown.Value;
				else Log.LogWarning("DIRECTIVE: DISPERSE skill not found.");
			}
			catch (Exception e) { Log.LogError(e); }

			// Each edit sits in its own try block so a failure in one does not skip the others.
			try { ModifyPrefabs(); }
			catch (Exception e) { Log.LogError(e); }

			try
			{
				var body = Addressables.LoadAssetAsync<GameObject>(TreebotBodyPath).WaitForCompletion();
				var skillLocator = body ? body.GetComponent<SkillLocator>() : null;
				if (!skillLocator) { Log.LogWarning("REX SkillLocator not found."); return; }

				// Clearing the keyword hides the old passive's keyword panel while the new passive
				// text is shown.
				if (enableNewPassive.Value) skillLocator.passiveSkill.keywordToken = string.Empty;
				if (enableConvalescenceBuff.Value) { AddKeyword(skillLocator.secondary); AddKeyword(skillLocator.special); }
			}
			catch (Exception e) { Log.LogError(e); }
		}

		/// <summary>
		/// Treats a null keyword array as empty and appends the keyword only when it is absent, so
		/// repeated calls never duplicate it.
		/// </summary>
		private static void AddKeyword(GenericSkill slot)
		{
			if (!slot) return;
			var family = slot.skillFamily;
			if (!family || family.variants == null) return;
			foreach (var variant in family.variants)
			{
				var skillDef = variant.skillDef;
				if (!skillDef || !ConvalescenceSkillTokens.Contains(skillDef.skillDescriptionToken)) continue;
				var keywords = skillDef.keywordTokens ?? new string[0];
				if (!keywords.Contains(KeywordToken)) skillDef.keywordTokens = keywords.Concat(new[] { KeywordToken }).ToArray();
			}
		}

		private static void ModifyPrefabs()
		{
			foreach (var path in new[] { "RoR2/Base/Treebot/SyringeProjectile.prefab", "RoR2/Base/Treebot/SyringeProjectileHealing.prefab" })
			{
				var prefab = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
				var controller = prefab ? prefab.GetComponent<ProjectileController>() : null;
				if (controller) controller.procCoefficient = injectProcCoefficient.Value;
				else Log.LogWarning($"Projectile not found: {path}");
			}
		}

		/// <summary>
		/// Coefficients are shown as percentages, so injectDamage 0.8 reads "3x80%",
		/// brambleVolleyDamage 40 reads "4000%" and maxBonusDamage 4 reads "+400%".
		/// </summary>
		private static void BuildLanguage()
		{
			LanguageOverrides["TREEBOT_PRIMARY_DESCRIPTION"] = $"Fire 3 syringes for <style=cIsDamage>3x{injectDamage.Value * 100f}% damage</style>. The last syringe <style=cIsDamage>Weakens</style> and <style=cIsHealing>heals for 60% of damage dealt</style>.";
			LanguageOverrides["TREEBOT_UTILITY_ALT1_DESCRIPTION"] = $"<style=cIsHealth>20% HP</style>. Fire a <style=cIsUtility>Sonic Boom</style> that damages enemies for <style=cIsDamage>{brambleVolleyDamage.Value * 100f}% damage</style>. <style=cIsHealing>Heals for every target hit</style>.";

			if (enableNewPassive.Value)
			{
				LanguageOverrides["TREEBOT_PASSIVE_NAME"] = "Adaptive Plating";
				LanguageOverrides["TREEBOT_PASSIVE_DESCRIPTION"] = $"Gain up to <style=cIsUtility>{maxBonusArmor.Value} armor</style> and deal up to <style=cIsDamage>+{maxBonusDamage.Value * 100f}% damage</style> based on your <style=cIsHealth>missing health</style>.";
			}
			else
			{
				LanguageOverrides["TREEBOT_PASSIVE_NAME"] = "Natural Toxins";
				LanguageOverrides["TREEBOT_PASSIVE_DESCRIPTION"] = "Certain attacks <style=cIsDamage>Weaken</style> enemies hit, reducing their movement speed, armor, and damage.";
			}

			LanguageOverrides["TREEBOT_SPECIAL_DESCRIPTION"] = "<style=cIsHealth>25% HP</style>. Fire a flower that <style=cIsDamage>roots</style> for <style=cIsDamage>200% damage</style>. <style=cIsHealing>Heals for every target hit</style>." + (enableConvalescenceBuff.Value ? " <style=cIsUtility>Direct hits grant Convalescence.</style>" : string.Empty);
			LanguageOverrides["TREEBOT_SPECIAL_ALT1_DESCRIPTION"] = "Fire a bolt that deals <style=cIsDamage>330% damage</style> and <style=cIsDamage>injects</style> an enemy. On death, drop multiple <style=cIsHealing>healing fruits</style> that heal for <style=cIsHealing>25% HP</style>." + (enableConvalescenceBuff.Value ? " <style=cIsUtility>Direct hits grant Convalescence.</style>" : string.Empty);

			LanguageOverrides["TREEBOT_SECONDARY_ALT1_DESCRIPTION"] = "Launch a series of seed bullets into the sky, raining down for <style=cIsDamage>450% damage per second</style>." + (enableConvalescenceBuff.Value ? " <style=cIsUtility>Every 4 hits grants Convalescence.</style>" : string.Empty);
			LanguageOverrides["TREEBOT_SECONDARY_DESCRIPTION"] = "<style=cIsHealth>15% HP</style>. Launch a mortar into the sky for <style=cIsDamage>450% damage</style>." + (enableConvalescenceBuff.Value ? " <style=cIsUtility>Each hit grants Convalescence.</style>" : string.Empty);

			if (enableConvalescenceBuff.Value)
				LanguageOverrides[KeywordToken] = "<style=cKeywordName>Convalescence</style><style=cSub>Reduces current <style=cIsHealth>Curse</style> by 15% per stack. Higher stacks have shorter durations.</style>";
		}

		// ---- Harmony patches ----

		private static bool LanguagePrefix(string token, ref string __result)
		{
			// Returning false skips the original lookup and keeps the override as the result;
			// unknown or null tokens fall through to it.
			if (token != null && LanguageOverrides.TryGetValue(token, out var v)) { __result = v; return false; }
			return true;
		}

		private static bool IsRex(CharacterBody body)
		{
			if (!body) return false;
			if (treebotBodyIndex != BodyIndex.None) return body.bodyIndex == treebotBodyIndex;
			return body.baseNameToken == TreebotNameToken;
		}

		/// <summary>
		/// Runs after the game has computed stats, so it scales the finished values. Any exception
		/// is logged so stat recalculation is never interrupted.
		/// </summary>
		private static void RecalculateStatsPostfix(CharacterBody __instance)
		{
			try
			{
				var body = __instance;
				if (!IsRex(body)) return;
				var hc = body.healthComponent;
				if (!hc) return;

				// Passive
				if (enableNewPassive.Value && hc.fullHealth > 0f)
				{
					// Clamp01 keeps the bonus between zero and the maximum even if health exceeds
					// full. At 25/100 health the fraction is 0.25, so with the defaults damage is
					// multiplied by 1 + 4×0.75 = 4 and armor gains 50×0.75 = 37.5.
					float healthFraction = Mathf.Clamp01(hc.health / hc.fullHealth);
					setDamage(body, body.damage * (1f + maxBonusDamage.Value * (1f - healthFraction)));
					setArmor(body, body.armor + maxBonusArmor.Value * (1f - healthFraction));
				}

				// Convalescence: health lost to curse is scaled by 0.85 ^ stacks,
				// then maxHealth and cursePenalty are recomputed from it.
				if (!enableConvalescenceBuff.Value || !curseCleanserBuff || curseCleanserBuff.buffIndex == BuffIndex.None) return;
				int count = body.GetBuffCount(curseCleanserBuff);
				// A penalty of 1 or less means no curse, so there is nothing to reduce.
				if (count <= 0 || body.cursePenalty <= 1f) return;
				float basePenalty = body.cursePenalty;
				// Rebuilds the uncursed max health. For example, maxHealth 50 and penalty 2 give
				// baseMax 100 and curseHealth 50; with 2 stacks reducedCurse is 50×0.7225 =
				// 36.125, newMax is 63.875 and the new penalty is 100/63.875 ≈ 1.566.
				float baseMax = body.maxHealth * basePenalty;
				float curseHealth = baseMax - body.maxHealth;
				float reducedCurse = curseHealth * Mathf.Pow(0.85f, count);
				float newMax = baseMax - reducedCurse;
				setMaxHealth(body, newMax);
				setCursePenalty(body, baseMax / newMax);
			}
			catch (Exception e) { Log.LogError(e); }
		}

		private static void FireFruitSeedPrefix(TreebotFireFruitSeed __instance)
		{
			// Setting baseDuration in a prefix means the original OnEnter already uses 0.5.
			if (harvestEndlagReduction.Value) __instance.baseDuration = 0.5f;
		}

		/// <summary>
		/// Each prefix sets the static coefficient before every OnEnter, so the config value
		/// applies to each firing.
		/// </summary>
		private static void FireSyringePrefix() { FireSyringe.damageCoefficient = injectDamage.Value; }
		private static void FirePlantSonicBoomPrefix() { FirePlantSonicBoom.damageCoefficient = brambleVolleyDamage.Value; }

		private static void OnHitEnemyPostfix(DamageInfo damageInfo)
		{
			try
			{
				// Only the server grants stacks; the controller's countdown also runs only on the
				// server.
				if (!enableConvalescenceBuff.Value || !NetworkServer.active || damageInfo == null) return;
				if (!curseCleanserBuff || curseCleanserBuff.buffIndex == BuffIndex.None) return;
				if (!damageInfo.attacker || !damageInfo.inflictor) return;
				var attacker = damageInfo.attacker.GetComponent<CharacterBody>();
				if (!IsRex(attacker)) return;

				string inflictorName = damageInfo.inflictor.name;
				bool grant = false;

				// The "TreebotMortar2" test must come before the plain "TreebotMortar" branch,
				// because that name also contains "TreebotMortar".
				if (inflictorName.Contains("TreebotFruitSeed") ||
				    inflictorName.Contains("TreebotMortar2") ||
				    inflictorName.Contains("TreebotFlower")) grant = true;
				else if (inflictorName.Contains("TreebotMortar"))
				{
					var tracker = attacker.GetComponent<MortarHitTracker>();
					if (!tracker) tracker = attacker.gameObject.AddComponent<MortarHitTracker>();
					// The per-body counter grants on the fourth mortar hit and then resets to 0.
					if (++tracker.hits >= 4) { grant = true; tracker.hits = 0; }
				}

				if (!grant) return;

				var ctrl = attacker.GetComponent<ConvalescenceController>();
				// buffDef is set only when the controller is first added, because a later AddStack
				// needs it.
				if (!ctrl) { ctrl = attacker.gameObject.AddComponent<ConvalescenceController>(); ctrl.buffDef = curseCleanserBuff; }
				ctrl.AddStack();
			}
			catch (Exception e) { Log.LogError(e); }
		}

		public class MortarHitTracker : MonoBehaviour { public int hits; }

		/// <summary>
		/// Converts grants into a shared remaining time and derives the stack count from it each
		/// tick. It removes all stacks and destroys itself when the time runs out, so the next
		/// grant starts a fresh controller.
		/// </summary>
		public class ConvalescenceController : MonoBehaviour
		{
			public CharacterBody body;
			public BuffDef buffDef;
			public float remainingTime;

			/// <summary>
			/// Runs during AddComponent, before buffDef is assigned, which is why the postfix sets
			/// buffDef right after adding the controller.
			/// </summary>
			private void Awake() => body = GetComponent<CharacterBody>();

			public void AddStack()
			{
				if (!body || !buffDef) return;
				int stacks = body.GetBuffCount(buffDef);
				// Later grants add less time: at 0 stacks 9 s, at 1 stack 9×0.815 = 7.335 s.
				remainingTime += 9f * Mathf.Pow(0.815f, stacks);
				UpdateBuffStacks();
			}

			private void FixedUpdate()
			{
				if (!NetworkServer.active || remainingTime <= 0f) return;
				remainingTime -= Time.fixedDeltaTime;
				if (remainingTime <= 0f) { remainingTime = 0f; ClearBuffs(); Destroy(this); }
				else UpdateBuffStacks();
			}

			private void UpdateBuffStacks()
			{
				if (!body || !buffDef) return;
				int target = GetStacksForTime(remainingTime);
				int cur = body.GetBuffCount(buffDef);
				while (cur < target) { body.AddBuff(buffDef); cur++; }
				while (cur > target) { body.RemoveBuff(buffDef); cur--; }
			}

			private void ClearBuffs()
			{
				if (!body || !buffDef) return;
				for (int n = body.GetBuffCount(buffDef); n > 0; n--) body.RemoveBuff(buffDef);
			}

			/// <summary>
			/// The stack bands are 10 s, then 8.15 s, 6.64 s and so on, giving totals of 10, 18.15
			/// and 24.79. For example, t = 9 gives 1 stack and t = 16.335 gives 2.
			/// </summary>
			public static int GetStacksForTime(float t)
			{
				if (t <= 0f) return 0;
				int stacks = 0; float total = 0f; float dur = 10f;
				// The band totals converge near 10/0.185 ≈ 54.05 s, so the cap of 101 stacks ends
				// the loop for any larger t.
				while (t > total) { stacks++; total += dur; dur *= 0.815f; if (stacks > 100) break; }
				return stacks;
			}
		}
	}
}
