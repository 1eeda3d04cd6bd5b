/*
 * Draws the whole game interface with Unity's immediate-mode GUI and plays sounds synthesized in
 * code, both driven only by reading state from the ConvoyRun on the same object. Awake builds the
 * fonts, an AudioSource and every clip once. Each LateUpdate compares the run's phase and counters
 * against values cached from the previous frame to trigger sounds and set flash deadlines, which
 * OnGUI then reads to tint the formation strip and weapon name. OnGUI lays everything out in
 * virtual units from ConvoyViewport and scales them onto the screen through GUI.matrix. Drawing
 * helpers act only on Repaint events, while the invisible buttons are checked on every GUI event.
 */
using System.Globalization;
using UnityEngine;

// Immediate-mode French interface, synthesized sounds, formation pulse and response feedback: no separate Unity canvas objects.
[RequireComponent(typeof(ConvoyRun))]
public sealed class ConvoyHUD : MonoBehaviour
{
    private static readonly Color Ink = new Color32(14, 29, 39, 255);
    private static readonly Color Plate = new Color32(18, 37, 47, 247);
    private static readonly Color Rule = new Color32(57, 78, 86, 255);
    private static readonly Color Fog = new Color32(167, 193, 194, 255);
    private static readonly Color Cream = new Color32(255, 246, 222, 255);
    private static readonly Color Orange = new Color32(255, 153, 72, 255);
    private static readonly Color Sky = new Color32(125, 211, 255, 255);
    private static readonly Color Mint = new Color32(116, 244, 202, 255);
    private static readonly Color Danger = new Color32(255, 133, 111, 255);
    private static readonly Color Shade = new(0.02f, 0.06f, 0.09f, 0.43f);
    private static readonly Color Fusion = new Color32(196, 181, 255, 255);
    private static readonly Color Nova = new Color32(255, 116, 87, 255);
    private static readonly Color Tesla = new Color32(196, 245, 104, 255);
    private static readonly Color Cyclone = new Color32(255, 145, 207, 255);
    /// <summary>
    /// Indexed by run.Weapon, in the same slot order as the bursts clips, with ten entries each;
    /// DrawWeaponPanel clamps the index so anything past the end takes the last color.
    /// </summary>
    private static readonly Color[] WeaponColors = { Sky, Orange, Mint, Fusion, Orange, Mint, Fusion, Nova, Tesla, Cyclone };
    private ArmoryPreview armory;
    private ConvoyRun run;
    private GUIStyle body, display;
    private Font face, titleFace;
    private AudioSource sounds;
    private AudioClip[] bursts;
    private AudioClip hit, upgrade, leak, start, finish, defeat;
    /// <summary>
    /// Snapshot of the run taken at the end of the previous LateUpdate; each frame's sound and
    /// flash triggers come from differences against these values.
    /// </summary>
    private RunPhase lastPhase;
    private int lastShots, lastKills, lastCount, lastLeaks, lastWeapon;
    /// <summary>
    /// Unscaled times before which another shot or hit sound is suppressed, so rapid events
    /// collapse into one sound per window.
    /// </summary>
    private float nextHit, nextShot;
    /// <summary>
    /// Unscaled-time deadlines: while Time.unscaledTime is below them, the formation strip shows
    /// teamFlash and the weapon name shows its accent color. Zero means already expired.
    /// </summary>
    private float teamPulse, weaponPulse;
    private Color teamFlash;
    /// <summary>
    /// Shared by every synthesized clip; a 0.085 s Blip gets ceil(22050 × 0.085) = 1875 samples.
    /// </summary>
    private const int SampleRate = 22_050;

    private void Awake()
    {
        run = GetComponent<ConvoyRun>();
        // The OS font lookup takes a fallback list of names. The size passed here is only a base,
        // because DrawText sets fontSize on each call.
        face = Font.CreateDynamicFontFromOSFont(new[] { "Avenir Next", "Helvetica Neue", "Arial" }, 34);
        titleFace = Font.CreateDynamicFontFromOSFont(new[] { "Avenir Next Condensed", "Helvetica Neue", "Arial" }, 72);
        // Added at runtime rather than required. spatialBlend 0 plays every clip as flat 2D sound
        // whatever the camera's position.
        sounds = gameObject.AddComponent<AudioSource>();
        sounds.playOnAwake = false;
        sounds.spatialBlend = 0;
        sounds.volume = 0.65f;
        // Blip arguments are duration in seconds, start frequency, end frequency and noise share.
        bursts = new[]
        {
            Blip("Fusil", 0.085f, 350, 125, 0.32f),
            Blip("Éventail", 0.145f, 210, 77, 0.49f),
            Blip("Perforant", 0.18f, 850, 108, 0.11f),
            Blip("Arc hybride", 0.19f, 670, 142, 0.25f),
            Blip("Double éventail", 0.16f, 262, 62, 0.55f),
            Blip("Double lance", 0.2f, 1010, 133, 0.14f),
            Blip("Prisme", 0.22f, 1180, 101, 0.25f),
            Blip("Nova", 0.26f, 138, 50, 0.47f),
            Blip("Tesla", 0.14f, 1480, 224, 0.59f),
            Blip("Cyclone", 0.22f, 318, 746, 0.16f)
        };
        hit = Blip("Impact", 0.075f, 170, 52, 0.43f);
        leak = Blip("Ligne franchie", 0.29f, 244, 83, 0.06f);
        // Chime plays its notes one beat apart, so these sound as short ascending or descending
        // figures.
        upgrade = Chime("Équipement", 0.09f, 470, 703, 938);
        start = Chime("Départ", 0.082f, 330, 494, 660);
        finish = Chime("Pont tenu", 0.14f, 392, 494, 587, 784);
        defeat = Chime("Ligne rompue", 0.2f, 349, 294, 196);
    }

    /// <summary>
    /// LateUpdate runs after every Update of the frame, so the comparisons see this frame's final
    /// run values.
    /// </summary>
    private void LateUpdate()
    {
        var phase = run.Phase;
        // Unscaled time keeps the throttles and pulses moving independently of Time.timeScale.
        float now = Time.unscaledTime;
        if (phase != lastPhase)
        {
            // Clearing a sector and winning the campaign share the same chime.
            if (phase is RunPhase.Won or RunPhase.BetweenLevels) sounds.PlayOneShot(finish, 0.47f);
            if (phase == RunPhase.Lost) sounds.PlayOneShot(defeat, 0.43f);
            // Coming back from Paused neither replays the start chime nor clears the pulses.
            // Entering Playing from any other phase does both.
            if (phase == RunPhase.Playing && lastPhase != RunPhase.Paused)
            {
                teamPulse = weaponPulse = 0;
                sounds.PlayOneShot(start, 0.36f);
            }
        }

        // Both this frame and the previous one must be Playing. Counters that change together with
        // a phase change, such as a restart resetting ShotsFired, therefore never sound as shots
        // or upgrades.
        if (phase == RunPhase.Playing && lastPhase == RunPhase.Playing)
        {
            // Any change in the shot counter counts, not only an increase. Shots that land inside
            // the 65 ms window are dropped rather than queued.
            if (run.ShotsFired != lastShots && now >= nextShot)
            {
                sounds.PlayOneShot(bursts[Mathf.Clamp(run.Weapon, 0, bursts.Length - 1)], 0.33f);
                nextShot = now + 0.065f;
            }
            if (run.Kills > lastKills && now >= nextHit)
            {
                sounds.PlayOneShot(hit, 0.2f);
                nextHit = now + 0.12f;
            }
            // A weapon change plays the upgrade chime and lights the weapon name in its accent
            // color for 0.55 s.
            if (run.Weapon != lastWeapon)
            {
                sounds.PlayOneShot(upgrade, 0.52f);
                weaponPulse = now + 0.55f;
            }
            // A smaller squad flashes Danger and a larger one Mint, each for half a second.
            if (run.Count != lastCount)
            {
                teamFlash = run.Count < lastCount ? Danger : Mint;
                teamPulse = now + 0.5f;
            }
            if (run.Leaks > lastLeaks) sounds.PlayOneShot(leak, 0.32f);
        }

        // The snapshot is refreshed in every phase, so changes made while paused or between levels
        // do not fire sounds once play resumes.
        lastPhase = phase;
        lastShots = run.ShotsFired;
        lastKills = run.Kills;
        lastLeaks = run.Leaks;
        lastWeapon = run.Weapon;
        lastCount = run.Count;
    }

    private void OnGUI()
    {
        // GUI.skin can only be read inside OnGUI, so the styles are built lazily on the first GUI
        // event. Both share the same padding, clipping and no-wrap settings.
        if (body == null)
        {
            body = new GUIStyle(GUI.skin.label)
            {
                padding = new RectOffset(),
                margin = new RectOffset(),
                font = face,
                clipping = TextClipping.Clip,
                richText = false,
                wordWrap = false
            };
            display = new GUIStyle(body) { font = titleFace, fontStyle = FontStyle.Bold };
        }

        var previousMatrix = GUI.matrix;
        var previousColor = GUI.color;
        // A zero-sized screen would give a degenerate viewport scale; nothing has been changed
        // yet, so returning needs no restore.
        if (Screen.width <= 0 || Screen.height <= 0) return;
        var viewport = new ConvoyViewport(Screen.width, Screen.height);
        // From here on every coordinate is in viewport units, multiplied by viewport.Scale on
        // screen.
        GUI.matrix = Matrix4x4.Scale(new Vector3(viewport.Scale, viewport.Scale, 1));
        GUI.color = Color.white;
        // The preview is looked up again on each GUI event until a main camera with an
        // ArmoryPreview exists.
        if (!armory && Camera.main) armory = Camera.main.GetComponent<ArmoryPreview>();

        // Outside the title screen the HUD is always drawn. It accepts clicks only while Playing,
        // and the Summary overlay covers it in every other phase.
        if (run.Phase == RunPhase.Title) Opening(viewport);
        else
        {
            PlayingUI(viewport, run.Phase == RunPhase.Playing);
            if (run.Phase != RunPhase.Playing) Summary(viewport.Width, viewport.Height);
        }
        // GUI.color and GUI.matrix are global, so they are put back for any other OnGUI drawing
        // that runs after this one.
        GUI.color = previousColor;
        GUI.matrix = previousMatrix;
    }

    /// <summary>
    /// Short screens get a condensed 275-unit panel without the route mark. Compact screens centre
    /// it horizontally, and others place it just after ActionInset, with the vertical factor 0.52
    /// setting it slightly below centre: for height 600, (600 − 379) × 0.52 ≈ 115.
    /// </summary>
    private void Opening(ConvoyViewport layout)
    {
        float panelHeight = layout.Short ? 275f : 379f;
        float panelWidth = 338f;
        float panelX = layout.Compact ? (layout.Width - panelWidth) * 0.5f : layout.ActionInset + 7f;
        float panelY = (layout.Height - panelHeight) * (layout.Compact ? 0.5f : 0.52f);
        Fill(panelX, panelY, panelWidth, panelHeight, Plate);
        Fill(panelX, panelY, panelWidth, 3, Orange);
        if (layout.Short)
        {
            Heading(panelX + 16, panelY + 10, panelWidth - 32, 46, "RUPTURE", 39, Cream);
            Label(panelX + 17, panelY + 57, panelWidth - 34, 24, "Tiens la ligne sur trois secteurs.", 17, Cream, TextAnchor.MiddleLeft, true);
            Label(panelX + 17, panelY + 82, panelWidth - 34, 20, "Une offre sur un bord, une menace sur l’autre.", 15, Cream);
            Label(panelX + 17, panelY + 101, panelWidth - 34, 20, "Lis les PV et le temps avant la brèche.", 15, Mint);
            Label(panelX + 17, panelY + 120, panelWidth - 34, 20, "Caisse à 0 PV ? Passe dessus pour l’équiper.", 15, Mint);
            Label(panelX + 17, panelY + 145, panelWidth - 34, 20, "Chaque tir augmente le multiplicateur à saisir.", 15, Cream);
            Fill(panelX + 17, panelY + 171, panelWidth - 34, 1, Rule);
            Label(panelX + 17, panelY + 172, panelWidth - 34, 16, "← → / Q D / souris   ·   Déplacement latéral", 13, Fog);
            Label(panelX + 17, panelY + 187, panelWidth - 34, 16, "Maintiens ↑, Z ou le clic droit pour avancer.", 13, Mint);
            Label(panelX + 17, panelY + 202, panelWidth - 34, 16, "Tir automatique   ·   P / Échap pour la pause", 13, Fog);
            // ActionButton returns true on the click. The "ESPACE" text is only a drawn hint, and
            // this method does not read that key.
            if (ActionButton(panelX + 17, panelY + 218, panelWidth - 34, 41, "JOUER", "ESPACE")) run.StartRun();
            return;
        }
        RouteMark(panelX + 21, panelY + 23, 21, Orange);
        Label(panelX + 53, panelY + 19, 232, 24, "DÉFENSE DU LITTORAL", 14, Fog, TextAnchor.MiddleLeft, true);
        Heading(panelX + 19, panelY + 43, 302, 67, "RUPTURE", 62, Cream);
        Label(panelX + 22, panelY + 114, 294, 24, "Tiens la ligne sur trois secteurs.", 18, Cream, TextAnchor.MiddleLeft, true);
        Label(panelX + 22, panelY + 145, 294, 21, "Une offre sur un bord, une menace sur l’autre.", 15, Cream);
        Label(panelX + 22, panelY + 166, 294, 21, "Lis les PV et le temps avant la brèche.", 15, Mint);
        Label(panelX + 22, panelY + 187, 294, 21, "Caisse à 0 PV ? Passe dessus pour l’équiper.", 15, Mint);
        Label(panelX + 22, panelY + 215, 294, 21, "Chaque tir augmente le multiplicateur à saisir.", 15, Cream);
        Fill(panelX + 22, panelY + 244, 294, 1, Rule);
        Label(panelX + 22, panelY + 253, 294, 20, "← →  /  Q D ou souris pour te déplacer.", 15, Fog);
        Label(panelX + 22, panelY + 274, 294, 19, "Maintiens ↑, Z ou le clic droit pour avancer.", 14, Mint, TextAnchor.MiddleLeft, true);
        Label(panelX + 22, panelY + 293, 294, 16, "Tir automatique   ·   P / Échap pour la pause", 12, Fog);
        if (ActionButton(panelX + 22, panelY + 309, 294, 48, "JOUER", "ESPACE")) run.StartRun();
    }

    /// <summary>
    /// Lays out four corner blocks: sector and name at top left, wave progress and pause at top
    /// right, squad at bottom left and weapon at bottom right. Short screens switch to the tighter
    /// layout instead.
    /// </summary>
    private void PlayingUI(ConvoyViewport layout, bool interactive)
    {
        if (layout.Short)
        {
            ShortPlayingUI(layout, interactive);
            return;
        }
        float w = layout.Width, h = layout.Height, edge = layout.Edge, inset = layout.ActionInset;
        float waveW = layout.Narrow ? 113f : 153f, rightMenuW = 41f, squadH = 64f;
        float menuRight = w - inset;
        // Positions run right to left from menuRight: pause plate, a 5-unit gap, then the wave
        // plate. For width 1000 and inset 20 on a wide screen: 980 − 41 − 5 − 153 = 781.
        float leftWaveRight = menuRight - rightMenuW - 5f - waveW;
        // The sector plate shrinks if needed to keep a 5-unit gap before the wave plate.
        float sectorW = Mathf.Min(layout.Compact ? 181f : 205f, leftWaveRight - inset - 5f);

        Fill(inset, edge, sectorW, 45, Plate);
        Fill(inset, edge, 3f, 45f, Orange);
        DrawSectorState(inset, edge + 2f, sectorW, 16f);
        Heading(inset + 10, edge + 16, sectorW - 16, 26, run.LevelName, 22, Cream);
        Fill(leftWaveRight, edge, waveW, 45f, Plate);
        float waveHeaderWidth = layout.Narrow ? 61f : 76f;
        Label(leftWaveRight + 9, edge + 3, waveHeaderWidth - 19, 28, "VAGUE", 12, Fog, TextAnchor.MiddleLeft, true);
        Heading(leftWaveRight + waveHeaderWidth, edge + 2, waveW - waveHeaderWidth - 9, 29, run.Wave + " / " + ConvoyRun.WavesPerLevel, 22, Cream, TextAnchor.MiddleRight);
        // Each wave has its own segment, filled by Mathf.Clamp01(Progress × waves − i). With four
        // waves and Progress 0.6 this gives 2.4: segments 0 and 1 are full, segment 2 is 40% full
        // and segment 3 is empty.
        float segmentWidth = (waveW - 16f) / ConvoyRun.WavesPerLevel;
        for (int i = 0; i < ConvoyRun.WavesPerLevel; i++)
        {
            float x = leftWaveRight + 9f + i * segmentWidth;
            Fill(x, edge + 34f, segmentWidth - 3f, 3f, Rule);
            Fill(x, edge + 34f, (segmentWidth - 3f) * Mathf.Clamp01(run.Progress * ConvoyRun.WavesPerLevel - i), 3f, Orange);
        }
        // The pause bars are only drawn. An invisible GUI.Button over the plate takes the click,
        // and only when the HUD is interactive.
        var pauseArea = new Rect(menuRight - rightMenuW, edge, rightMenuW, 45f);
        Fill(pauseArea.x, edge, rightMenuW, 45f, Plate);
        Fill(pauseArea.x + 14, edge + 15, 4, 15, Cream);
        Fill(pauseArea.x + 23, edge + 15, 4, 15, Cream);
        if (interactive && GUI.Button(pauseArea, GUIContent.none, GUIStyle.none)) run.TogglePause();

        float squadTop = h - edge - squadH;
        float squadW = layout.Narrow ? 76 : 132;
        Color formationColor = Time.unscaledTime < teamPulse ? teamFlash : Sky;
        Fill(inset, squadTop, squadW, squadH, Plate);
        Fill(inset, squadTop, 3f, squadH, formationColor);
        float squadX = inset + 10;
        // Narrow screens drop the formation icon and pull the text left to fit the 76-unit plate.
        if (!layout.Narrow)
        {
            DrawFormation(inset + 13, squadTop + 22, formationColor);
            squadX = inset + 45;
        }
        float squadTextW = inset + squadW - squadX - 7;
        Label(squadX, squadTop + 5, squadTextW, 17, "EFFECTIF", 11, Fog, TextAnchor.MiddleLeft, true);
        Heading(squadX, squadTop + 20, squadTextW, 35, run.Count + " / " + ConvoyRun.SquadCapacity, 25, Cream);

        // Width is capped at 294 and at whatever remains right of the squad plate plus a 5-unit
        // gap. The panel is right-aligned to menuRight.
        float weaponW = Mathf.Min(294f, menuRight - inset - squadW - 5f);
        float weaponX = menuRight - weaponW;
        DrawWeaponPanel(weaponX, squadTop, weaponW);
        if (interactive) DrawNotice(layout);
    }

    /// <summary>
    /// Same blocks as PlayingUI in smaller plates. Here the weapon block is built inline, with no
    /// pulse tint and no fallback mark.
    /// </summary>
    private void ShortPlayingUI(ConvoyViewport layout, bool interactive)
    {
        float edge = layout.Edge, inset = layout.ActionInset;
        float menuRight = layout.Width - inset;
        // The 117 units reserved on the right hold the 81-unit wave plate, a 5-unit gap and the
        // 31-unit pause plate.
        float waveW = 117f, sectorW = Mathf.Min(201f, menuRight - waveW - inset - 5f);
        float waveX = menuRight - waveW;

        Fill(inset, edge, sectorW, 29f, Plate);
        Fill(inset, edge, 3f, 29f, Orange);
        DrawSectorState(inset, edge, sectorW, 13f);
        Heading(inset + 8, edge + 11, sectorW - 16, 17, run.LevelName, 15, Cream);

        Fill(waveX, edge, 81f, 29f, Plate);
        Label(waveX + 6, edge + 1, 36f, 22, "VAGUE", 10, Fog, TextAnchor.MiddleLeft, true);
        Heading(waveX + 46, edge + 1, 29f, 22, run.Wave + "/" + ConvoyRun.WavesPerLevel, 17, Cream, TextAnchor.MiddleRight);
        Fill(waveX + 6, edge + 23, 69f, 2f, Rule);
        // A single bar shows overall Progress instead of per-wave segments.
        Fill(waveX + 6, edge + 23, 69f * run.Progress, 2f, Orange);
        var pauseArea = new Rect(menuRight - 31, edge, 31, 29);
        Fill(pauseArea.x, edge, pauseArea.width, pauseArea.height, Plate);
        Fill(pauseArea.x + 10, edge + 8, 3, 13, Cream);
        Fill(pauseArea.x + 18, edge + 8, 3, 13, Cream);
        if (interactive && GUI.Button(pauseArea, GUIContent.none, GUIStyle.none)) run.TogglePause();

        float squadTop = layout.Height - edge - 39f, squadW = 90f;
        float weaponW = Mathf.Min(218f, menuRight - inset - squadW - 5f);
        float weaponX = menuRight - weaponW;
        Color formationColor = Time.unscaledTime < teamPulse ? teamFlash : Sky;
        Fill(inset, squadTop, squadW, 39, Plate);
        Fill(inset, squadTop, 3f, 39f, formationColor);
        DrawFormation(inset + 7, squadTop + 8, formationColor);
        Label(inset + 34, squadTop + 2, squadW - 39, 13, "EFFECTIF", 10, Fog, TextAnchor.MiddleLeft, true);
        Heading(inset + 34, squadTop + 14, squadW - 39, 22, run.Count + " / " + ConvoyRun.SquadCapacity, 17, Cream);
        Fill(weaponX, squadTop, weaponW, 39, Plate);
        // DrawTexture only shows during Repaint; without a portrait the thumbnail area stays
        // empty.
        if (armory && armory.Portrait && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(new Rect(weaponX + 3, squadTop + 2, 55, 35), armory.Portrait, ScaleMode.ScaleToFit, true);
        float textX = weaponX + 61;
        // The invariant culture and the swap to a comma give a French decimal, and "0.#" drops a
        // zero tenth: 12.5 becomes "12,5" and 12.0 becomes "12".
        string rangeNumber = run.Range.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
        string weaponInfo = "PORTÉE  " + rangeNumber + " m";
        // CeilToInt rounds up, so 0.2 s of overdrive left still reads "1 s".
        if (run.Overdrive > 0f) weaponInfo += "   •   SURCHARGE " + Mathf.CeilToInt(run.Overdrive) + " s";
        Label(textX, squadTop + 2, weaponW - 68, 13, weaponInfo, 10, Fog, TextAnchor.MiddleLeft, true);
        Heading(textX, squadTop + 15, weaponW - 69, 21, ConvoyRun.WeaponNames[run.Weapon], 18, Cream);
        // Two pips per module type; counts of two or more fill both.
        for (int i = 0; i < 2; i++)
        {
            Fill(weaponX + 8 + i * 8, squadTop + 33, 6f, 2, i < run.FanModules ? Orange : Rule);
            Fill(weaponX + 28 + i * 8, squadTop + 33, 6f, 2, i < run.RailModules ? Mint : Rule);
        }
        if (interactive) DrawNotice(layout);
    }

    /// <summary>
    /// Splits the given width in half: sector number on the left and line integrity on the right,
    /// which turns Danger at 3 or less.
    /// </summary>
    private void DrawSectorState(float x, float y, float width, float height)
    {
        float segment = width * 0.5f;
        Label(x + 8, y, segment - 8, height, "SECTEUR " + run.Level + "/" + ConvoyRun.LevelCount, 11, Orange, TextAnchor.MiddleLeft, true);
        Label(x + segment, y, segment - 8, height, "LIGNE " + run.LineIntegrity + "/" + ConvoyRun.MaxLineIntegrity, 11,
            run.LineIntegrity <= 3 ? Danger : Mint, TextAnchor.MiddleRight, true);
    }

    /// <summary>
    /// Threat targets use Danger and others Mint. The bottom bar fills to target.fraction of the
    /// card width, and the arrow shows which side the target is on.
    /// </summary>
    private void DrawTacticalCard(float x, float y, float width, float height, bool left, ConvoyRun.TacticalTarget target)
    {
        Color accent = target.threat ? Danger : Mint;
        Fill(x, y, width, height, Plate);
        Fill(x, y, 3f, height, accent);
        float textWidth = width - 15f;
        string cue = left ? "←  " : "→  ";
        Label(x + 8, y + 1, textWidth, height * 0.44f, cue + target.title, 13, accent, TextAnchor.MiddleLeft, true);
        Heading(x + 8, y + height * 0.39f, textWidth, height * 0.55f, target.detail, 16, Cream);
        Fill(x + 4, y + height - 3f, width - 7f, 2, Rule);
        Fill(x + 4, y + height - 3f, (width - 7f) * target.fraction, 2, accent);
    }

    /// <summary>
    /// Fills the gap between the bottom panels with either up to two tactical cards or a single
    /// message strip. The squad and weapon widths repeat those used by the playing layouts so the
    /// strip fits between them. An empty Notice shows the hold-to-advance hint instead.
    /// </summary>
    private void DrawNotice(ConvoyViewport layout)
    {
        bool movementCue = string.IsNullOrEmpty(run.Notice);
        float inset = layout.ActionInset;
        float cardGap = layout.Short ? 5f : 6f;
        float squadW = layout.Short ? 90f : layout.Narrow ? 76f : 132f;
        float weaponW = layout.Short ? 218f : 294f;
        float actionTop = layout.Height - layout.Edge - (layout.Short ? 39f : 64f);
        float noticeH = layout.Short ? 24f : 30f;
        float noticeX = layout.Compact ? inset : inset + squadW + cardGap;
        float noticeRight = layout.Compact ? layout.Width - inset : layout.Width - inset - weaponW - cardGap;
        bool leftAvailable = run.TryReadTarget(left: true, out var leftTarget);
        bool rightAvailable = run.TryReadTarget(left: false, out var rightTarget);
        bool anyTarget = leftAvailable || rightAvailable;
        // Cards are taller than the plain strip because they hold two lines of text.
        if (anyTarget) noticeH = layout.Short ? 34f : 43f;

        // Cards move to their own full-width row above the bottom panels on compact screens, or
        // when fewer than 334 units remain between the panels.
        bool stackedCards = layout.Compact || anyTarget && noticeRight - noticeX < 334f;
        if (stackedCards)
        {
            noticeX = inset;
            noticeRight = layout.Width - inset;
        }
        float noticeW = Mathf.Min(anyTarget ? 440f : 510f, noticeRight - noticeX);
        // When stacked, the row sits 2 units above the bottom panels. Otherwise it is centred in
        // their height: with 43-unit cards in the 64-unit row, it starts 10.5 units below
        // actionTop.
        float noticeY = stackedCards ? actionTop - noticeH - 2f : actionTop + ((layout.Short ? 39f : 64f) - noticeH) * 0.5f;

        // Centres the capped width within the available span.
        float cx = noticeX + (noticeRight - noticeX - noticeW) * 0.5f;
        if (anyTarget)
        {
            // The width splits into two halves with a 4-unit gap. A missing target leaves its half
            // empty, so each card stays on its own side.
            float cardW = (noticeW - 4f) * 0.5f;
            if (leftAvailable) DrawTacticalCard(cx, noticeY, cardW, noticeH, true, leftTarget);
            if (rightAvailable) DrawTacticalCard(cx + cardW + 4f, noticeY, cardW, noticeH, false, rightTarget);
            return;
        }

        Fill(cx, noticeY, noticeW, noticeH, Plate);
        Fill(cx, noticeY, 2, noticeH, movementCue ? Mint : Orange);
        string message = movementCue ? "↑ / clic droit · Tenir pour avancer, lâcher pour revenir" : run.Notice;
        Label(cx + 5, noticeY, noticeW - 10, noticeH, message, layout.Short ? 12 : 14, Cream, TextAnchor.MiddleCenter);
        // The underline grows with AdvanceFraction.
        Fill(cx, noticeY + noticeH - 2f, noticeW * run.AdvanceFraction, 2, Mint);
    }

    /// <summary>
    /// Accent color comes from the clamped weapon index. The stripe sits on the panel's right edge,
    /// and the portrait or drawn mark goes on the left.
    /// </summary>
    private void DrawWeaponPanel(float x, float y, float width)
    {
        int weapon = run.Weapon;
        Color accent = WeaponColors[Mathf.Clamp(weapon, 0, WeaponColors.Length - 1)];
        Fill(x, y, width, 64, Plate);
        Fill(x + width - 3f, y, 3, 64, accent);
        float markWidth = Mathf.Min(96f, width * 0.3f);
        Fill(x + 4f, y + 4f, markWidth, 56f, Ink);
        // The vector mark is drawn only when no ArmoryPreview was found at all. If a preview
        // exists but has no portrait yet, the dark box stays empty.
        if (armory && armory.Portrait && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(new Rect(x + 7, y + 7, markWidth - 6f, 50f), armory.Portrait, ScaleMode.ScaleToFit, true);
        else if (!armory) WeaponMark(x + markWidth * 0.35f, y + 21f, weapon, accent);
        float textX = x + markWidth + 11;
        float textW = x + width - textX - 11;
        string rangeNumber = run.Range.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
        Label(textX, y + 3, textW, 16, "PORTÉE   " + rangeNumber + " m", 11, Fog, TextAnchor.MiddleLeft, true);
        // The name shows the accent color until weaponPulse, set when LateUpdate saw a weapon
        // change.
        Heading(textX - 1, y + 16, textW + 2, 29, ConvoyRun.WeaponNames[weapon], 23,
            Time.unscaledTime < weaponPulse ? accent : Cream);
        for (int i = 0; i < 2; i++)
        {
            Fill(textX + i * 10f, y + 50, 8, 4, i < run.FanModules ? Orange : Rule);
            Fill(textX + 24 + i * 10, y + 50, 8, 4, i < run.RailModules ? Mint : Rule);
        }
        if (run.Overdrive > 0f)
            Label(textX + 51, y + 43, textW - 51, 17, "SURCHARGE  " + Mathf.CeilToInt(run.Overdrive) + " s", 10, Sky, TextAnchor.MiddleLeft, true);
    }

    /// <summary>
    /// One centred panel serves all non-playing states. Panel height, accent and title are chosen
    /// by phase: paused gets Orange and resume/restart buttons, a cleared sector or a win gets Mint
    /// with stats, and a loss gets Danger.
    /// </summary>
    private void Summary(float w, float h)
    {
        bool paused = run.Phase == RunPhase.Paused, advancing = run.Phase == RunPhase.BetweenLevels, won = run.Phase == RunPhase.Won;
        float panelW = Mathf.Min(394f, w - 20f), panelH = paused ? 264f : advancing ? 318f : 293f;
        float panelX = (w - panelW) * 0.5f;
        float panelY = (h - panelH) * 0.5f;
        // The translucent full-screen shade dims the HUD drawn underneath.
        Fill(0, 0, w, h, Shade);
        Fill(panelX, panelY, panelW, panelH, Plate);
        Color accent = paused ? Orange : won || advancing ? Mint : Danger;
        Fill(panelX, panelY, panelW, 3, accent);
        RouteMark(panelX + 23, panelY + 22, 22, accent);
        Label(panelX + 55, panelY + 18, panelW - 72, 26, run.LevelName.ToUpperInvariant(), 14, Fog, TextAnchor.MiddleLeft, true);
        string title = paused ? "EN PAUSE" : advancing ? "SECTEUR TENU" : won ? "CÔTE SÉCURISÉE" : "LIGNE ROMPUE";
        Heading(panelX + 21, panelY + 46, panelW - 40, 65, title, paused ? 49 : 42, Cream);
        if (paused)
        {
            if (ActionButton(panelX + 24, panelY + 126, panelW - 48, 52, "REPRENDRE", "P / ÉCHAP")) run.TogglePause();
            var restartArea = new Rect(panelX + 24, panelY + 189, panelW - 48, 48);
            Fill(restartArea.x, restartArea.y, restartArea.width, restartArea.height, Rule);
            Label(restartArea.x + 15, restartArea.y, restartArea.width - 30, restartArea.height, "Recommencer la campagne", 16, Cream, TextAnchor.MiddleLeft, true);
            if (GUI.Button(restartArea, GUIContent.none, GUIStyle.none)) run.RestartRun();
            return;
        }
        Fill(panelX + 24, panelY + 112, panelW - 48, 1, Rule);
        Label(panelX + 24, panelY + 120, 236, 33, "Ennemis éliminés", 17, Fog); Heading(panelX + panelW - 110, panelY + 120, 85, 33, run.Kills.ToString(), 23, Cream, TextAnchor.MiddleRight);
        Label(panelX + 24, panelY + 154, 236, 33, "Soldats restants", 17, Fog); Heading(panelX + panelW - 110, panelY + 154, 85, 33, run.Count.ToString(), 23, Cream, TextAnchor.MiddleRight);
        // Between levels the continue button advances. Won and Lost both fall through to the
        // replay button, which restarts the campaign.
        if (advancing)
        {
            Label(panelX + 24, panelY + 194, panelW - 48, 29, "Suite  ·  " + run.NextLevelName, 16, Mint, TextAnchor.MiddleLeft, true);
            if (ActionButton(panelX + 24, panelY + 240, panelW - 48, 54, "CONTINUER", "ESPACE")) { run.NextLevel(); return; }
        }
        else if (ActionButton(panelX + 24, panelY + 213, panelW - 48, 55, "REJOUER", "ESPACE")) run.RestartRun();
    }

    /// <summary>
    /// The fill turns Cream while the mouse is over the area. The title is kept clear of the key
    /// hint, which takes the last 100 units. An invisible GUI.Button returns true on the event that
    /// completes the click.
    /// </summary>
    private bool ActionButton(float x, float y, float w, float h, string title, string key)
    {
        var area = new Rect(x, y, w, h);
        Fill(x, y, w, h, area.Contains(Event.current.mousePosition) ? Cream : Orange);
        Heading(x + 16, y, w - 115, h, title, 23, Ink);
        Label(x + w - 100, y, 84, h, key, 12, Ink, TextAnchor.MiddleRight, true);
        return GUI.Button(area, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Skips empty or negative sizes and every non-Repaint event. Under linear color space it
    /// passes the color's linear form to GUI.color. Resetting GUI.color to white keeps the tint off
    /// later drawing.
    /// </summary>
    private static void Fill(float x, float y, float w, float h, Color color)
    {
        if (w <= 0 || h <= 0 || Event.current.type != EventType.Repaint) return;
        GUI.color = QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
        GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// Draws a line of the given thickness by rotating a plain Fill. The translation and rotation
    /// are multiplied onto the current matrix, so the viewport scale still applies. A segment with
    /// dx 3 and dy 4 becomes a 5-long bar at about 53°.
    /// </summary>
    private static void Stroke(float x, float y, float dx, float dy, float thickness, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        var matrix = GUI.matrix;
        float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
        GUI.matrix = matrix * Matrix4x4.TRS(new Vector3(x, y, 0), Quaternion.Euler(0, 0, angle), Vector3.one);
        Fill(0, -thickness * 0.5f, Mathf.Sqrt(dx * dx + dy * dy), thickness, color);
        GUI.matrix = matrix;
    }

    /// <summary>
    /// Two upward-pointing chevrons, the second half a size lower. Each is made of one stroke
    /// rising to the right and one falling to the right.
    /// </summary>
    private static void RouteMark(float x, float y, float size, Color color)
    {
        for (int i = 0; i < 2; i++)
        {
            float lane = size * 0.5f * i;
            Stroke(x, y + size * 0.46f + lane, size * 0.45f, -size * 0.4f, 3f, color);
            Stroke(x + size * 0.43f, y + size * 0.06f + lane, size * 0.49f, size * 0.4f, 3f, color);
        }
    }

    /// <summary>
    /// Four small squares in a diamond, standing for the squad.
    /// </summary>
    private static void DrawFormation(float x, float y, Color color)
    {
        Fill(x + 8, y, 7f, 7f, color);
        Fill(x + 1, y + 9, 7f, 7f, color);
        Fill(x + 15, y + 9, 7f, 7f, color);
        Fill(x + 8, y + 18, 7f, 5f, color);
    }

    /// <summary>
    /// Weapon 0 gets two short dashes. Indices 1, 3, 4 and 6 add Orange spread lines, with 4 and 6
    /// adding a wider pair. Indices 2, 3, 5 and 6 turn the centre line Mint and add an arrowhead.
    /// Indices 7 to 9 get only the centre line in their accent color.
    /// </summary>
    private static void WeaponMark(float x, float y, int weapon, Color color)
    {
        if (weapon == 0) { Fill(x + 1, y + 10, 8f, 3f, color); Fill(x + 12, y + 10, 17f, 3f, color); return; }
        bool twin = weapon is 1 or 3 or 4 or 6, prism = weapon is 2 or 3 or 5 or 6;
        if (twin)
        {
            Stroke(x + 2, y + 11, 25f, -10f, 3f, Orange);
            Stroke(x + 2, y + 11, 25f, 10f, 3f, Orange);
            if (weapon is 4 or 6)
            {
                Stroke(x + 3, y + 10, 22f, -15f, 2f, Orange);
                Stroke(x + 3, y + 12, 22f, 15f, 2f, Orange);
            }
        }
        Stroke(x, y + 11, 29f, 0f, 3f, prism ? Mint : color);
        if (prism) { Stroke(x + 21, y + 6, 10f, 5f, 3f, Mint); Stroke(x + 21, y + 16, 10f, -5f, 3f, Mint); }
        if (weapon is 5 or 6) Fill(x + 4, y + 15, 14f, 2f, Mint);
    }

    private void Label(float x, float y, float w, float h, string text, int size, Color color,
        TextAnchor align = TextAnchor.MiddleLeft, bool bold = false)
    {
        // body is shared by every Label, so the weight is set on each call.
        body.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        DrawText(body, x, y, w, h, text, size, color, align);
    }

    private void Heading(float x, float y, float w, float h, string text, int size, Color color,
        TextAnchor align = TextAnchor.MiddleLeft)
    {
        DrawText(display, x, y, w, h, text, size, color, align);
    }

    /// <summary>
    /// One instance is reused for every text measurement in DrawText.
    /// </summary>
    private static readonly GUIContent Measuring = new();

    /// <summary>
    /// Fits text into its box by shrinking, never by wrapping. If the measured width exceeds w − 1,
    /// the size scales down in proportion with a floor of 8: size 22 measuring 200 in a 151-wide
    /// box becomes floor(22 × 150 / 200) = 16. Height is not checked, and the shared style is fully
    /// reset on each call.
    /// </summary>
    private static void DrawText(GUIStyle style, float x, float y, float w, float h, string text, int size,
        Color color, TextAnchor alignment)
    {
        if (Event.current.type != EventType.Repaint) return;
        Measuring.text = text;
        style.fontSize = size;
        float currentWidth = style.CalcSize(Measuring).x;
        if (currentWidth > w - 1f && currentWidth > 0f)
            style.fontSize = Mathf.Max(8, Mathf.FloorToInt(size * (w - 1f) / currentWidth));
        style.alignment = alignment;
        style.normal.textColor = color;
        GUI.Label(new Rect(x, y, w, h), text, style);
    }

    /// <summary>
    /// A sine sweep from `from` to `to`, following √t so most of the change comes early, mixed with
    /// noise and shaped by an envelope. The fixed seed gives the same noise every time the clips
    /// are built. The noise is smoothed by a one-pole filter, and the envelope rises over 35
    /// samples then falls as (1 − t)².
    /// </summary>
    private static AudioClip Blip(string name, float duration, float from, float to, float noiseMix)
    {
        var samples = new float[Mathf.CeilToInt(SampleRate * duration)];
        float phase = 0, noise = 0;
        var random = new System.Random(27);
        for (int i = 0; i < samples.Length; i++)
        {
            float t = (float)i / samples.Length;
            phase += Mathf.Lerp(from, to, Mathf.Sqrt(t)) * 2f * Mathf.PI / SampleRate;
            noise = noise * 0.45f + (float)(random.NextDouble() * 2 - 1) * 0.55f;
            float envelope = Mathf.Min(1, i / 35f) * (1 - t) * (1 - t);
            samples[i] = envelope * (Mathf.Sin(phase) * (1 - noiseMix) + noise * noiseMix);
        }
        return Clip(name, samples);
    }

    /// <summary>
    /// Each note starts one beat after the previous one and rings for three beats, so neighbouring
    /// voices overlap. The buffer of note × (n + 2) samples ends exactly where the last voice does.
    /// For the start chime, round(22050 × 0.082) = 1808 samples per beat, giving 9040 samples for
    /// three notes.
    /// </summary>
    private static AudioClip Chime(string name, float beat, params float[] notes)
    {
        int note = Mathf.RoundToInt(SampleRate * beat);
        var samples = new float[note * (notes.Length + 2)];
        for (int voice = 0; voice < notes.Length; voice++)
            for (int i = 0; i < note * 3; i++)
            {
                float time = i / (float)SampleRate;
                float angle = 2f * Mathf.PI * notes[voice] * time;
                // A 90-sample fade-in avoids a click. The decay reaches e^-5 of full level at the
                // end of the three beats, and each voice mixes the fundamental with a quieter
                // second harmonic.
                float envelope = Mathf.Min(1, i / 90f) * Mathf.Exp(-5f * i / (note * 3f));
                samples[voice * note + i] += (0.64f * Mathf.Sin(angle) + 0.13f * Mathf.Sin(angle * 2)) * envelope;
            }
        return Clip(name, samples);
    }

    private static AudioClip Clip(string name, float[] samples)
    {
        // Mono and fully loaded in memory, since stream is false.
        var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Clips and fonts made at runtime are destroyed here. A null bursts means Awake never ran, so
    /// there is nothing to release. The second font is skipped if it is the same object as the
    /// first.
    /// </summary>
    private void OnDestroy()
    {
        if (bursts == null) return;
        foreach (var clip in bursts) Destroy(clip);
        Destroy(hit); Destroy(upgrade); Destroy(leak); Destroy(start); Destroy(finish); Destroy(defeat);
        if (face) Destroy(face);
        if (titleFace && titleFace != face) Destroy(titleFace);
    }
}
