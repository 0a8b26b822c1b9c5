using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.VoidRaidCrab;

namespace VoidlingRework {
    public class VLScaleMark : MonoBehaviour {
        public float x;
        public float y;
    }

    public class VLSingularityTag : MonoBehaviour { }

    /// <summary>
    /// Waits for the projectile ghost to exist, scales it once and then removes itself. It gives up
    /// after 3 s. Removing itself matters because the multiply would otherwise compound every
    /// frame.
    /// </summary>
    public class VLScaleGhost : MonoBehaviour {
        private ProjectileController pc;
        private float mult;
        private float t = 0f;
        public void Init(ProjectileController c, float m) { pc = c; mult = m; }
        private void Update() {
            t += Time.deltaTime;
            Component ghost = !pc ? null : VoidlingReworkPlugin.GhostOf(pc);
            if (ghost) {
                ghost.transform.localScale *= mult;
                Destroy(this);
            } else if (t > 3f) {
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// Recolors its own object on the first frame, then the ghost once it appears. It gives up
    /// after 2 s.
    /// </summary>
    public class VLRecolor : MonoBehaviour {
        public ProjectileController controller;
        private float t = 0f;
        private bool selfDone = false;
        private void Update() {
            t += Time.deltaTime;
            Color c = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.PizzaColor.Value, new Color(0.6f,0.2f,1f));
            if (!selfDone) {
                selfDone = true;
                VoidlingReworkPlugin.Recolor(this.gameObject, c);
            }
            Component ghost = !controller ? null : VoidlingReworkPlugin.GhostOf(controller);
            if (ghost) {
                VoidlingReworkPlugin.Recolor(ghost.gameObject, c);
                Destroy(this);
            } else if (t > 2f) {
                Destroy(this);
            }
        }
    }

    public class VLFx : MonoBehaviour {
        public int kind;
        private List<GameObject> panels = new List<GameObject>();
        private List<RoR2.UI.TimerText> timers = new List<RoR2.UI.TimerText>();
        private EffectData d;
        private float age;
        private float total;
        private GameObject a;
        private GameObject b;
        private int motion;
        private int sweeps = 1;
        private bool sounds;
        private bool fired;
        private float warn;
        private float fire;
        private float radius;
        private bool aWarn;
        private bool legacy;
        private bool hideWarn;
        private float timerDur;
        private int timerMode;
        private static Texture2D blackTex;
        /// <summary>
        /// Uses reflection so any TextMeshPro variant works. A null text leaves the text as is and
        /// sets only the colour. Failures are ignored.
        /// </summary>
        private static void SetText(Component c, string txt, Color col) {
            try {
                System.Type t = c.GetType();
                System.Reflection.PropertyInfo p = t.GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (txt != null && p != null) p.SetValue(c, txt, null);
                System.Reflection.PropertyInfo pc = t.GetProperty("color", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pc != null) pc.SetValue(c, col, null);
            } catch { }
        }

        private void MakePanels() {
            if (!VoidlingReworkPlugin.CountdownPanelPrefab) return;
            Color tint = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.TimerColor.Value, new Color(0.7f, 0.3f, 1f));
            string txt;
            switch (timerMode) {
                case 0: txt = VoidlingReworkPlugin.SafeText.Value; break;
                case 2: txt = VoidlingReworkPlugin.MeteorText.Value; break;
                case 3: txt = VoidlingReworkPlugin.Meteor2Text.Value; break;
                case 4: txt = VoidlingReworkPlugin.SurviveText.Value; break;
                default: txt = VoidlingReworkPlugin.HideText.Value; break;
            }
            // One panel is made per HUD instance.
            foreach (RoR2.UI.HUD hud in RoR2.UI.HUD.readOnlyInstanceList) {
                if (!hud) continue;
                Transform parent = hud.mainContainer ? hud.mainContainer.transform : hud.transform;
                GameObject p = UnityEngine.Object.Instantiate(VoidlingReworkPlugin.CountdownPanelPrefab, parent);
                // The panel is made the last sibling so it draws above the rest of the HUD.
                p.transform.SetAsLastSibling();
                try {
                    System.Type le = System.Type.GetType("UnityEngine.UI.LayoutElement, UnityEngine.UI");
                    // ignoreLayout keeps a parent layout group from moving the panel. Any
                    // reflection failure is ignored.
                    if (le != null) { Component lec = p.GetComponent(le) ?? p.AddComponent(le); le.GetProperty("ignoreLayout").SetValue(lec, true, null); }
                } catch { }
                RectTransform pr = p.GetComponent<RectTransform>();
                if (pr) {
                    pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 1f);
                    pr.pivot = new Vector2(0.5f, 1f);
                    pr.anchoredPosition = new Vector2(0f, -VoidlingReworkPlugin.TimerOffsetY.Value);
                    pr.localScale = Vector3.one;
                }
                RoR2.UI.TimerText tt = p.GetComponentInChildren<RoR2.UI.TimerText>(true);
                Component tc = null;
                if (tt) { timers.Add(tt); tt.seconds = timerDur;
                    // The label holding the timer digits is remembered so it receives colour only
                    // and keeps its number.
                    try { tc = (Component)typeof(RoR2.UI.TimerText).GetField("targetLabel").GetValue(tt); } catch { }
                }
                RoR2.UI.LanguageTextMeshController[] ltc = p.GetComponentsInChildren<RoR2.UI.LanguageTextMeshController>(true);
                // These controllers are disabled so they do not overwrite the custom text with
                // localized text.
                foreach (RoR2.UI.LanguageTextMeshController x in ltc) x.enabled = false;
                Component[] comps = p.GetComponentsInChildren<Component>(true);
                foreach (Component cp in comps) {
                    if (!cp) continue;
                    string tn = cp.GetType().Name;
                    if (tn == "TextMeshProUGUI" || tn == "HGTextMeshProUGUI" || tn == "TextMeshPro") {
                        SetText(cp, cp == tc ? null : txt, tint);
                    } else if (tn == "Image") {
                        try {
                            System.Reflection.PropertyInfo cprop = cp.GetType().GetProperty("color");
                            Color cur = (Color)cprop.GetValue(cp, null);
                            float hh, ss, vv;
                            Color.RGBToHSV(cur, out hh, out ss, out vv);
                            // Only saturated images take the tint, and they keep their alpha.
                            // Grey, white and black parts stay as they are.
                            if (ss > 0.15f) { Color tc2 = tint; tc2.a = cur.a; cprop.SetValue(cp, tc2, null); }
                        } catch { }
                    }
                }
                panels.Add(p);
            }
            SetBossBars(0);
        }

        private bool hiding;
        /// <summary>
        /// hiding makes each instance call HideBossBars(true) at most once. It restores bars only
        /// if this instance hid them.
        /// </summary>
        private void SetBossBars(float alpha) {
            if (alpha < 1f) { if (!hiding) { hiding = true; VoidlingReworkPlugin.HideBossBars(true); } }
            else if (hiding) { hiding = false; VoidlingReworkPlugin.HideBossBars(false); }
        }

        private void OnGUI() {
            if (kind != 3 || d == null) return;
            try {
                if (!blackTex) { blackTex = new Texture2D(1, 1); blackTex.SetPixel(0, 0, Color.black); blackTex.Apply(); }
                Color old = GUI.color;
                if (timerMode == 0) {
                    float dim = age < timerDur ? Mathf.Clamp01(age / timerDur) * VoidlingReworkPlugin.SafeDarken.Value : Mathf.Clamp01(1f - (age - timerDur) / 0.8f);
                    GUI.color = new Color(0f, 0f, 0f, dim);
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), blackTex);
                }
                GUI.color = old;
            } catch { }
        }

        private void Start() {
            EffectComponent ec = GetComponent<EffectComponent>();
            d = ec ? ec.effectData : null;
            // Without effect data there is nothing to show.
            if (d == null) { Destroy(this.gameObject); return; }
            try {
                if (kind == 0) {
                    total = Mathf.Max(0.05f, d.genericFloat);
                    GameObject tpl = d.genericUInt == 1 ? VoidlingReworkPlugin.SphereTemplateGrey : VoidlingReworkPlugin.SphereTemplate;
                    if (!tpl) { Destroy(this.gameObject); return; }
                    a = new GameObject("VLSphere");
                    a.transform.position = d.origin;
                    // This turns radius into scale: radius 10 with a base diameter of 4 gives a
                    // scale of 5. The 0.01 floor avoids division by zero.
                    a.transform.localScale = Vector3.one * (2f * d.scale / Mathf.Max(0.01f, VoidlingReworkPlugin.SphereBaseDiameter));
                    GameObject m = UnityEngine.Object.Instantiate(tpl, a.transform);
                    m.transform.localPosition = Vector3.zero;
                    m.transform.localRotation = Quaternion.identity;
                } else if (kind == 1) {
                    // genericUInt is bit-packed: bits 0-3 motion, bit 4 sounds, bit 5 legacy, bit
                    // 6 hideWarn, bits 8-23 warn time in hundredths of a second, bits 24-31
                    // sweeps. For example, 0x02009611 gives motion 1, sounds on, warn 150/100 =
                    // 1.5 s and 2 sweeps.
                    motion = (int)(d.genericUInt & 0xF);
                    sounds = (d.genericUInt & 16) != 0;
                    legacy = (d.genericUInt & 32) != 0;
                    warn = (d.genericUInt >> 8 & 0xFFFF) / 100f;
                    // A sweep count of 0 is raised to 1.
                    sweeps = (int)Mathf.Max(1, d.genericUInt >> 24);
                    hideWarn = (d.genericUInt & 64) != 0;
                    // The red channel carries a signed value offset by 128: red 128 gives 0, 200
                    // gives 144 and 0 gives -256.
                    extra = (d.color.r - 128) * 2f;
                    fire = Mathf.Max(0.02f, d.genericFloat);
                    radius = d.scale;
                    total = warn + fire;
                    if (warn > 0f && !hideWarn && (!legacy || VoidlingReworkPlugin.WarnTemplate)) {
                        a = legacy ? MakeBeam(VoidlingReworkPlugin.WarnTemplate) : VoidlingReworkPlugin.MakeBeamObject(true);
                        aWarn = true;
                        if (sounds) Util.PlaySound("Play_voidRaid_superLaser_chargeUp", this.gameObject);
                    }
                    UpdateLaser();
                } else if (kind == 4) {
                    // Kind 4 shows a one-shot message and then destroys itself. Values other than
                    // 1 or 2 show nothing.
                    if (d.genericUInt == 2) VLScreen.Show(VoidlingReworkPlugin.P12Message.Value, VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.P12MessageColor.Value, new Color(0.42f, 0.11f, 0.6f)), false, VoidlingReworkPlugin.P12FadeIn.Value, VoidlingReworkPlugin.P12MessageDelay.Value, VoidlingReworkPlugin.P12MessageTime.Value, VoidlingReworkPlugin.P12FadeOut.Value, VoidlingReworkPlugin.P12MessageSize.Value);
                    if (d.genericUInt == 1) VLScreen.Show(VoidlingReworkPlugin.P4Message.Value, VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.P4MessageColor.Value, new Color(0.69f, 0.3f, 1f)), false, VoidlingReworkPlugin.P4FadeIn.Value, VoidlingReworkPlugin.P4MessageDelay.Value, VoidlingReworkPlugin.P4MessageTime.Value, VoidlingReworkPlugin.P4FadeOut.Value, 1f);
                    Destroy(this.gameObject);
                } else if (kind == 3) {
                    timerDur = Mathf.Max(0.1f, d.genericFloat);
                    timerMode = (int)d.genericUInt;
                    total = timerDur + (timerMode == 0 ? 0.8f : 0f);
                    try { MakePanels(); } catch (Exception pe) { VoidlingReworkPlugin.Log.LogWarning("Countdown panel: " + pe.Message); }
                    if (timerMode == 0) {
                        if (VoidlingReworkPlugin.SphereTemplate) {
                            a = new GameObject("VLSafeZone");
                            a.transform.position = d.origin;
                            a.transform.localScale = Vector3.one * (2f * d.scale / Mathf.Max(0.01f, VoidlingReworkPlugin.SphereBaseDiameter));
                            GameObject sp = UnityEngine.Object.Instantiate(VoidlingReworkPlugin.SphereTemplate, a.transform);
                            sp.transform.localPosition = Vector3.zero;
                        }
                        b = VoidlingReworkPlugin.MakeBeamObject(true);
                        radius = VoidlingReworkPlugin.SafeBeaconRadius.Value;
                        // radius must be set before Place, which reads it. legacy is never set for
                        // kind 3, so the beacon uses unit-beam scaling from 400 units above down
                        // to the origin.
                        Place(b, d.origin + Vector3.up * 400f, d.origin, true);
                        GameObject lg = new GameObject("VLBeaconLight");
                        lg.transform.SetParent(b.transform, false);
                        Light lgl = lg.AddComponent<Light>();
                        lgl.type = LightType.Point;
                        lgl.range = 60f;
                        lgl.intensity = 6f;
                        lgl.color = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.TimerColor.Value, new Color(0.7f, 0.3f, 1f));
                        lg.transform.position = d.origin + Vector3.up * 8f;
                    }
                } else {
                    total = Mathf.Max(0.05f, d.genericFloat);
                    if (!VoidlingReworkPlugin.RockTemplate) { Destroy(this.gameObject); return; }
                    a = new GameObject("VLRockRoot");
                    a.transform.position = d.start;
                    a.transform.rotation = UnityEngine.Random.rotation;
                    a.transform.localScale = Vector3.one * Mathf.Max(0.1f, d.scale);
                    GameObject m = UnityEngine.Object.Instantiate(VoidlingReworkPlugin.RockTemplate, a.transform);
                    m.transform.localPosition = Vector3.zero;
                    m.transform.localRotation = Quaternion.identity;
                }
            } catch (Exception e) {
                VoidlingReworkPlugin.Log.LogWarning("VLFx: " + e.Message);
                Destroy(this.gameObject);
            }
        }

        private GameObject MakeBeam(GameObject tpl) {
            GameObject r = new GameObject("VLBeam");
            GameObject m = UnityEngine.Object.Instantiate(tpl, r.transform);
            m.transform.localPosition = Vector3.zero;
            m.transform.localRotation = Quaternion.identity;
            return r;
        }

        private void Place(GameObject go, Vector3 p0, Vector3 p1, bool warning) {
            if (!go) return;
            Vector3 dir = (p1 - p0);
            float len = dir.magnitude;
            // Segments shorter than 0.01 keep the previous transform, so LookRotation never gets a
            // zero vector.
            if (len < 0.01f) return;
            dir /= len;
            // With a near-vertical beam the default up vector is almost parallel to the direction,
            // so forward is used as the up hint instead.
            Quaternion rot = Mathf.Abs(dir.y) > 0.98f ? Quaternion.LookRotation(dir, Vector3.forward) : Quaternion.LookRotation(dir);
            if (legacy) {
                float th = radius / 24f;
                go.transform.position = p0;
                go.transform.rotation = rot;
                // Legacy templates scale relative to fixed sizes: radius 24 gives thickness 1, and
                // a segment 100.32 long gives z scale 1.
                go.transform.localScale = new Vector3(th, th, len / 100.32f);
            } else {
                // A unit beam is stretched to its diameter and length: radius 3 over 50 units
                // gives (6, 6, 50).
                float d = radius * 2f;
                go.transform.rotation = rot;
                go.transform.position = p0;
                go.transform.localScale = new Vector3(d, d, len);
            }
        }

        private void UpdateLaser() {
            Vector3 p0, p1;
            if (age < warn) {
                VoidlingReworkPlugin.Segment(motion, d.origin, d.start, fire, 0f, out p0, out p1, sweeps, extra);
                Place(a, p0, p1, aWarn);
            } else {
                // The switch to the firing beam runs once. The warning beam is destroyed and the
                // firing beam is created on the first frame past warn.
                if (!fired) {
                    fired = true;
                    if (a) Destroy(a);
                    a = null;
                    b = legacy ? (VoidlingReworkPlugin.LaserTemplate ? MakeBeam(VoidlingReworkPlugin.LaserTemplate) : null) : VoidlingReworkPlugin.MakeBeamObject(false);
                    if (sounds) Util.PlaySound("Play_voidRaid_superLaser_start", this.gameObject);
                }
                // During firing, Segment gets the time elapsed since firing began. During warning
                // it gets 0, so the warning shows the starting path.
                VoidlingReworkPlugin.Segment(motion, d.origin, d.start, fire, age - warn, out p0, out p1, sweeps, extra);
                Place(b, p0, p1, false);
                // The sound follows the beam midpoint.
                if (sounds) this.transform.position = (p0 + p1) * 0.5f;
            }
        }

        private float extra;
        private void Update() {
            if (d == null) return;
            age += Time.deltaTime;
            if (age >= total) {
                // The end sound plays only if the beam actually fired.
                if (kind == 1 && sounds && fired) Util.PlaySound("Play_voidRaid_superLaser_end", this.gameObject);
                // Only rocks with genericUInt 1 shake the screen on landing.
                if (kind == 2 && d.genericUInt == 1u) {
                    try {
                        ShakeEmitter.CreateSimpleShakeEmitter(d.origin, new Wave { amplitude = VoidlingReworkPlugin.MeteorShake.Value, frequency = 25f, cycleOffset = 0f }, 1.5f, 2000f, true);
                    } catch { }
                }
                Destroy(this.gameObject);
                return;
            }
            if (kind == 3) {
                float rem = Mathf.Max(0f, timerDur - age);
                foreach (RoR2.UI.TimerText t in timers) if (t) t.seconds = rem;
                // Panels go away when the count hits zero. For mode 0 the object lives 0.8 s
                // longer so the darkening can fade.
                if (age >= timerDur && panels.Count > 0) {
                    foreach (GameObject p in panels) if (p) UnityEngine.Object.Destroy(p);
                    panels.Clear();
                    SetBossBars(1f);
                }
            }
            if (kind == 1) UpdateLaser();
            else if (kind == 2 && a) {
                float t = Mathf.Clamp01(age / total);
                // Squaring t makes the fall accelerate: at half the time the rock has covered a
                // quarter of the way.
                a.transform.position = Vector3.Lerp(d.start, d.origin, t * t);
                a.transform.Rotate(Vector3.one * (90f * Time.deltaTime), Space.Self);
            }
        }

        /// <summary>
        /// a and b are not children of this object, so they are destroyed here. Boss bars are
        /// restored even if the effect ends early.
        /// </summary>
        private void OnDestroy() {
            foreach (GameObject p in panels) if (p) Destroy(p);
            SetBossBars(1f);
            if (a) Destroy(a);
            if (b) Destroy(b);
        }
    }

    public class VLVisual : MonoBehaviour {
        private float zoneTimer = 0f;
        /// <summary>
        /// Called every 0.1 s. The FindObjectsOfType scan runs only about every fifth call.
        /// </summary>
        private void HideZones() {
            zoneTimer -= 0.1f;
            if (zoneTimer > 0f) return;
            zoneTimer = 0.5f;
            try {
            foreach (SphereZone z in UnityEngine.Object.FindObjectsOfType<SphereZone>()) {
                if (!z) continue;
                bool mine = z.transform.root == this.transform.root;
                // A zone counts as the boss's if it shares the root or lies within 60 units
                // horizontally. Renderers under this body are left alone.
                if (!mine) { Vector3 off = z.transform.position - this.transform.position; off.y = 0f; mine = off.magnitude < 60f; }
                if (!mine) continue;
                if (z.rangeIndicator && z.rangeIndicator.gameObject.activeSelf) z.rangeIndicator.gameObject.SetActive(false);
                Renderer[] rs = z.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in rs) if (r && r.enabled && !r.transform.IsChildOf(this.transform)) r.enabled = false;
            }
            } catch { }
        }

        private int last = -1;
        private CharacterBody body;
        private float timer = 0f;
        private int statsStage = 0;
        private void Awake() { body = GetComponent<CharacterBody>(); }
        private void SyncStage() {
            int phase = VoidlingReworkPlugin.PhaseOf(body);
            int buffStage = VoidlingReworkPlugin.StageBuff ? body.GetBuffCount(VoidlingReworkPlugin.StageBuff) : 0;
            bool alive = body.healthComponent && body.healthComponent.alive;
            // When the body is dead, the stage noted comes from the phase instead of the buff.
            if (!alive && phase > 0) buffStage = phase == 1 ? 15 : (phase == 2 ? 25 : 50);
            if (buffStage > 0) VoidlingReworkPlugin.NoteStage(buffStage);
            // The stage is read from the buff again here, so the dead-body value above does not
            // apply.
            int stage = VoidlingReworkPlugin.StageBuff ? body.GetBuffCount(VoidlingReworkPlugin.StageBuff) : 0;
            if (stage == 43 || stage == 45 || stage == 46) {
                // The name token changes only for 45 and 46. Stats are applied once per change of
                // stage.
                if (stage != 43 && body.baseNameToken != "VOIDLINGREWORK_FINAL_NAME") body.baseNameToken = "VOIDLINGREWORK_FINAL_NAME";
                if (statsStage != stage) { statsStage = stage; VoidlingReworkPlugin.ApplyStageStats(body, stage); }
                if (stage != 43) VoidlingReworkPlugin.DarkenIfFinal(body);
            }
        }

        private void Update() {
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = 0.1f;
            if (!body) return;
            try { SyncStage(); } catch { }
            if (VoidlingReworkPlugin.HideSafeZone.Value && VoidlingReworkPlugin.PhaseOf(body) == 3) HideZones();
            // Overlays refresh only when the armor buff appears or disappears.
            int now = (VoidlingReworkPlugin.ArmorBuff && body.HasBuff(VoidlingReworkPlugin.ArmorBuff)) ? 1 : 0;
            if (now != last) {
                last = now;
                CharacterModel cm = (body.modelLocator && body.modelLocator.modelTransform) ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                VoidlingReworkPlugin.RefreshOverlays(cm);
            }
        }
    }

    public class VLAddInit : MonoBehaviour { }

    public class VLBarTint : MonoBehaviour {
        private bool saved;
        private bool tinted;
        private Color nameColor;
        private Color subColor;
        private Color fillColor;
        private Sprite fillSprite;
        private static Sprite whiteSprite;
        /// <summary>
        /// Repeated calls with the same state do nothing. Original colours and sprite are saved
        /// once, before the first tint, and restored on untint.
        /// </summary>
        public void Set(RoR2.UI.HUDBossHealthBarController c, bool on) {
            if (on == tinted) return;
            if (!saved) {
                saved = true;
                nameColor = c.bossNameLabel ? c.bossNameLabel.color : Color.white;
                subColor = c.bossSubtitleLabel ? c.bossSubtitleLabel.color : Color.white;
                fillColor = c.fillRectImage ? c.fillRectImage.color : Color.white;
                fillSprite = c.fillRectImage ? c.fillRectImage.sprite : null;
            }
            tinted = on;
            Color d = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.FinalColor.Value, new Color(0.69f, 0.3f, 1f));
            if (c.bossNameLabel) c.bossNameLabel.color = on ? new Color(d.r, d.g, d.b, nameColor.a) : nameColor;
            if (c.bossSubtitleLabel) c.bossSubtitleLabel.color = on ? new Color(d.r, d.g, d.b, subColor.a) : subColor;
            if (!c.fillRectImage) return;
            if (on) {
                float h, s, v;
                Color.RGBToHSV(fillColor, out h, out s, out v);
                // A pale, bright fill has its sprite replaced by a plain white one before tinting.
                // Alpha always comes from the saved fill colour.
                if (s < 0.25f && v > 0.6f) {
                    if (!whiteSprite) whiteSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                    c.fillRectImage.sprite = whiteSprite;
                }
                c.fillRectImage.color = new Color(d.r, d.g, d.b, fillColor.a);
            } else {
                c.fillRectImage.sprite = fillSprite;
                c.fillRectImage.color = fillColor;
            }
        }
    }
}
