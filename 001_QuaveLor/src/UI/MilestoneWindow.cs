/*
 * Shows a full-screen modal card when the city reaches a new milestone tier. Show remembers the
 * clock speed and sets it to 0. It then builds the card (badge, tier ladder, rewards, unlocks,
 * next goal), plays a fanfare and, unless reduced motion is on, animates the entrance and a
 * confetti burst. Close fades the overlay out, and its Finish step removes it and restores the
 * remembered speed. The owner must call Tick every frame so that Enter or Space can close the
 * card. All animations run on the UI Toolkit scheduler and read Time.unscaledTime, so
 * Time.timeScale does not slow them.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Audio;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// Full-screen moment when a settlement grows into the next class (Dorf → …):
    /// big animated title card, the reward, what is unlocked and what comes next. The sim is
    /// frozen while it is shown; the previous speed is restored afterwards.
    /// </summary>
    internal sealed class MilestoneWindow
    {
        /// <summary>
        /// Used for dark text on accent-coloured surfaces: the badge number, its caption and the
        /// close button label.
        /// </summary>
        private static readonly Color Dark = new(0.07f, 0.06f, 0.04f);

        /// <summary>
        /// Confetti picks one of these at random for each piece; the last entry is a slightly
        /// translucent white.
        /// </summary>
        private static readonly Color[] ConfettiColors =
        {
            UiKit.Accent,
            UiKit.Good,
            new Color(0.4f, 0.72f, 1f),
            new Color(1f, 0.47f, 0.62f),
            new Color(1f, 1f, 1f, 0.95f)
        };

        private readonly VisualElement root;
        private readonly IEnumerable<BuildingDefinition> catalog;
        private readonly GameClock clock;

        /// <summary>
        /// A non-null overlay is what marks the window as open; card is cleared together with it in
        /// Finish.
        /// </summary>
        private VisualElement overlay, card;
        /// <summary>
        /// Captured only when no window is open yet, so a second Show over an open card keeps the
        /// speed from before the first one.
        /// </summary>
        private int resumeSpeed;
        /// <summary>
        /// True from the start of Close until Show runs again; it stops a second close from
        /// starting during the fade-out.
        /// </summary>
        private bool closing;

        public MilestoneWindow(VisualElement root, IEnumerable<BuildingDefinition> catalog, GameClock clock)
        {
            this.root = root;
            this.catalog = catalog;
            this.clock = clock;
        }

        /// <summary>
        /// Stays true during the fade-out and only turns false once Finish clears the overlay.
        /// </summary>
        public bool IsOpen => overlay != null;

        /// <summary>
        /// The property pattern yields false when GameSettings.Data is null.
        /// </summary>
        private static bool ReduceMotion => GameSettings.Data is { reduceMotion: true };

        /// <summary>Enter / Space closes the open window.</summary>
        public void Tick()
        {
            // Keys are ignored while closing, so holding or repeating Enter during the fade does
            // nothing extra.
            if (overlay == null || closing) return;
            Keyboard k = Keyboard.current;
            if (k == null) return;
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame)
                Close();
        }

        public void Show(MilestoneSystem.Milestone m)
        {
            // The tier is the milestone's index in MilestoneSystem.Milestones. A milestone not
            // found there gives -1 and nothing is shown; tier 0 is displayed as "1".
            int tier = Array.IndexOf(MilestoneSystem.Milestones, m);
            if (tier < 0) return;

            // Replacing an open card removes it at once without a fade and leaves the clock
            // frozen, so resumeSpeed is not overwritten with 0.
            if (overlay != null)
            {
                overlay.RemoveFromHierarchy();
            }
            else if (clock != null)
            {
                resumeSpeed = clock.Speed;
                clock.SetSpeed(0);
            }
            // Resetting this lets a card that replaced one still fading out be closed again.
            closing = false;

            overlay = new VisualElement();
            overlay.AddToClassList("blocks-input");
            // Zero insets on an absolute element stretch the overlay over the whole root; the flex
            // settings centre the card.
            overlay.style.position = Position.Absolute; overlay.style.left = 0; overlay.style.right = 0; overlay.style.top = 0; overlay.style.bottom = 0;
            overlay.style.justifyContent = Justify.Center; overlay.style.alignItems = Align.Center;
            overlay.style.backgroundColor = new Color(0.01f, 0.02f, 0.04f, 0.62f);

            card = BuildCard(m, tier);
            overlay.Add(card);
            root.Add(overlay);

            UiSound.Play(Synth.Fanfare, 0.9f);

            // With reduced motion the card appears at full opacity and scale, and no confetti is
            // spawned.
            if (ReduceMotion) return;

            // animated entrance
            overlay.style.opacity = 0f;
            card.style.scale = new Scale(new Vector3(0.9f, 0.9f, 1f));
            // Local copies keep the lambdas bound to this overlay and card even after a later Show
            // reassigns the fields.
            VisualElement o = overlay;
            Animate(o, 0.25f, 0f, p => o.style.opacity = p);
            VisualElement c = card;
            Animate(c, 0.45f, 0.05f, p =>
            {
                // LerpUnclamped lets the overshoot through. With overshoot 1.7 the ease peaks near
                // 1.10 at about t = 0.58, so the card briefly grows to about 1.01 before settling
                // at 1.
                float s = Mathf.LerpUnclamped(0.9f, 1f, EaseOutBack(p, 1.7f));
                c.style.scale = new Scale(new Vector3(s, s, 1f));
            });

            // the badge pops in on top
            VisualElement badge = card.Q("badge");
            if (badge != null)
            {
                badge.style.scale = new Scale(new Vector3(0f, 0f, 1f));
                // With overshoot 2.4 the badge scale rises from 0, peaks near 1.18 and settles at
                // 1, starting 0.2 s after Show.
                Animate(badge, 0.5f, 0.2f, p =>
                {
                    float s = EaseOutBack(p, 2.4f);
                    badge.style.scale = new Scale(new Vector3(s, s, 1f));
                });
            }

            // The 180 ms delay gives the overlay time to get a resolved layout size; Confetti
            // returns early if it has none.
            overlay.schedule.Execute(() => Confetti(o)).ExecuteLater(180);
        }

        /// <summary>Close the window and resume the sim.</summary>
        public void Close()
        {
            // Calling Close again, or with no window open, has no effect.
            if (overlay == null || closing) return;
            closing = true;
            VisualElement o = overlay;
            if (ReduceMotion)
            {
                Finish();
                return;
            }

            // The overlay fades out over 0.18 s, then Finish runs. Finish is a local function, so
            // it can be used before its declaration.
            Animate(o, 0.18f, 0f, p => o.style.opacity = 1f - p, Finish);
            void Finish()
            {
                o.RemoveFromHierarchy();
                // If Show replaced the overlay before this fade ended, the newer card stays open
                // and the clock stays frozen.
                if (overlay == o)
                {
                    overlay = null;
                    card = null;
                    // The speed is restored only if the clock is still at 0 and a positive speed
                    // was remembered. A game that was already paused stays paused, and a speed
                    // changed elsewhere meanwhile is left alone.
                    if (clock != null && clock.Speed == 0 && resumeSpeed > 0) clock.SetSpeed(resumeSpeed);
                }
            }
        }

        // ---- card -----------------------------------------------------------------------------

        private VisualElement BuildCard(MilestoneSystem.Milestone m, int tier)
        {
            VisualElement card = new();
            UiKit.Window(card);
            // 560 px wide, but never more than 92 % of the parent, so narrow screens shrink it.
            card.style.width = 560; card.style.maxWidth = Length.Percent(92f); card.style.overflow = Overflow.Hidden;

            VisualElement headBand = new();
            headBand.style.alignItems = Align.Center;
            headBand.style.paddingTop = 22;
            headBand.style.paddingBottom = 18;
            // The header band uses the accent hue at low alpha as its background and a stronger
            // alpha for its bottom rule.
            headBand.style.backgroundColor = new Color(UiKit.Accent.r, UiKit.Accent.g, UiKit.Accent.b, 0.12f);
            headBand.style.borderBottomWidth = 2;
            headBand.style.borderBottomColor = new Color(UiKit.Accent.r, UiKit.Accent.g, UiKit.Accent.b, 0.55f);

            Label kicker = UiBlocks.Text("NEUE STADTSTUFE ERREICHT", 12, UiKit.Accent, true);
            kicker.style.letterSpacing = 2.4f;
            headBand.Add(kicker);
            headBand.Add(Badge(tier));
            card.Add(headBand);

            VisualElement body = new();
            UiBlocks.Padding(body, 18f, 28f);
            body.style.alignItems = Align.Stretch;
            card.Add(body);

            Label title = UiBlocks.Text(m.Name, 38, Color.white, true);
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            body.Add(title);

            // The article is "ein" only for "Dorf" and "eine" for every other name. The population
            // is read live from CityStats and formatted N0 with the German culture, for example
            // 12.500.
            Label sub = UiBlocks.Text($"QuaveLor ist jetzt {(m.Name == "Dorf" ? "ein" : "eine")} {m.Name} – mit {CityStats.Population.ToString("N0", UiBlocks.German)} Einwohnern.", 14, UiKit.Dim);
            sub.style.unityTextAlign = TextAnchor.MiddleCenter;
            sub.style.whiteSpace = WhiteSpace.Normal;
            sub.style.marginTop = 4;
            body.Add(sub);

            body.Add(Ladder(tier));

            // rewards
            VisualElement reward = new();
            reward.style.flexDirection = FlexDirection.Row;
            reward.style.marginTop = 18;
            // The grant comes from the milestone; the "+5 Punkte" tile is fixed text and is not
            // read from m.
            reward.Add(Tile("Zuschuss vom Land", "+" + UiBlocks.FormatMoney(m.Grant), UiKit.Good));
            VisualElement gap = new();
            gap.style.width = 10;
            reward.Add(gap);
            reward.Add(Tile("Zustimmung", "+5 Punkte", UiKit.Accent));
            body.Add(reward);

            // what is unlocked
            List<BuildingDefinition> unlocks = MilestoneSystem.UnlocksOf(tier, catalog);
            // The "Neu freigeschaltet" section only appears when there is a perk text or at least
            // one unlocked building.
            if (!string.IsNullOrEmpty(m.Perk) || unlocks.Count > 0)
            {
                body.Add(UiBlocks.Section("Neu freigeschaltet"));
                if (!string.IsNullOrEmpty(m.Perk))
                {
                    Label perk = UiBlocks.Text(m.Perk, 13, Color.white);
                    perk.style.whiteSpace = WhiteSpace.Normal;
                    perk.style.marginTop = 2;
                    body.Add(perk);
                }

                if (unlocks.Count > 0)
                {
                    VisualElement chips = new();
                    chips.style.flexDirection = FlexDirection.Row;
                    chips.style.flexWrap = Wrap.Wrap;
                    chips.style.marginTop = 8;
                    // At most nine chips are shown. For example, 12 unlocks give nine named chips
                    // plus a "+3 weitere" chip, which passes Color.clear so Chip draws no dot for
                    // it.
                    for (int i = 0; i < unlocks.Count && i < 9; i++)
                        chips.Add(Chip(unlocks[i].displayName, unlocks[i].iconColor));
                    if (unlocks.Count > 9) chips.Add(Chip($"+{unlocks.Count - 9} weitere", Color.clear));
                    body.Add(chips);
                }
            }

            // what is next
            MilestoneSystem.Milestone next = tier + 1 < MilestoneSystem.Milestones.Length ? MilestoneSystem.Milestones[tier + 1] : null;
            VisualElement nextBox = new();
            nextBox.style.marginTop = 16;
            nextBox.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
            UiBlocks.Radius(nextBox, 8f);
            UiBlocks.Padding(nextBox, 9f, 12f);
            if (next != null)
            {
                nextBox.Add(UiBlocks.Text($"Nächstes Ziel: {next.Name}", 13, Color.white, true));
                // Happiness is printed without decimals. The money and no-deficit clauses are
                // appended only when that milestone requires them.
                string goal = $"{next.Population.ToString("N0", UiBlocks.German)} Einwohner · {next.Happiness:0} % Zufriedenheit";
                if (next.Money > 0) goal += $" · {UiBlocks.FormatMoney(next.Money)} in der Kasse";
                if (next.PositiveBalance) goal += " · kein Defizit";
                Label goalText = UiBlocks.Text(goal, 12, UiKit.Dim);
                goalText.style.whiteSpace = WhiteSpace.Normal;
                goalText.style.marginTop = 2;
                nextBox.Add(goalText);
            }
            else
            {
                nextBox.Add(UiBlocks.Text("Höchste Stufe erreicht – mehr geht nicht!", 13, UiKit.Accent, true));
            }
            body.Add(nextBox);

            // The button calls Close, the same path the Enter and Space keys take.
            Button close = new(Close) { text = "Weiter bauen" };
            close.style.alignSelf = Align.Center;
            close.style.marginTop = 18;
            close.style.height = 40;
            close.style.width = 210;
            close.style.fontSize = 15;
            close.style.color = Dark;
            close.style.backgroundColor = UiKit.Accent;
            UiBlocks.Border(close, 0f, Color.clear);
            UiBlocks.Radius(close, 10f);
            body.Add(UiKit.Hover(close));

            Label hint = UiBlocks.Text("Enter oder Leertaste", 11, new Color(1f, 1f, 1f, 0.35f));
            hint.style.unityTextAlign = TextAnchor.MiddleCenter;
            hint.style.marginTop = 6;
            body.Add(hint);

            return card;
        }

        /// <summary>A round badge with the tier number on a medallion.</summary>
        private static VisualElement Badge(int tier)
        {
            // Show looks the medal up by its name. PickingMode.Ignore keeps it from taking pointer
            // events.
            VisualElement medal = new()
            {
                name = "badge",
                pickingMode = PickingMode.Ignore,
                style =
                {
                    width = 88, height = 88, marginTop = 12,
                    alignItems = Align.Center, justifyContent = Justify.Center,
                    backgroundColor = UiKit.Accent
                }
            };
            // A radius of half the 88 px size makes the medal a circle.
            UiBlocks.Radius(medal, 44f);
            UiBlocks.Border(medal, 4f, new Color(1f, 1f, 1f, 0.28f));

            Label num = UiBlocks.Text((tier + 1).ToString(), 36, Dark, true);
            num.style.unityTextAlign = TextAnchor.MiddleCenter;
            // Negative top margins pull the number and the "STUFE" caption closer together inside
            // the medal.
            num.style.marginTop = -4;
            num.style.textShadow = new TextShadow { color = Color.clear };
            medal.Add(num);

            Label sub = UiBlocks.Text("STUFE", 10, Dark, true);
            sub.style.letterSpacing = 1.6f;
            sub.style.marginTop = -4;
            sub.style.textShadow = new TextShadow { color = Color.clear };
            medal.Add(sub);
            return medal;
        }

        /// <summary>Progress dots along the whole class ladder.</summary>
        private static VisualElement Ladder(int tier)
        {
            VisualElement wrap = new();
            wrap.style.marginTop = 18;
            VisualElement row = new();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;
            // N milestones give N dots and N−1 connectors, each connector placed before its dot.
            // For example, with tier 2 of 5, dots 0–2 and the connectors before dots 1 and 2 use
            // the accent colour, dot 2 is 18 px with a white ring, and the rest are dim 10 px
            // dots.
            for (int i = 0; i < MilestoneSystem.Milestones.Length; i++)
            {
                if (i > 0)
                {
                    VisualElement line = new();
                    line.style.width = 26;
                    line.style.height = 3;
                    line.style.backgroundColor = i <= tier ? UiKit.Accent : new Color(1f, 1f, 1f, 0.12f);
                    row.Add(line);
                }

                bool current = i == tier;
                float d = i == tier ? 18 : 10;
                VisualElement dot = new();
                dot.style.width = d;
                dot.style.height = d;
                UiBlocks.Radius(dot, d / 2f);
                dot.style.backgroundColor = i <= tier ? UiKit.Accent : new Color(1f, 1f, 1f, 0.16f);
                if (current) UiBlocks.Border(dot, 3f, new Color(1f, 1f, 1f, 0.7f));
                dot.tooltip = MilestoneSystem.Milestones[i].Name;
                row.Add(dot);
            }

            wrap.Add(row);
            Label caption = UiBlocks.Text($"Stufe {tier + 1} von {MilestoneSystem.Milestones.Length}", 11, UiKit.Dim);
            caption.style.unityTextAlign = TextAnchor.MiddleCenter;
            caption.style.marginTop = 6;
            wrap.Add(caption);
            return wrap;
        }

        private static VisualElement Tile(string caption, string value, Color color)
        {
            VisualElement tile = new();
            tile.style.flexGrow = 1;
            // flexGrow 1 with a flexBasis of 0 makes the tiles in a row share its width equally,
            // whatever their text length.
            tile.style.flexBasis = 0;
            tile.style.alignItems = Align.Center;
            tile.style.backgroundColor = new Color(1f, 1f, 1f, 0.05f);
            UiBlocks.Border(tile, 1f, new Color(1f, 1f, 1f, 0.06f));
            UiBlocks.Radius(tile, 10f);
            UiBlocks.Padding(tile, 10f, 12f);
            tile.Add(UiBlocks.Text(caption.ToUpperInvariant(), 10, UiKit.Dim, true));
            Label v = UiBlocks.Text(value, 22, color, true);
            v.style.marginTop = 2;
            tile.Add(v);
            return tile;
        }

        private static VisualElement Chip(string label, Color dot)
        {
            VisualElement chip = new();
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            chip.style.marginRight = 6;
            chip.style.marginBottom = 6;
            chip.style.backgroundColor = new Color(1f, 1f, 1f, 0.07f);
            UiBlocks.Radius(chip, 12f);
            UiBlocks.Padding(chip, 4f, 10f);
            // A fully transparent colour suppresses the dot. Otherwise the dot is drawn opaque
            // whatever alpha was passed.
            if (dot.a > 0f)
            {
                VisualElement d = new();
                d.style.width = 8;
                d.style.height = 8;
                d.style.marginRight = 6;
                d.style.backgroundColor = new Color(dot.r, dot.g, dot.b, 1f);
                UiBlocks.Radius(d, 4f);
                chip.Add(d);
            }

            chip.Add(UiBlocks.Text(label, 12, Color.white));
            return chip;
        }

        // ---- animation helpers ------------------------------------------------------------------

        /// <summary>Falling confetti bursting out of both sides of the card.</summary>
        private static void Confetti(VisualElement overlay)
        {
            // The overlay may have been closed within the 180 ms delay; in that case it has no
            // panel and no confetti is made.
            if (overlay.panel == null) return;
            float w = overlay.resolvedStyle.width;
            float h = overlay.resolvedStyle.height;
            if (float.IsNaN(w) || w < 10f) return;

            VisualElement layer = new() { pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.left = 0; layer.style.right = 0; layer.style.top = 0; layer.style.bottom = 0;
            overlay.Add(layer);

            // 90 pieces alternate sides: even indexes start at 18 % of the width, odd ones at 82
            // %, both at 30 % of the height. They fly inward at 80–440 px/s and upward at 380–800
            // px/s.
            System.Random rng = new();
            var pieces = new List<(VisualElement el, Vector2 pos, Vector2 vel, float spin, float angle)>();
            for (int i = 0; i < 90; i++)
            {
                VisualElement el = new() { pickingMode = PickingMode.Ignore };
                el.style.position = Position.Absolute;
                el.style.width = 6f + (float)rng.NextDouble() * 6f;
                el.style.height = 4f + (float)rng.NextDouble() * 4f;
                el.style.backgroundColor = ConfettiColors[rng.Next(ConfettiColors.Length)];
                UiBlocks.Radius(el, 1.5f);
                layer.Add(el);

                bool left = i % 2 == 0;
                Vector2 pos = new(left ? w * 0.18f : w * 0.82f, h * 0.3f);
                Vector2 vel = new((left ? 1f : -1f) * (80f + (float)rng.NextDouble() * 360f), -(380f + (float)rng.NextDouble() * 420f));
                // Spin is between −450 and +450 degrees per second, and the starting angle is
                // random within 0–360.
                pieces.Add((el, pos, vel, ((float)rng.NextDouble() - 0.5f) * 900f, (float)rng.NextDouble() * 360f));
            }

            float start = Time.unscaledTime;
            float last = start;
            layer.schedule.Execute(() =>
            {
                float t = Time.unscaledTime;
                // The step is capped at 0.05 s, so a stalled frame does not make the pieces jump.
                float dt = Mathf.Min(0.05f, t - last);
                float age = t - start;
                last = t;
                // Opacity stays 1 until an age of 2.4 s, then falls linearly to 0 at 3.2 s; for
                // example, an age of 2.8 s gives 0.5.
                float fade = Mathf.Clamp01((3.2f - age) / 0.8f);
                for (int i = 0; i < pieces.Count; i++)
                {
                    // The tuples are values, so the updated position, velocity and angle are
                    // written back into the list at the end of the loop.
                    var (el, pos, vel, spin, angle) = pieces[i];
                    vel.y += 900f * dt;                    // gravity
                    vel *= 1f - 1.1f * dt;                 // air drag
                    pos += vel * dt;
                    angle += spin * dt;
                    // The sine sway of ±6 px uses the index as its phase so the pieces drift out
                    // of step. It only offsets the drawn position and is not added to pos.
                    el.style.left = pos.x + Mathf.Sin(age * 6f + i) * 6f;
                    el.style.top = pos.y;
                    el.style.rotate = new Rotate(new Angle(angle));
                    el.style.opacity = fade;
                    pieces[i] = (el, pos, vel, spin, angle);
                }
            }).Every(16).Until(() =>
            {
                // The loop stops after 3.2 s, or sooner once the layer has left the panel, for
                // example when the window closes; the layer is then removed.
                bool done = Time.unscaledTime - start > 3.2f || layer.panel == null;
                if (done) layer.RemoveFromHierarchy();
                return done;
            });
        }

        /// <summary>Drive a 0..1 progress value over <paramref name="duration"/> seconds with an optional delay.</summary>
        private static void Animate(VisualElement owner, float duration, float delay, Action<float> apply, Action done = null)
        {
            // Applying 0 at once puts the element in its start state for the whole delay, before
            // the first scheduled tick.
            float start = Time.unscaledTime + delay;
            apply(0f);
            bool finished = false;
            owner.schedule.Execute(() =>
            {
                float p = Mathf.Clamp01((Time.unscaledTime - start) / duration);
                // While still inside the delay, the tick returns without changing anything.
                if (Time.unscaledTime < start) return;
                apply(p);
                // The finished flag makes done run exactly once, and Until then stops the
                // repeating item. The item repeats about every 16 ms.
                if (p >= 1f && !finished)
                {
                    finished = true;
                    done?.Invoke();
                }
            }).Every(16).Until(() => finished);
        }

        /// <summary>
        /// The curve gives 0 at t = 0 and 1 at t = 1, rising above 1 in between by an amount that
        /// grows with overshoot.
        /// </summary>
        private static float EaseOutBack(float t, float overshoot = 1.7f)
        {
            float x = t - 1f;
            return 1f + (overshoot + 1f) * x * x * x + overshoot * x * x;
        }
    }
}
