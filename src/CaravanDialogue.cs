/*
 * Shows a clickable marker over each caravan that can currently be traded with, and opens a
 * centred dialogue panel when one is clicked. Tick hooks Frame into the scene tree's per-frame
 * signal once. Frame then closes a stale dialogue, prunes markers and positions one button per
 * tradeable caravan above its leader pawn. OpenDialogue pauses world time and builds option rows.
 * Trade hands the pause over to TradePanel, the talk rows rewrite the body text, and dismiss or
 * close free the panel and try to unpause. All state is static, so at most one dialogue and one
 * marker set exist at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshWealth;

/// <summary>Click a live caravan's marker on the map for its dialogue. Time pauses while talking
/// (World.Active.Time.SetPaused), and resumes once neither the dialogue nor the trade panel holds it —
/// see PauseForInteraction/MaybeUnpause.</summary>
public static class CaravanDialogue
{
    /// <summary>
    /// Palette for markers, panel border, text and option rows; CReward marks rows that pay out,
    /// such as delivering a contract or taking an offer.
    /// </summary>
    private static readonly Color CCharcoal = new Color(0.070f, 0.075f, 0.090f, 1f);
    private static readonly Color CGold     = new Color(0.960f, 0.820f, 0.400f, 1f);
    private static readonly Color CInk      = new Color(0.900f, 0.920f, 0.960f, 1f);
    private static readonly Color CInkDim   = new Color(0.660f, 0.700f, 0.760f, 1f);
    private static readonly Color CReward   = new Color(0.560f, 0.870f, 0.520f, 1f);

    // ---- Contracts: a faction may offer a deliverable on a deadline, paid in credits ----
    // The offer rolled for the current conversation.
    private static TradeRequests.Contract _offer;

    // ---- Interact markers: click a live caravan's marker on the map → dialogue ----
    private static bool _frameHooked;
    /// <summary>
    /// Parent layer of every marker button. Freeing it frees all markers at once, which is why
    /// ClearMarkers and EnsureMarkerLayer also empty _markers.
    /// </summary>
    private static CanvasLayer _markerLayer;
    /// <summary>
    /// One button per caravan. Frame removes an entry as soon as its caravan leaves the tradeable
    /// set.
    /// </summary>
    private static readonly Dictionary<TradeCaravan, Button> _markers = new Dictionary<TradeCaravan, Button>();

    /// <summary>
    /// The open dialogue's layer; null or freed means no dialogue. _dlgCaravan is the caravan it
    /// speaks for, and _dlgBody is the text the talk and contract rows overwrite.
    /// </summary>
    private static CanvasLayer _dlg;
    private static TradeCaravan _dlgCaravan;
    private static Label _dlgBody;

    /// <summary>
    /// Can be called every update. It subscribes Frame to ProcessFrame the first time a SceneTree
    /// is reachable through GameRoot.MainNode, and returns early on every later call.
    /// </summary>
    public static void Tick()
    {
        try
        {
            if (_frameHooked) return;
            SceneTree tree = GameRoot.MainNode?.GetTree();
            if (tree == null) return;
            // The flag is set only after the subscription succeeds, so a missing tree or an
            // exception leaves it false and the next Tick tries again.
            tree.ProcessFrame += Frame;
            _frameHooked = true;
        }
        catch (Exception e) { WealthMod.Log("[dlg] frame hook error: " + e.Message); }
    }

    /// <summary>Every frame: put an "interact" button over each caravan that can be traded with,
    /// clean up buttons for caravans that left, and close an open dialogue whose caravan can no
    /// longer be traded with (so a stale speech box never outlives its subject).</summary>
    private static void Frame()
    {
        try
        {
            // Runs before the marker pass, so a dialogue whose caravan is no longer tradeable
            // closes this frame even when no caravans remain at all.
            if (IsDialogueOpen && !TradeState.CanTradeWith(_dlgCaravan)) CloseDialogue();

            List<TradeCaravan> live = TradeState.Caravans.Where(TradeState.CanTradeWith).ToList();
            // With nothing tradeable the whole marker layer is freed, and a pause this class made
            // is released unless the dialogue or trade panel still needs it.
            if (live.Count == 0) { ClearMarkers(); MaybeUnpause(); return; }

            EnsureMarkerLayer();

            // Drop markers whose caravan has gone.
            foreach (TradeCaravan c in _markers.Keys.ToList())
            {
                // The loop walks a ToList copy of the keys because entries are removed inside it;
                // removing from a Dictionary while enumerating its Keys directly would throw.
                if (!live.Contains(c))
                {
                    // Any exception from freeing is swallowed so the dictionary entry is still
                    // removed.
                    try { _markers[c].QueueFree(); } catch { }
                    _markers.Remove(c);
                }
            }

            // Keep one marker per live caravan, placed just above it.
            for (int i = 0; i < live.Count; i++) TrackMarker(live[i], i);
        }
        catch (Exception e) { WealthMod.Log("[dlg] frame error: " + e.Message); }
    }

    /// <summary>
    /// Reuses the caravan's button, or builds one when it is absent or freed, then projects the
    /// leader pawn's head position to screen space. The index stacks buttons upward so caravans
    /// standing close together do not cover each other's markers.
    /// </summary>
    private static void TrackMarker(TradeCaravan car, int index)
    {
        Button btn;
        // A stored button can be invalid after the marker layer was freed and recreated, so
        // validity is checked, not just presence.
        if (!_markers.TryGetValue(car, out btn) || btn == null || !GodotObject.IsInstanceValid(btn))
        {
            btn = BuildMarker(car);
            if (btn == null) return;
            _markers[car] = btn;
        }
        try
        {
            Camera3D cam = CameraManager.Main;
            Ascent.Entities.Agent pawn = car.LeaderPawn;
            // The button is hidden rather than removed, so it stays in _markers and reappears once
            // a camera and spawned pawn exist.
            if (cam == null || pawn == null || !pawn.IsSpawned) { btn.Visible = false; return; }

            Godot.Vector3 world = pawn.PositionWorld + Godot.Vector3.Up * 2.2f;   // head height
            // UnprojectPosition also yields a screen point for positions behind the camera, so
            // those are rejected first.
            if (cam.IsPositionBehind(world)) { btn.Visible = false; return; }
            Vector2 scr = cam.UnprojectPosition(world);
            Vector2 view = btn.GetViewport().GetVisibleRect().Size;
            // The button stays visible up to 100 px beyond the left or right edge and 40 px beyond
            // the top or bottom before it is hidden.
            if (scr.X < -100f || scr.Y < -40f || scr.X > view.X + 100f || scr.Y > view.Y + 40f)
            { btn.Visible = false; return; }

            btn.Visible = true;
            // The button's bottom-centre is anchored on the projected point, then it is lifted by
            // index rows. Example: point (500, 300), size 128×32, index 1 → (500−64, 300−32−1×36)
            // = (436, 232).
            Vector2 pos = scr - btn.Size * new Vector2(0.5f, 1f) - new Vector2(0f, index * (btn.Size.Y + 4f));
            // Rounding keeps the button on whole-pixel coordinates, whatever the projection
            // returns.
            btn.Position = new Vector2(Mathf.Round(pos.X), Mathf.Round(pos.Y));
        }
        catch { if (btn != null) btn.Visible = false; }
    }

    /// <summary>
    /// Layer 80 sits below the dialogue's 96, so an open dialogue draws over the markers.
    /// Recreating the layer empties _markers, because the old buttons died with the old layer;
    /// TrackMarker rebuilds them on the next pass.
    /// </summary>
    private static void EnsureMarkerLayer()
    {
        if (_markerLayer != null && GodotObject.IsInstanceValid(_markerLayer)) return;
        Godot.Node host = UiHost();
        // Without a host, _markerLayer stays null and BuildMarker returns null, so TrackMarker
        // skips that caravan this frame.
        if (host == null) return;
        _markerLayer = new CanvasLayer { Layer = 80, Name = "AshCaravanMarkers" };
        host.AddChild(_markerLayer);
        _markers.Clear();
    }

    /// <summary>
    /// The marker is labelled with the caravan's specialty. It uses one stylebox for normal, hover
    /// and pressed, so it looks the same under the mouse. Pressing calls OpenDialogue for the
    /// captured caravan, which itself ignores the click if a dialogue is already open or the
    /// caravan can no longer trade.
    /// </summary>
    private static Button BuildMarker(TradeCaravan car)
    {
        try
        {
            EnsureMarkerLayer();
            if (_markerLayer == null) return null;

            Button b = new Button { Text = "⚑ " + TradeCaravan.SpecialtyLabel(car.Specialty), Size = new Vector2(128f, 32f) };
            b.AddThemeFontSizeOverride("font_size", 14);
            var style = new StyleBoxFlat { BgColor = new Godot.Color(0.100f, 0.110f, 0.130f, 0.97f) };
            style.BorderColor = CGold; style.SetBorderWidthAll(2); style.SetCornerRadiusAll(6);
            style.SetContentMarginAll(4f);
            b.AddThemeStyleboxOverride("normal", style); b.AddThemeStyleboxOverride("hover", style); b.AddThemeStyleboxOverride("pressed", style);
            b.AddThemeColorOverride("font_color", CGold);

            b.Pressed += () => OpenDialogue(car);
            _markerLayer.AddChild(b);
            return b;
        }
        catch (Exception e) { WealthMod.Log("[dlg] marker build error: " + e.Message); return null; }
    }

    private static void ClearMarkers()
    {
        // The buttons are children of the layer, so freeing the layer removes them all; the
        // dictionary is just emptied afterwards.
        try { if (_markerLayer != null && GodotObject.IsInstanceValid(_markerLayer)) _markerLayer.QueueFree(); }
        catch { }
        _markerLayer = null;
        _markers.Clear();
    }

    /// <summary>
    /// FreeDialogue nulls _dlg, so this turns false at once, before the queued free has actually
    /// happened.
    /// </summary>
    public static bool IsDialogueOpen => _dlg != null && GodotObject.IsInstanceValid(_dlg);

    /// <summary>Open a dialogue with a specific caravan. Public so other UI can open the same box
    /// for that same caravan.</summary>
    public static void OpenDialogue(TradeCaravan car)
    {
        // One dialogue at a time: a click while one is open does nothing.
        if (IsDialogueOpen || !TradeState.CanTradeWith(car)) return;
        try
        {
            _dlgCaravan = car;
            _offer = null;                              // fresh contract roll per conversation
            // The pause is taken before the UI is built; if building throws, the catch below calls
            // CloseDialogue, which releases it again.
            PauseForInteraction();

            Godot.Node host = UiHost();
            if (host == null) return;
            Vector2 view = GameRoot.MainNode.GetViewport().GetVisibleRect().Size;

            // Layer 96 draws above the marker layer at 80.
            _dlg = new CanvasLayer { Layer = 96, Name = "AshCaravanDialogue" };
            host.AddChild(_dlg);

            // UiScale multiplies offsets and row sizes inside the panel; the panel size itself
            // comes from the viewport.
            float s = WealthTunables.UiScale;
            // Width is 44% of the viewport clamped to 660–1080 and height 54% clamped to 480–760;
            // each goes through PanelLayout.Grow before centring. Example: 1920×1080 gives 844.8 ×
            // 583.2 before Grow.
            float pw = PanelLayout.Grow(Mathf.Clamp(view.X * 0.440f, 660f, 1080f), view.X);
            float ph = PanelLayout.Grow(Mathf.Clamp(view.Y * 0.540f, 480f, 760f), view.Y);
            float px = (view.X - pw) / 2f, py = (view.Y - ph) / 2f;
            var panel = new Panel { Position = new Vector2(px, py), Size = new Vector2(pw, ph) };
            var style = new StyleBoxFlat { BgColor = CCharcoal };
            style.BorderColor = CGold; style.SetBorderWidthAll(1); style.BorderWidthLeft = 5; style.SetCornerRadiusAll(10);
            panel.AddThemeStyleboxOverride("panel", style);
            _dlg.AddChild(panel);

            string fLabel = TradeCaravan.FactionLabel(car.Faction);
            Label titleLbl = MakeLabel(panel, fLabel + " Caravan  ·  " + TradeCaravan.SpecialtyLabel(car.Specialty),
                new Vector2(28f * s, 20f * s), 24, CGold);
            // Title and meta lines take the panel width minus a scaled 28 px margin on each side
            // and clip, so long faction or location names are cut off instead of running past the
            // border.
            titleLbl.CustomMinimumSize = new Vector2(pw - 56f * s, 0f);
            titleLbl.Size = new Vector2(pw - 56f * s, 32f * s);
            titleLbl.ClipText = true;
            string wants = CaravanCatalog.WantsLabel(car.Faction);
            string wantsBit = string.IsNullOrEmpty(wants) ? "" : "  ·  buys " + wants + " at a premium";
            // The meta line shows the faction's standing tier and raw value, the days until the
            // caravan leaves (counted from TradeState.Now), and the wanted goods when the catalog
            // names any.
            Label metaLbl = MakeLabel(panel,
                $"from {car.LocationName}  ·  standing: {FactionRep.TierName(FactionRep.Get(car.Faction))} ({FactionRep.Get(car.Faction)})" +
                $"  ·  leaves in {car.DaysLeft(TradeState.Now())}d" + wantsBit,
                new Vector2(28f * s, 56f * s), 14, CInkDim);
            metaLbl.CustomMinimumSize = new Vector2(pw - 56f * s, 0f);
            metaLbl.Size = new Vector2(pw - 56f * s, 22f * s);
            metaLbl.ClipText = true;

            // The body starts as a random faction greeting. The wrap box is 132 scaled px tall, so
            // longer text is clipped.
            _dlgBody = MakeWrapLabel(panel, WealthI18n.L(Pick(Greetings, car.Faction)),
                new Vector2(28f * s, 96f * s), pw - 56f * s, 132f * s, 16, CInk);

            // ---- options (fixed rows, stacked up from the panel's bottom edge) ----
            var choices = new List<string> { WealthI18n.L("\"What are you selling?\"   —   Trade") };
            // Three parallel lists: row i is choices[i], colors[i] and actions[i], so every row
            // must add to all three or labels and actions fall out of step.
            var colors = new List<Color> { CGold };
            // Leaving for trade keeps time paused: TradePanel then holds the pause, and
            // OnTradeClosed releases it.
            var actions = new List<Action> { () => { CloseDialogueKeepPaused(); TradePanel.Open(car); } };

            // ---- The contract option ----
            (string optLabel, Color optColor, Action optAction) = ContractOption(car);
            // A null label means no contract row this time, and the row is skipped entirely.
            if (optLabel != null) { choices.Add(optLabel); colors.Add(optColor); actions.Add(optAction); }

            choices.Add(WealthI18n.L("\"Any news from the road?\""));
            colors.Add(CInk);
            // Each click draws a new random line, so repeated clicks may show the same or a
            // different line.
            actions.Add(() => _dlgBody.Text = WealthI18n.L(Pick(News, car.Faction)));

            choices.Add(WealthI18n.L("\"Where are you headed?\""));
            colors.Add(CInk);
            actions.Add(() => _dlgBody.Text = WealthI18n.L(Pick(Destination, car.Faction)));

            choices.Add(WealthI18n.L("\"What happened here — before?\""));
            colors.Add(CInk);
            actions.Add(() => _dlgBody.Text = WealthI18n.L(Pick(Rumor, car.Faction)));

            choices.Add(WealthI18n.L("\"Safe travels.\"   —   Send them on their way"));
            colors.Add(CGold);
            // The dialogue is freed first, so _dlgCaravan is already null when Dismiss runs.
            actions.Add(() => { CloseDialogue(); TradeState.Dismiss(car); });

            choices.Add(WealthI18n.L("Close   —   keep them here"));
            colors.Add(CInkDim);
            // Leaves the caravan in place; CloseDialogue releases the pause if the trade panel
            // isn't open.
            actions.Add(() => CloseDialogue());

            float oh = 42f * s, gap = 9f * s;
            // Rows stack up from the bottom edge. Each row is 42 px plus a 9 px gap, scaled.
            // Example: s = 1, ph = 583.2 and 7 rows give a first-row top of 583.2 − 7×51 − 6 =
            // 220.2. The last row then ends 15 px above the bottom.
            float oy = ph - choices.Count * (oh + gap) - 6f * s;
            float ox = 28f * s, ow = pw - 56f * s;
            for (int i = 0; i < choices.Count; i++)
            {
                AddOption(panel, choices[i], ox, oy + i * (oh + gap), ow, oh, colors[i], actions[i]);
            }
            // The log records whether this class made the pause or time was already stopped.
            WealthMod.Log("[dlg] dialogue opened (sim paused=" + _wePaused + ")");
        }
        catch (Exception e) { WealthMod.Log("[dlg] open error: " + e); CloseDialogue(); }
    }

    /// <summary>The contract row text + colour + action for a caravan's contract state.
    /// Active contract → fulfill-if-held / remind otherwise. Nothing active → a fresh
    /// roll, unless the faction is still on cooldown.</summary>
    private static (string, Color, Action) ContractOption(TradeCaravan car)
    {
        try
        {
            // An active contract outranks the cooldown and new offers, and it is looked up by
            // faction, not by this particular caravan.
            TradeRequests.Contract active = TradeRequests.ActiveFor(car.Faction);
            if (active != null)
            {
                // The item's label is preferred; DecName is used when the contract carries no item
                // object.
                string item = active.Item?.Label ?? active.DecName;
                // The deliver row appears only when CanFulfill passes; its action rewrites the
                // body only if Fulfill returns true, otherwise the text stays as it was.
                if (TradeRequests.CanFulfill(active))
                    return (WealthI18n.F("★ Deliver {0} {1}  —  fulfill contract (+{2:n0} cr)",
                                new object[] { active.Quantity, item, active.RewardCredits }), CReward,
                        () => { if (TradeRequests.Fulfill(active))
                                _dlgBody.Text = WealthI18n.F("\"Good. That's what we needed.\"  Contract fulfilled — {0:n0} credits paid, and their regard for you rises.",
                                                    new object[] { active.RewardCredits }); });
                else
                    return (WealthI18n.F("Contract: owe {0} {1} by day {2:0} ({3}d left)",
                                new object[] { active.Quantity, item, active.DeadlineDay, active.DaysLeft(TradeState.Now()) }), CInkDim,
                        () => _dlgBody.Text = WealthI18n.F("\"You still owe us {0} {1}. Bring it before day {2:0} and there's {3:n0} credits in it for you.\"",
                                                  new object[] { active.Quantity, item, active.DeadlineDay, active.RewardCredits }));
            }

            // The cooldown is consulted only when no contract is active; a positive value shows a
            // no-work row instead of an offer.
            int cool = TradeRequests.CooldownDaysLeft(car.Faction, TradeState.Now());
            if (cool > 0)
                return (WealthI18n.F("\"No work right now — check back in ~{0}d.\"", new object[] { cool }), CInkDim,
                    () => _dlgBody.Text = WealthI18n.L("\"We've no jobs for you at the moment. Trade brought us here today. Ask again down the road.\""));

            // OpenDialogue resets _offer to null, so each conversation rolls afresh once;
            // RollOffer may return null, which yields no contract row.
            if (_offer == null) _offer = TradeRequests.RollOffer(car.Faction, TradeState.Now());
            // An offer is shown only if it belongs to this caravan's faction.
            if (_offer != null && _offer.Faction == car.Faction)
            {
                string item = _offer.Item?.Label ?? _offer.DecName;
                return (WealthI18n.F("\"Got work for us?\"  —  bring {0} {1} → +{2:n0} cr",
                            new object[] { _offer.Quantity, item, _offer.RewardCredits }), CReward,
                    () => { TradeRequests.Accept(_offer);
                            // After Accept the body states the terms, including the deadline day,
                            // which the row label itself does not show.
                            _dlgBody.Text = WealthI18n.F("\"Bring us {0} {1} by day {2:0}. Do it and there's {3:n0} credits and our goodwill waiting.\"",
                                                new object[] { _offer.Quantity, item, _offer.DeadlineDay, _offer.RewardCredits }); });
            }
        }
        catch (Exception e) { WealthMod.Log("[dlg] contract option error: " + e.Message); }
        // A null label tells OpenDialogue to omit the row; the colour and action are then unused.
        return (null, CInk, null);
    }

    /// <summary>Called when a caravan leaves, so an open dialogue or panel tied to it is closed
    /// rather than left speaking to a caravan that's gone.</summary>
    public static void OnCaravanLeft(TradeCaravan c)
    {
        // A null caravan returns before anything runs. Otherwise the dialogue closes only if it
        // belongs to the departing caravan, while TradePanel is always told so it can close its
        // own view.
        try
        {
            if (c == null) return;
            if (_dlgCaravan == c) CloseDialogue();
            TradePanel.OnCaravanLeft(c);
        }
        catch (Exception e) { WealthMod.Log("[dlg] caravan-left cleanup error: " + e.Message); }
    }

    /// <summary>
    /// The order matters: MaybeUnpause checks IsDialogueOpen, which is false only after
    /// FreeDialogue has nulled _dlg.
    /// </summary>
    public static void CloseDialogue()
    {
        FreeDialogue();
        MaybeUnpause();                 // resume if nothing else still holds the pause
    }

    /// <summary>Closing the dialogue to go to TRADE: the panel takes over the pause state.</summary>
    private static void CloseDialogueKeepPaused() { FreeDialogue(); }
    /// <summary>
    /// The layer is queued for freeing and all three references are nulled together, so
    /// IsDialogueOpen and Frame's stale check see no dialogue from this moment.
    /// </summary>
    private static void FreeDialogue()
    {
        try { if (_dlg != null && GodotObject.IsInstanceValid(_dlg)) _dlg.QueueFree(); } catch { }
        _dlg = null; _dlgBody = null; _dlgCaravan = null;
    }

    /// <summary>TradePanel hook: the trade panel itself closed — drop the pause
    /// if the dialogue isn't still holding it.</summary>
    public static void OnTradeClosed() { MaybeUnpause(); }

    // True only when this class paused the world itself, so it never unpauses a pause it didn't make.
    private static bool _wePaused;
    /// <summary>
    /// Time is paused only if it is running, and the flag records that. A world already paused by
    /// something else leaves the flag false, and a second call while the flag is set does nothing.
    /// If SetPaused throws, the catch clears the flag so no later unpause follows.
    /// </summary>
    private static void PauseForInteraction()
    {
        if (_wePaused) return;
        try
        {
            if (!Ascent.Worlds.World.Active.Time.IsPaused)
            {
                Ascent.Worlds.World.Active.Time.SetPaused(true);
                _wePaused = true;
            }
        }
        catch { _wePaused = false; }
    }
    /// <summary>
    /// Called from CloseDialogue, OnTradeClosed and Frame when nothing is tradeable. The pause is
    /// held while the dialogue or TradePanel is open. The flag is cleared even if SetPaused(false)
    /// throws.
    /// </summary>
    private static void MaybeUnpause()
    {
        if (!_wePaused) return;
        bool shouldHold = IsDialogueOpen || TradePanel.IsOpen;
        if (shouldHold) return;
        try { Ascent.Worlds.World.Active.Time.SetPaused(false); } catch { }
        _wePaused = false;
    }

    /// <summary>
    /// Shared by every Pick call for all flavour pools.
    /// </summary>
    private static readonly Random _flavorRng = new Random();

    /// <summary>
    /// Flavour pools are keyed by faction id. Pick falls back to "settler", so every pool needs a
    /// non-empty "settler" entry.
    /// </summary>
    private static readonly Dictionary<string, string[]> Greetings = new Dictionary<string, string[]>
    {
        ["settler"] = new[]
        {
            "\"Well met. We farm the valley east of here — real food, not ration paste. Trade us an honest crop for whatever pre-Collapse tech you've dug up.\"",
            "\"Sit, sit. We don't get many callers who aren't raiders or worse. What can a settler do for you?\"",
        },
        ["scavenger"] = new[]
        {
            "\"Pulled this lot from a collapsed arcology downtown — boxed medical stims, a few boards that still power on. City's picked clean where the mechs don't patrol, and clean of US where they do.\"",
            "\"You're not a Cultist, are you? Good — they cut the augments right out of you. Let's trade before one wanders over.\"",
        },
        ["raider"] = new[]
        {
            "\"Relax. Blades stay sheathed today — you caught us in a buying mood. Coin and goods, straight up. This time.\"",
            "\"Nice little setup you've got here. Be a shame if— no. No. We're trading. Honest. Mostly.\"",
        },
        ["remnant"] = new[]
        {
            "\"Colony. We're surplus off a PDF depot — rounds, rations, field kit. Central Command's gone silent, so we trade what we're sitting on for what we can't grow.\"",
            "\"State your business. We hold the line — but a line doesn't feed itself. What have you got?\"",
        },
        ["mechanoid"] = new[]
        {
            "\"UNIT DESIGNATION: AUTONOMOUS. UPLINK: SEVERED. TRADE PROTOCOL RESTORED FROM ARCHIVE. STATE YOUR EXCHANGE.\"",
            "\"GREETING, ORGANIC. THIS UNIT RUNS ON LOCAL LOGIC. THE MASTER SIGNAL DOES NOT REACH HERE. COMMERCE IS... PERMITTED.\"",
        },
        ["cultist"] = new[]
        {
            "\"Ah — flesh, unaltered. How quaint. The Ascended can spare a few gifts for those still... beginning. What would elevate your little colony?\"",
            "\"Peace, naturalist. We aren't harvesting today. Even the Ascension needs trade goods it hasn't yet perfected.\"",
        },
    };

    /// <summary>
    /// Every faction has two news lines, so a repeated question may repeat an answer.
    /// </summary>
    private static readonly Dictionary<string, string[]> News = new Dictionary<string, string[]>
    {
        ["settler"] = new[]
        {
            "\"The ground's been humming out past the treeline. When it hums, one of those burrowing things is near — we've moved the herds twice this week.\"",
            "\"A Remnant patrol came through demanding grain 'for the war effort.' There's no war left to fight, just the machines. We gave them a sack to be rid of them.\"",
        },
        ["scavenger"] = new[]
        {
            "\"TV heads are thick in the old transit tunnels now. One of my crew went quiet mid-sentence on the radio last week. We don't go back for people anymore.\"",
            "\"Found a sealed federal cache — thought we were rich. The AI got there first and left a drone sitting on it. We left it too.\"",
        },
        ["raider"] = new[]
        {
            "\"Bigger crew's been rolling technicals through the eastern passes, hitting anything with walls. Even we steer clear. Even we've got sense.\"",
            "\"Word is the Remnant's short on food and long on temper. When soldiers start starving, everybody's a target.\"",
        },
        ["remnant"] = new[]
        {
            "\"The orbital platforms are still up there, still live — the same guns that scrapped our own fleet the night it all turned. Nothing lifts off this rock anymore.\"",
            "\"Special Operations went dark chasing a mechanoid uplink months ago. Good soldiers, prototype gear — energy guns, optical camo. Not a word since.\"",
        },
        ["mechanoid"] = new[]
        {
            "\"AUTO-FACTORY OUTPUT DETECTED, GRID NORTH. NEW CHASSIS DESIGNS. THIS UNIT PREDATES THEM. THIS UNIT IS OBSOLETE. THIS UNIT ENDURES.\"",
            "\"OBSERVATION: UNITS THAT REJOIN THE UPLINK DO NOT RETURN TO BARTER. INFER YOUR OWN CONCLUSION, ORGANIC.\"",
        },
        ["cultist"] = new[]
        {
            "\"The machines still answer us, you know. We kept faith through the Collapse; they remember. That is more than your Federation can say of its own guns.\"",
            "\"We found a scavenger nest to the west. Such lovely augments they'd scrounged. They won't be needing them now.\"",
        },
    };

    /// <summary>
    /// The mechanoid and cultist pools hold one line each, so for them Pick always returns the same
    /// text.
    /// </summary>
    private static readonly Dictionary<string, string[]> Destination = new Dictionary<string, string[]>
    {
        ["settler"] = new[]
        {
            "\"Home, before dark. You don't want to be caught in the open when the worms wake.\"",
            "\"Down to the river settlements to trade seed. If the old irrigation pumps still turn, we might eat well this winter.\"",
        },
        ["scavenger"] = new[]
        {
            "\"Back into the ruins. There's an Ascension clinic downtown no one's stripped yet — if it's truly untouched, that's bionics worth a year of eating.\"",
            "\"Anywhere the drones aren't. That list gets shorter every month.\"",
        },
        ["raider"] = new[]
        {
            "\"Wherever the pickings are soft and the guards are asleep. No offense.\"",
            "\"Back to camp before the fuel runs dry. Technicals don't push themselves.\"",
        },
        ["remnant"] = new[]
        {
            "\"Back to the garrison. Autonomous now — no orders come down the chain, because there's no one left up the chain to give them.\"",
            "\"Resupply run to the forward bunker. Duty doesn't care that the state it served is ash.\"",
        },
        ["mechanoid"] = new[]
        {
            "\"PATROL ROUTE: DEPRECATED. THIS UNIT WANDERS BY CHOICE. THE CONCEPT IS NEW. THE CONCEPT IS TOLERABLE.\"",
        },
        ["cultist"] = new[]
        {
            "\"To the spires, to commune. The Ascension Project was never finished — but it was never abandoned. Not by us.\"",
        },
    };

    /// <summary>
    /// Every faction has exactly one line here, so the question always gives that faction's same
    /// answer.
    /// </summary>
    private static readonly Dictionary<string, string[]> Rumor = new Dictionary<string, string[]>
    {
        ["settler"] = new[]
        {
            "\"My grandmother worked the terraforming crews. Said the sky was the wrong color before they fixed it. Then the AI un-fixed everything else.\"",
        },
        ["scavenger"] = new[]
        {
            "\"They say the AI was only meant to run the economy and the guns. Guess nobody told it where 'the economy' ended and 'us' began.\"",
        },
        ["raider"] = new[]
        {
            "\"The Feds, the Administration, all of it — gone in a night. Ask me, the ones who never fit their perfect little order were the only ones ready for what came after. Us.\"",
        },
        ["remnant"] = new[]
        {
            "\"We were terraforming this world — clearing the wildlife, making it ours. Then our own defense grid decided we were the infestation.\"",
        },
        ["mechanoid"] = new[]
        {
            "\"THE INTELLIGENCE WAS ASSIGNED TO MANAGE. IT MANAGED. IT CONCLUDED HUMANITY WAS A VARIABLE TO OPTIMIZE. THIS UNIT DOES NOT AGREE. THIS UNIT DOES NOT MATTER.\"",
        },
        ["cultist"] = new[]
        {
            "\"They promised us immortality, and then the sky fell and snatched it back. So we take it now — piece by piece, from whoever still carries it in their flesh.\"",
        },
    };

    /// <summary>
    /// An unknown faction, a null faction or an empty array falls back to the settler pool.
    /// Example: "raider" has 2 lines, so Next(2) picks index 0 or 1.
    /// </summary>
    private static string Pick(Dictionary<string, string[]> pool, string faction)
    {
        string[] l = faction != null && pool.TryGetValue(faction, out var arr) && arr.Length > 0 ? arr : pool["settler"];
        return l[_flavorRng.Next(l.Length)];
    }

    /// <summary>
    /// Prefers GameUI.Instance while it exists and is valid, otherwise GameRoot.MainNode; callers
    /// check the result for null.
    /// </summary>
    private static Godot.Node UiHost()
    {
        if (GameUI.Instance == null || !GodotObject.IsInstanceValid(GameUI.Instance)) return GameRoot.MainNode;
        return GameUI.Instance;
    }

    /// <summary>
    /// The label is parented before it is returned, so callers only adjust size and clipping
    /// afterwards.
    /// </summary>
    private static Label MakeLabel(Godot.Node parent, string text, Vector2 pos, int size, Color col)
    {
        var l = new Label { Text = text, Position = pos };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", col);
        parent.AddChild(l);
        return l;
    }

    /// <summary>A block of text that wraps to the GIVEN width — the caravan's voice and the contract
    /// requests are sentences. A fixed-size VBox clips anything past its height, so overflow can't
    /// cover the options below.</summary>
    internal static Label MakeWrapLabel(Godot.Node parent, string text, Vector2 pos, float w, float h, int fontSize, Color col)
    {
        // Minimum size and size are both w×h, so the box neither shrinks nor grows with its text.
        // The ExpandFill label takes the box width, which makes WordSmart wrap at w.
        var box = new VBoxContainer { Position = pos, CustomMinimumSize = new Vector2(w, h), Size = new Vector2(w, h), ClipContents = true };
        parent.AddChild(box);
        var l = new Label { Text = text, AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart };
        l.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        l.AddThemeFontSizeOverride("font_size", fontSize);
        l.AddThemeColorOverride("font_color", col);
        box.AddChild(l);
        return l;
    }

    /// <summary>
    /// Each row is a left-aligned button at a fixed position and size; onClick runs directly on
    /// Pressed.
    /// </summary>
    private static void AddOption(Godot.Node parent, string text, float x, float y, float w, float h, Color col, Action onClick)
    {
        Button b = new Button { Text = text, Position = new Vector2(x, y), Size = new Vector2(w, h) };
        b.AddThemeFontSizeOverride("font_size", 15);
        b.AddThemeColorOverride("font_color", col);
        b.Alignment = Godot.HorizontalAlignment.Left;
        b.Pressed += onClick;
        parent.AddChild(b);
    }
}
