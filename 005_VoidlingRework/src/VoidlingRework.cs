/*
 * Shows full-screen timed text overlays and runs timed area hazards on the server. VLScreen builds
 * its own overlay canvas with a black backdrop and centered text, fades both on unscaled time, and
 * destroys itself when done; the static current field lets a new message replace the old one.
 * VLHazards keeps a list of scheduled bursts and laser sweeps on its own fixed-step clock. Each
 * tick it tests the body's enemies against every active hazard and deals heavy damage, at most
 * once per target per half second per hazard.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VoidlingRework
{
	public class VLScreen : MonoBehaviour
	{
		// One message at a time: the latest takes the screen.
		static VLScreen current;
		Image black;
		TextMeshProUGUI label;
		bool fontSet;
		float age;
		bool startBlack;
		float fadeIn, hold, message, fadeOut;
		Color color;
		/// <summary>
		/// Durations are clamped so Update never divides by zero: message is at least 0.5s and
		/// fadeOut at least 0.05s. The very high sorting order draws this canvas above canvases
		/// with lower orders.
		/// </summary>
		public static void Show(string text, Color color, bool startBlack, float fadeIn, float hold, float message, float fadeOut, float sizeMult = 1f)
		{
			try
			{
				if (current) Destroy(current.gameObject);
				var go = new GameObject("VLScreenMessage");
				DontDestroyOnLoad(go);
				var canvas = go.AddComponent<Canvas>();
				canvas.renderMode = RenderMode.ScreenSpaceOverlay;
				canvas.sortingOrder = 30000;
				var scaler = go.AddComponent<CanvasScaler>();
				scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
				scaler.referenceResolution = new Vector2(1920, 1080);
				scaler.matchWidthOrHeight = 1f;
				var sm = go.AddComponent<VLScreen>();
				sm.startBlack = startBlack;
				sm.fadeIn = Mathf.Max(0f, fadeIn);
				sm.hold = Mathf.Max(0f, hold);
				sm.message = Mathf.Max(0.5f, message);
				sm.fadeOut = Mathf.Max(0.05f, fadeOut);
				sm.color = color;
				var blackGo = new GameObject("Black");
				blackGo.transform.SetParent(go.transform, false);
				sm.black = blackGo.AddComponent<Image>();
				sm.black.color = new Color(0f, 0f, 0f, startBlack ? 1f : 0f);
				sm.black.raycastTarget = false;
				var brt = sm.black.rectTransform;
				brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
				// The 50-unit outset pushes the black image past every screen edge so no border
				// shows.
				brt.offsetMin = new Vector2(-50, -50); brt.offsetMax = new Vector2(50, 50);
				var textGo = new GameObject("Text");
				textGo.transform.SetParent(go.transform, false);
				sm.label = textGo.AddComponent<TextMeshProUGUI>();
				sm.label.text = text ?? string.Empty;
				sm.label.alignment = TextAlignmentOptions.Center;
				// The configured font size is multiplied by sizeMult, which is floored at 0.1.
				sm.label.fontSize = VoidlingReworkPlugin.MessageFontSize.Value * Mathf.Max(0.1f, sizeMult);
				sm.label.enableWordWrapping = true;
				sm.label.raycastTarget = false;
				// The text starts fully transparent; Update alone raises its alpha.
				sm.label.color = new Color(color.r, color.g, color.b, 0f);
				var trt = sm.label.rectTransform;
				trt.anchorMin = new Vector2(0.05f, 0.2f); trt.anchorMax = new Vector2(0.95f, 0.8f);
				trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
				sm.TrySetFont();
				current = sm;
			}
			catch (Exception e) { VoidlingReworkPlugin.Log.LogWarning("Screen message: " + e.Message); }
		}
		/// <summary>
		/// Copies the font and material from the first ChatBox that has one, so the text matches
		/// the game's chat. Update keeps retrying until this succeeds.
		/// </summary>
		void TrySetFont()
		{
			if (fontSet || !label) return;
			try
			{
				foreach (var cb in FindObjectsOfType<ChatBox>())
				{
					var src = cb && cb.messagesText ? cb.messagesText.textComponent : null;
					if (src && src.font) { label.font = src.font; if (src.fontSharedMaterial) label.fontSharedMaterial = src.fontSharedMaterial; fontSet = true; break; }
				}
			}
			catch { }
		}
		void Update()
		{
			age += Time.unscaledDeltaTime;
			// Mathf.Repeat wraps age into 0..0.25, so this is true only in the frame just after
			// each wrap, giving a retry about every quarter second.
			if (!fontSet && Mathf.Repeat(age, 0.25f) < Time.unscaledDeltaTime + 0.001f) TrySetFont();
			// Worked timeline with startBlack false, fadeIn 1, hold 0.5, message 3 and fadeOut 1:
			// black ramps up over 0–1s, text shows 1.5–4.5s, black fades 4.5–5.5s, and the object
			// is destroyed at 5.5s.
			float fi = startBlack ? 0f : fadeIn;
			float textIn = fi + hold;
			float textOut = textIn + message;
			float total = textOut + fadeOut;
			float blackA = age < fi ? Mathf.Clamp01(age / Mathf.Max(0.01f, fi)) : (age < textOut ? 1f : 1f - Mathf.Clamp01((age - textOut) / fadeOut));
			// With startBlack there is no fade-in, and the screen stays fully black until the text
			// ends.
			if (startBlack && age < textOut) blackA = 1f;
			// In the same example, fade is min(1.5, 0.6) = 0.6, so the text fades in over 1.5–2.1s
			// and out over 3.9–4.5s.
			float fade = Mathf.Min(1.5f, message * 0.2f);
			float t = age - textIn;
			float ta = t <= 0f || t >= message ? 0f : Mathf.Min(1f, Mathf.Min(t / fade, (message - t) / fade));
			if (black) black.color = new Color(0, 0, 0, blackA);
			if (label) label.color = new Color(color.r, color.g, color.b, ta);
			if (age >= total) Destroy(gameObject);
		}
		/// <summary>
		/// Only clears the static field if it still points here, so destroying a replaced screen
		/// does not forget its successor.
		/// </summary>
		void OnDestroy() { if (current == this) current = null; }
	}

	// Server-side timed hazards: bursts (inside or outside a radius) and laser sweeps,
	// timed on the component's own clock; all are dropped once the body is gone or dead.
	public class VLHazards : MonoBehaviour
	{
		List<Hazard> list = new List<Hazard>();
		/// <summary>
		/// Add* delays are measured from this clock, and it advances only while the server is
		/// active.
		/// </summary>
		public float now;
		public class Hazard
		{
			/// <summary>
			/// For a burst, t0 is its firing time; for a laser, t0 starts the sweep and t1 ends it.
			/// </summary>
			public bool burst; public float t0, t1;
			public int motion;
			public Vector3 origin, start;
			public float radius, fire, extra;
			public bool invert; public Action onFire;
			public bool done;
			public int sweeps = 1;
			/// <summary>
			/// Last hit time per target, used for the 0.5s re-hit cooldown.
			/// </summary>
			public Dictionary<HealthComponent, float> last = new Dictionary<HealthComponent, float>();
		}
		void Awake() { body = GetComponent<CharacterBody>(); }
		CharacterBody body;
		public void Clear() { list.Clear(); }
		public void AddBurst(float delay, Vector3 c, float r, Action onFire) { list.Add(new Hazard { burst = true, t0 = now + delay, origin = c, radius = r, onFire = onFire }); }
		/// <summary>
		/// The beam is harmless for warn seconds, then active for fire seconds.
		/// </summary>
		public void AddLaser(int motion, Vector3 origin, Vector3 start, float radius, float warn, float fire, int sweeps = 1, float extra = 0f) { list.Add(new Hazard { motion = motion, origin = origin, start = start, radius = radius, fire = fire, t0 = now + warn, t1 = now + warn + fire, sweeps = sweeps, extra = extra }); }
		public void AddOutsideBurst(float delay, Vector3 c, float r, Action onFire) { list.Add(new Hazard { burst = true, invert = true, t0 = now + delay, origin = c, radius = r, onFire = onFire }); }
		void FixedUpdate()
		{
			if (!NetworkServer.active) return;
			now += Time.fixedDeltaTime;
			if (list.Count == 0) return;
			if (!body || !body.healthComponent || !body.healthComponent.alive) { list.Clear(); return; }
			TeamIndex myTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Void;
			List<CharacterBody> targets = null;
			// Walking backwards lets RemoveAt drop entries without skipping the next one.
			for (int i = list.Count - 1; i >= 0; i--)
			{
				var h = list[i];
				if (h.burst)
				{
					if (now < h.t0) continue;
					try { h.onFire?.Invoke(); } catch { }
					// The enemy list is fetched at most once per tick and shared by all hazards.
					if (targets == null) targets = VoidlingReworkPlugin.Enemies(myTeam, false);
					foreach (var t in targets)
					{
						// Half the target's radius is added, so large bodies count as inside a
						// little sooner.
						bool inside = Vector3.Distance(t.corePosition, h.origin) <= h.radius + t.radius * 0.5f;
						if (h.invert ? !inside : inside) Kill(t, h);
					}
					list.RemoveAt(i);
					continue;
				}
				if (now > h.t1) { list.RemoveAt(i); continue; }
				if (now < h.t0) continue;
				// Segment gives the beam's base and tip for the time elapsed since t0.
				VoidlingReworkPlugin.Segment(h.motion, h.origin, h.start, h.fire, now - h.t0, out var b, out var tip, h.sweeps, h.extra);
				if (targets == null) targets = VoidlingReworkPlugin.Enemies(myTeam, false);
				foreach (var t in targets)
					if (VoidlingReworkPlugin.DistToSegment(t.corePosition, b, tip) <= h.radius + t.radius * 0.5f) Kill(t, h);
			}
		}
		void Kill(CharacterBody t, Hazard h)
		{
			var hc = t.healthComponent; if (!hc || !hc.alive) return;
			// Example: a target hit at now = 2.0 is ignored by this hazard until now reaches 2.5.
			if (h.last.TryGetValue(hc, out float prev) && now - prev < 0.5f) return;
			h.last[hc] = now;
			// Damage is 100 times the body's damage, at least 1. It ignores armor and block and
			// has no proc coefficient.
			var dmg = new DamageInfo
			{
				attacker = body.gameObject, inflictor = body.gameObject,
				damage = Mathf.Max(1f, body.damage * 100f), position = t.corePosition, crit = false,
				procCoefficient = 0f, force = Vector3.zero,
				damageColorIndex = DamageColorIndex.Void, damageType = DamageType.BypassArmor | DamageType.BypassBlock
			};
			hc.TakeDamage(dmg);
		}
	}
}
