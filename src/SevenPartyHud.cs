/*
 * Draws a replacement party list over the HUD's ally card area and hides the game's own ally cards
 * while it is on. Update is meant to be called repeatedly with an on/off flag. On the first active
 * call, Build creates a root panel aligned to the ally card manager. Each active call then mirrors
 * the current active ally cards, in sibling order, onto a pooled list of rows: MakeEntry builds
 * each row and Step redraws it. Hidden vanilla cards are kept in a set so that Restore can make
 * them visible again when the panel is turned off or destroyed. Textures and the mask sprite are
 * cached in static fields shared by every instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using R2API.Utils;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GalbeZa
{
    /// <summary>
    /// Seven's recolor of Risk of Rain's party bars, in the same stacking panel at
    /// the same upper-left spot. The vanilla bar is hidden while it is on and
    /// restored when it is off; the vanilla game underneath does not change.
    /// </summary>
    internal sealed class SevenPartyHud
    {
        /// <summary>
        /// Coin sizes are in the row's local units; RowH is the vertical step for a full-size row,
        /// and a minion row steps by RowH times MinionScale.
        /// </summary>
        const float CoinW = 54f;
        const float CoinH = 60.75f;
        const float RowH = 68.75f;
        // A thin upright pill beside the portrait.
        const float BarW = 13f;
        const float BarH = 44f;
        /// <summary>
        /// Minion rows are drawn at 72% size and shifted right by MinionIndent, on top of the
        /// 4-unit left margin that every row gets.
        /// </summary>
        const float MinionScale = 0.72f;
        const float MinionIndent = 14f;

        static readonly Color OffWhite = new Color32(240, 234, 220, 255);
        static readonly Color Red1 = new Color32(176, 39, 39, 255);
        static readonly Color Red2 = new Color32(255, 60, 60, 255);
        static readonly Color CoinNormal = new Color(0.86f, 0.81f, 0.72f, 0.55f);
        static readonly Color Backer = new Color(0f, 0f, 0f, 0.87f);
        static readonly Color EnemyRed = new Color32(255, 86, 86, 255);
        static readonly Color ShieldCol = new Color32(156, 216, 224, 255);
        /// <summary>
        /// A living member whose usable fraction of combined health is at or below this value gets
        /// the pulsing red coin, the red fill and the CRITICAL label.
        /// </summary>
        const float LowFrac = 0.30f;
        /// <summary>
        /// Resting offset of the portrait inside the coin mask; Step adds the damage shake to it.
        /// </summary>
        static readonly Vector2 PortraitPos = new Vector2(0f, -3.375f);

        readonly HUD hud;
        /// <summary>
        /// root is created by Build on the first active Update and placed as a sibling of the ally
        /// card manager; allyRect is that manager's RectTransform.
        /// </summary>
        RectTransform root;
        RectTransform allyRect;
        Vector2 allyHome;
        bool allyMoved;
        /// <summary>
        /// Pool of rows that only grows; rows past the current card count are deactivated rather
        /// than destroyed.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Vanilla cards faded out by Hide, so that Restore undoes exactly those.
        /// </summary>
        readonly HashSet<AllyCardController> hidden = new HashSet<AllyCardController>();
        /// <summary>
        /// Font copied from existing HUD text in Build; if it is null, new labels keep the
        /// TextMeshPro default.
        /// </summary>
        TMPro.TMP_FontAsset font;

        /// <summary>
        /// UI references for one row, plus cached values that let Step skip redundant updates.
        /// </summary>
        sealed class Entry
        {
            public CharacterMaster master;
            public RectTransform rect, portraitR, barR;
            public RawImage coin, outline, portrait, ring;
            public RawImage fill, shield, frame;
            public RectTransform fillR, shieldR;
            public TMPro.TextMeshProUGUI name, critical;
            /// <summary>
            /// shownTex and shownName hold what was last pushed to the widgets, so unchanged values
            /// are not reassigned every frame.
            /// </summary>
            public Texture shownTex;
            public string shownName;
            /// <summary>
            /// Total health fraction from the previous call; -1 means there is no previous value,
            /// so a new or reassigned row never starts with a shake.
            /// </summary>
            public float lastFrac = -1f;
            /// <summary>
            /// Time of the last damage pulse; -9 lies far enough in the past that no shake plays at
            /// first.
            /// </summary>
            public float shakeAt = -9f;
        }

        internal SevenPartyHud(HUD hud) { this.hud = hud; }

        internal void Update(bool active)
        {
            // When switched off, the vanilla cards are restored before the panel is hidden; the
            // rows are kept for reuse.
            if (!active)
            {
                Restore();
                if (root) root.gameObject.SetActive(false);
                return;
            }

            var ally = hud.allyCardManager;
            if (!ally) return;
            if (!root) Build(ally);
            root.gameObject.SetActive(true);

            var cards = new List<AllyCardController>();
            // Only active cards that still have a source master are mirrored, sorted by sibling
            // index so the rows follow the vanilla stacking order.
            foreach (var c in ally.GetComponentsInChildren<AllyCardController>(false))
                if (c && c.sourceMaster) cards.Add(c);
            cards.Sort((x, y) => x.transform.GetSiblingIndex().CompareTo(y.transform.GetSiblingIndex()));

            while (entries.Count < cards.Count) entries.Add(MakeEntry(entries.Count));

            // offset is the running height of the rows above; rows stack downward from the root's
            // top edge.
            float offset = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                bool show = i < cards.Count;
                if (e.rect.gameObject.activeSelf != show) e.rect.gameObject.SetActive(show);
                if (!show) continue;

                var card = cards[i];
                // A row counts as a minion when its card asks for an indent or its master has no
                // player controller.
                bool isMinion = card.shouldIndent || !card.sourceMaster.playerCharacterMasterController;
                // When a pooled row now shows a different master, its cached values are cleared so
                // the texture, name and damage tracking start fresh.
                if (e.master != card.sourceMaster)
                {
                    e.master = card.sourceMaster;
                    e.lastFrac = -1f;
                    e.shownTex = null;
                    e.shownName = null;
                }
                float scale = isMinion ? MinionScale : 1f;
                e.rect.localScale = new Vector3(scale, scale, 1f);
                e.rect.anchoredPosition = new Vector2(isMinion ? MinionIndent + 4f : 4f, -offset);
                // Two players and one minion give offsets 0, 68.75 and 137.5; the minion adds
                // 68.75 × 0.72 = 49.5, so the panel ends 187 units tall.
                offset += RowH * scale;
                Step(e);
                // Each mirrored vanilla card is faded out after its row is drawn; cards that drop
                // out of the list stay in the hidden set until Restore.
                Hide(card);
            }

            root.sizeDelta = new Vector2(260f, offset);
        }

        void Hide(AllyCardController card)
        {
            // A live card that is already hidden is skipped, so its components are not looked up
            // every frame.
            if (hidden.Contains(card) && card) return;
            // Fading through a CanvasGroup keeps the vanilla card alive and updating while making
            // it invisible and click-through.
            var canvas = card.GetComponent<CanvasGroup>(); if (!canvas) canvas = card.gameObject.AddComponent<CanvasGroup>();
            canvas.alpha = 0f;
            canvas.blocksRaycasts = false;
            canvas.interactable = false;
            var elem = card.GetComponent<LayoutElement>();
            if (elem) elem.ignoreLayout = true;
            hidden.Add(card);
        }

        internal void Restore()
        {
            // Destroyed cards are skipped, and the set is emptied afterwards so a later Update
            // hides cards again from scratch.
            foreach (var c in hidden)
            {
                if (!c) continue;
                var canvas = c.GetComponent<CanvasGroup>();
                if (canvas) { canvas.alpha = 1f; canvas.blocksRaycasts = true; canvas.interactable = true; }
                var elem = c.GetComponent<LayoutElement>();
                if (elem) elem.ignoreLayout = false;
            }
            hidden.Clear();
        }

        /// <summary>
        /// Brings the vanilla cards back before removing the panel, along with every row under it.
        /// </summary>
        internal void Destroy()
        {
            Restore();
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        void Build(AllyCardManager ally)
        {
            allyRect = ally.transform as RectTransform;
            var go = new GameObject("SevenPartyHud", typeof(RectTransform));
            root = go.transform as RectTransform;
            // The panel is a sibling of the ally card manager, pinned to the manager's top-left
            // world corner so the rows start where the vanilla cards do.
            root.SetParent(allyRect.parent, false);
            go.layer = ally.gameObject.layer;
            root.anchorMin = allyRect.anchorMin;
            // The max anchor takes the manager's left x and top y.
            root.anchorMax = new Vector2(allyRect.anchorMin.x, allyRect.anchorMax.y);
            root.pivot = new Vector2(0f, 1f);
            var corners = new Vector3[4];
            allyRect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is
            // the top-left corner that matches the pivot (0, 1).
            root.position = corners[1];
            // Taking the manager's sibling index places the panel at that depth in the parent's
            // draw order.
            root.SetSiblingIndex(allyRect.GetSiblingIndex());
            // ignoreLayout keeps any layout group on the parent from repositioning the panel.
            go.AddComponent<LayoutElement>().ignoreLayout = true;

            // Any HG text in the HUD supplies the font the vanilla card uses.
            var hg = hud.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            // The search includes inactive objects; if no text is found, font stays null.
            font = hg ? hg.font : null;
        }

        Entry MakeEntry(int index)
        {
            // Within a row, child order is draw order, so later children draw on top.
            var e = new Entry();
            e.rect = Rect(root, "Player", new Vector2(0f, 1f), new Vector2(4f, -index * RowH), new Vector2(260f, RowH));
            e.rect.pivot = new Vector2(0f, 1f);
            // The position is reapplied after the pivot moves to the top-left; row 2 starts at y =
            // -137.5 until Update places it.
            e.rect.anchoredPosition = new Vector2(4f, -index * RowH);

            var coinRect = Rect(e.rect, "Coin", new Vector2(0f, 0.5f), new Vector2(27f, 0f), new Vector2(CoinW, CoinH));
            e.coin = Raw(coinRect, "Background", Tex("coin_disc"), CoinNormal, Vector2.zero, new Vector2(CoinW, CoinH));
            // The portrait sits under a Mask so that only the part inside the coin shape is drawn;
            // showMaskGraphic false hides the mask image itself.
            var maskRect = Rect(coinRect, "Mask", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(CoinW, CoinH));
            var mask = maskRect.gameObject.AddComponent<Image>();
            // A RawImage needs the disc's own sprite as the masking graphic.
            mask.sprite = MaskSprite();
            mask.raycastTarget = false;
            maskRect.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            // The portrait is square and 96% of the coin width, slightly inset from the disc.
            e.portrait = Raw(maskRect, "Portrait", null, Color.white, PortraitPos, new Vector2(CoinW * 0.96f, CoinW * 0.96f));
            e.portraitR = e.portrait.rectTransform;
            // The outline and ring are created after the mask, so they draw over the portrait's
            // edge.
            e.outline = Raw(coinRect, "Outline", Tex("coin_ring"), new Color(0.05f, 0.05f, 0.05f, 0.85f), Vector2.zero, new Vector2(CoinW, CoinH));
            // The hairline drawn around the face.
            e.ring = Raw(coinRect, "Ring", Tex("coin_inner_border"), new Color(OffWhite.r, OffWhite.g, OffWhite.b, 0.7f), Vector2.zero, new Vector2(CoinW, CoinH));

            // The vertical pill sits tilted to its right.
            e.barR = Rect(e.rect, "HealthBar", new Vector2(0f, 0.5f), new Vector2(65.5f, -3f), new Vector2(BarW, BarH));
            // Rotating the bar's own rect tilts the backer, fill, shield and border together,
            // since all of them are its children.
            e.barR.localEulerAngles = new Vector3(0f, 0f, 10f);
            Raw(e.barR, "Backer", Tex("vert_mask"), Backer, Vector2.zero, new Vector2(BarW, BarH));
            // Fill and shield are added between the backer and the border, so the border frames
            // them.
            e.fill = Seg(e.barR, "Fill", OffWhite);
            e.fillR = e.fill.rectTransform;
            e.shield = Seg(e.barR, "Shield", ShieldCol);
            e.shieldR = e.shield.rectTransform;
            e.frame = Raw(e.barR, "Border", Tex("vert_border"), new Color(0.06f, 0.06f, 0.06f, 1f), Vector2.zero, new Vector2(BarW, BarH));

            e.name = Text(e.rect, "Name", new Vector2(77f, 6f), new Vector2(180f, 22f), 15f, OffWhite);
            // The CRITICAL label sits under the name and stays hidden until Step finds the member
            // critical.
            e.critical = Text(e.rect, "Critical", new Vector2(77f, -14f), new Vector2(120f, 18f), 12f, Color.white);
            e.critical.text = "CRITICAL";
            e.critical.characterSpacing = 4f;
            e.critical.gameObject.SetActive(false);
            return e;
        }

        void Step(Entry e)
        {
            var master = e.master;
            var body = master ? master.GetBody() : null;
            var health = body ? body.healthComponent : null;
            // Dead also covers a master with no body or no health component.
            bool dead = !health || !health.alive;

            // Fractions are taken of the combined health, floored at 1 so a zero or tiny maximum
            // cannot blow up the division.
            float max = health ? Mathf.Max(1f, health.fullCombinedHealth) : 1f;
            float hp = health ? Mathf.Clamp01(health.health / max) : 0f;
            float shield = health ? Mathf.Clamp01(health.shield / max) : 0f;
            if (dead) { hp = 0f; shield = 0f; }
            float total = Mathf.Clamp01(hp + shield);
            // curse is the share of the bar lost to the curse penalty: a penalty of 2 gives 1 −
            // 1/2 = 0.5, and a penalty at or below 1 gives 0.
            float curse = body ? Mathf.Clamp01(1f - 1f / Mathf.Max(1f, body.cursePenalty)) : 0f;
            // usable keeps the unscaled total whenever any part of the bar remains after the
            // curse.
            float usable = 1f - curse > 0f ? total : 0f;
            // Maximum health pushes health down; the usable part is what remains.
            hp *= 1f - curse;
            shield *= 1f - curse;

            // A damage pulse jolts the image once, like the vanilla bar.
            if (e.lastFrac >= 0f && e.lastFrac - total > 0.08f) e.shakeAt = Time.unscaledTime;
            // A drop of more than 0.08 since the last call, for example from 0.60 to 0.50, starts
            // a shake; lastFrac at -1 blocks this on the first call.
            e.lastFrac = total;
            // The threshold uses the uncursed total, so 50 health of 100 with a curse penalty of 2
            // still counts as 0.5 usable, not critical.
            bool critical = !dead && usable <= LowFrac;

            // In that case hp becomes 0.25, so the fill spans 0 to 0.25 of the pill.
            SetSegment(e.fillR, e.fill, 0f, hp);
            // The shield segment starts where the health fill ends and stacks above it.
            SetSegment(e.shieldR, e.shield, hp, hp + shield);
            e.fill.color = critical ? EnemyRed : OffWhite;
            e.barR.gameObject.SetActive(!dead);

            // phase swings between 0 and 1 once every 0.7 seconds of unscaled time, so the pulse
            // keeps going when game time is slowed or paused.
            float phase = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / 0.7f);
            e.coin.color = dead ? new Color(0.08f, 0.08f, 0.08f, 0.7f) :
                           critical ? Color.Lerp(Red1, Red2, phase) : CoinNormal;
            e.ring.color = dead ? new Color(0.3f, 0.3f, 0.3f, 0.5f) :
                           critical ? new Color(1f, 0.4f, 0.35f, 0.9f) : new Color(OffWhite.r, OffWhite.g, OffWhite.b, 0.7f);
            e.critical.gameObject.SetActive(critical);
            if (critical)
                e.critical.color = Color.Lerp(new Color(1f, 0.75f, 0.75f), Color.white, phase);

            // Heroes with a Deadlock health HUD use card art; other characters keep their normal HUD portrait.
            var deadlock = DeadlockHeroes.Get(master);
            bool badgeFace = deadlock != null && deadlock.DeadlockHealthHud;
            Texture portraitTex;
            Rect portraitUv = new Rect(0f, 0f, 1f, 1f);
            // Faces are chosen in priority order: dead, critical, on fire, then the normal badge.
            // The first three use a crop of the art given by cardFace or gloatFace.
            if (badgeFace)
            {
                bool onFire = !dead && body && SevenHealthHud.IsOnFire(body);
                if (dead)
                {
                    portraitTex = Tex(deadlock.dead);
                    portraitUv = deadlock.cardFace;
                }
                else if (critical)
                {
                    portraitTex = Tex(deadlock.critical);
                    portraitUv = deadlock.cardFace;
                }
                else if (onFire)
                {
                    portraitTex = Tex(deadlock.gloat);
                    portraitUv = deadlock.gloatFace;
                }
                else
                {
                    // The badge keeps the full-texture UV rect set above.
                    portraitTex = Tex(deadlock.badge);
                }
            }
            else
            {
                // Without a body, the portrait falls back to the icon on the master's body prefab,
                // or to null if there is none.
                portraitTex = body ? body.portraitIcon :
                              (master && master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>()?.portraitIcon : null);
            }
            // Only the texture is guarded by the cache; the UV rect and color are set on every
            // call.
            if (portraitTex != e.shownTex) { e.portrait.texture = portraitTex; e.shownTex = portraitTex; }
            e.portrait.uvRect = portraitUv;
            // Non-badge portraits are greyed out when dead, because badge faces have their own
            // dead art.
            e.portrait.color = dead && !badgeFace ? new Color(0.33f, 0.33f, 0.33f, 1f) : Color.white;
            // shake falls linearly from 1 to 0 over 0.3 seconds after a pulse; 0.15 seconds in it
            // is 0.5, which gives up to 1.5 units of jitter.
            float shake = Mathf.Clamp01(1f - (Time.unscaledTime - e.shakeAt) / 0.3f);
            // Sine and cosine at different rates jitter x and y separately around the resting
            // position.
            e.portraitR.anchoredPosition = PortraitPos +
                (shake > 0f ? new Vector2(Mathf.Sin(Time.unscaledTime * 90f), Mathf.Cos(Time.unscaledTime * 77f)) * 3f * shake : Vector2.zero);

            string name = master ? Util.GetBestMasterName(master) : "";
            // The label is rewritten only when the name changes.
            if (name != e.shownName) { e.shownName = name; e.name.text = name; }
            e.name.color = dead ? new Color(0.6f, 0.6f, 0.6f, 1f) : OffWhite;
        }

        /// <summary>The bar stays still and is filled by moving two rects.</summary>
        static void SetSegment(RectTransform r, RawImage img, float a, float b)
        {
            // a and b are fractions of the bar's height, from bottom (0) to top (1).
            a = Mathf.Clamp01(a);
            b = Mathf.Clamp01(b);
            // A span under 0.001 disables the image instead of drawing a sliver.
            if (b - a < 0.001f)
            {
                if (img.enabled) img.enabled = false;
                return;
            }
            img.enabled = true;
            // Anchoring to the fractions with zero offsets makes the rect cover exactly that
            // slice; a = 0.25 and b = 0.75 covers the middle half.
            r.anchorMin = new Vector2(0f, a);
            r.anchorMax = new Vector2(1f, b);
            r.offsetMin = r.offsetMax = Vector2.zero;
            // Only the filled part of the pill texture shows.
            img.uvRect = new Rect(0f, a, 1f, b - a);
        }

        /// <summary>
        /// Creates a segment stretched over the whole bar and disabled until SetSegment gives it a
        /// span.
        /// </summary>
        static RawImage Seg(RectTransform parent, string name, Color c)
        {
            var img = Raw(parent, name, Tex("vert_mask"), c, Vector2.zero, Vector2.zero);
            var r = img.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            img.enabled = false;
            return img;
        }

        /// <summary>
        /// Built once from the coin_mask texture and shared by all rows; if the texture is missing,
        /// nothing is cached and later calls try again.
        /// </summary>
        static Sprite maskSprite;
        static Sprite MaskSprite()
        {
            if (maskSprite) return maskSprite;
            var tex = Tex("coin_mask");
            if (!tex) return null;
            // The disc sits wholly inside the quad, so it acts as a cookie mask.
            maskSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            return maskSprite;
        }

        /// <summary>
        /// Textures by short name, shared across instances; a failed load is stored, but the
        /// truthiness check makes the next request load it again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static Texture2D Tex(string name)
        {
            if (textures.TryGetValue(name, out var t) && t) return t;
            // A name resolves to hud/<name>.png through DeadlockStoreUI.Tex.
            t = DeadlockStoreUI.Tex("hud/" + name + ".png");
            // Trilinear filtering keeps the art smooth when it is drawn scaled, as in minion rows.
            if (t) t.filterMode = FilterMode.Trilinear;
            textures[name] = t;
            return t;
        }

        /// <summary>
        /// Makes a child on the parent's layer with both anchors at one point and a centred pivot,
        /// so size is the rect's real size and position is measured from that point.
        /// </summary>
        static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = go.transform as RectTransform;
            r.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = position;
            r.sizeDelta = size;
            return r;
        }

        static RawImage Raw(RectTransform parent, string name, Texture tex, Color color, Vector2 position, Vector2 size)
        {
            // Images are anchored at the parent's centre and never catch raycasts, so the panel
            // does not block clicks.
            var img = Rect(parent, name, new Vector2(0.5f, 0.5f), position, size).gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        TMPro.TextMeshProUGUI Text(RectTransform parent, string name, Vector2 position, Vector2 size, float fontSize, Color color)
        {
            var r = Rect(parent, name, new Vector2(0f, 0.5f), position, size);
            // Labels are anchored at the parent's left-middle, and the pivot moves to the left
            // edge so the text extends rightward from position; position is then applied again.
            r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = position;
            var t = r.gameObject.AddComponent<HGTextMeshProUGUI>();
            if (font) t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = TMPro.TextAlignmentOptions.Left;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.fontStyle = TMPro.FontStyles.Bold;
            // Labels are bold and single-line, and names too long for the rect end with an
            // ellipsis.
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            return t;
        }
    }
}
