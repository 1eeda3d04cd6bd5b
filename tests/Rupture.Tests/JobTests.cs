/*
 * Most tests boot a run with Play.Boot or Play.Start, then feed it keys, mouse moves, clicks,
 * focus changes and simulated seconds through StandIn. They check the ConvoyRun state, the texts
 * on screen, the notices and the sounds heard. Waits go through Play.Until, which is asserted
 * true, so each goal must be reached within its time limit while an optional action runs. The
 * sector test reads the shared Campaign.Played.Value instead of playing a run of its own, and the
 * camera test reads the looks from it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// One test for each job of the game, played through the engine stand-in as a person would.
public class JobTests
{
    [Fact]
    public void Start_TitlePanelThenJouerStartsSectorOneWaveOne()
    {
        ConvoyRun run = Play.Boot();
        Assert.Equal(RunPhase.Title, run.Phase);
        Assert.True(Play.Shows("RUPTURE"));
        Assert.True(Play.Shows("Tiens la ligne sur trois secteurs."));
        Play.ClickOn("JOUER");
        Assert.Equal(RunPhase.Playing, run.Phase);
        Assert.Equal((1, 1), (run.Level, run.Wave));
        StandIn.Frame();
        Assert.True(Play.Shows("SECTEUR 1/3"));
        Assert.False(Play.Shows("RUPTURE"));
    }

    [Fact]
    public void Steering_ArrowsAndMouseMoveTheSquadAndUpAdvancesIt()
    {
        ConvoyRun run = Play.Start();
        Transform squad = Play.Squad(run);
        StandIn.Hold(KeyCode.LeftArrow);
        StandIn.Run(1f);
        StandIn.Release(KeyCode.LeftArrow);
        // One second of held Left leaves the squad at x −4.7, compared to three decimals; a mouse
        // far to the right then pulls it past x 1.
        Assert.Equal(-4.7f, squad.localPosition.x, 3);
        StandIn.Mouse(1000f, 400f);
        StandIn.Run(1f);
        Assert.True(squad.localPosition.x > 1f);
        StandIn.Hold(KeyCode.UpArrow);
        StandIn.Run(1.5f);
        // Holding Up for 1.5 s brings AdvanceFraction to 1, and 1.5 s after release it is back at
        // 0.
        Assert.Equal(1f, run.AdvanceFraction, 3);
        StandIn.Release(KeyCode.UpArrow);
        StandIn.Run(1.5f);
        Assert.Equal(0f, run.AdvanceFraction, 3);
    }

    [Fact]
    public void Fire_TheRifleFiresVolleysThatKillFoes()
    {
        ConvoyRun run = Play.Start();
        // 10 s / 0.23 s ≈ 43.5, so the count is 43 or 44, depending on where the first shot and
        // the frame steps fall.
        StandIn.Run(10f);
        // One volley every 0.23 s.
        Assert.InRange(run.ShotsFired, 43, 44);
        Assert.True(run.Kills > 0);
    }

    [Fact]
    public void Waves_DecisionsShowTacticalCardsAndTheWaveAdvances()
    {
        ConvoyRun run = Play.Start();
        StandIn.Run(3f);
        Assert.True(Play.ShowsPart("←  Renforts  ·  "));
        Assert.True(Play.Shows("×1  ·  1 soldat"));
        Assert.True(Play.ShowsPart("→  Géant  ·  −2 ligne"));
        Assert.InRange(run.Progress, 0.02f, 0.05f);
        // Wave 2 must begin within 40 simulated seconds while Play.Steer runs; Progress then
        // stands at one third, to two decimals.
        Assert.True(Play.Until(() => run.Wave == 2, 40f, () => Play.Steer(run)));
        Assert.Equal("Vague 2  •  Jetée des balises", run.Notice);
        Assert.Equal(1f / 3f, run.Progress, 2);
    }

    [Fact]
    public void Beacon_HitsRaiseTheFactorAndWalkingOverMultipliesTheSquad()
    {
        ConvoyRun run = Play.Start();
        // factor keeps the largest ActiveMultiplier seen on any step before the squad grows. It
        // must exceed SquadCapacity so the walk-over hits the cap; for example, ×20 gives the
        // notice "×20 récupéré • 1 → 18 • effectif maximal".
        int factor = 0;
        Assert.True(Play.Until(() => run.Count > 1, 15f, () =>
        {
            Play.SteerToOffer(run);
            factor = Mathf.Max(factor, run.ActiveMultiplier);
        }));
        // The squad is capped at 18.
        Assert.True(factor > ConvoyRun.SquadCapacity);
        Assert.Equal(ConvoyRun.SquadCapacity, run.Count);
        Assert.Equal("×" + factor + " récupéré  •  1 → 18  •  effectif maximal", run.Notice);
    }

    [Fact]
    public void Beacon_ShotThenLeftIsMissed()
    {
        ConvoyRun run = Play.Start();
        Assert.True(Play.Until(() => run.ActiveMultiplier >= 3, 10f, () => Play.SteerToOffer(run)));
        // Once the multiplier is at least 3, Right stays held so the squad steers away; the
        // notices gathered while waiting must include the miss, and the squad keeps one soldier.
        Play.Set(KeyCode.RightArrow, true);
        var notices = new List<string>();
        Assert.True(Play.Until(() => run.ActiveMultiplier == 0, 10f, null, notices));
        Assert.Contains("Multiplicateur manqué", notices);
        Assert.Equal(1, run.Count);
    }

    [Fact]
    public void Crates_ShotToPretAndWalkedOverEquipTheWeapon()
    {
        ConvoyRun run = Play.Start();
        bool ready = false;
        Assert.True(Play.Until(() => run.FanModules == 1, 30f, () =>
        {
            Play.SteerToOffer(run);
            // ready records whether PRÊT was shown on any step, because a check after the loop
            // would only see the final screen.
            ready |= Play.Shows("PRÊT");
        }));
        Assert.True(ready);
        Assert.Equal(1, run.Weapon);
        Assert.Equal("Éventail  •  module équipé", run.Notice);
        StandIn.Frame();
        // After equipping, the HUD range reads 19 m once a frame has run, and the equip sound must
        // have been heard.
        Assert.True(Play.Shows("PORTÉE   19 m"));
        Assert.Contains("Équipement", StandIn.Heard);
    }

    [Fact]
    public void Recruits_JoinAtEightTwentyThenEveryThirtyTwoKills()
    {
        ConvoyRun run = Play.Start();
        // Each pair is (kills reached, expected squad size). Recruits arrive at 8, 20 (8 + 12) and
        // 52 (20 + 32) kills, and the pairs just below each threshold check that nobody joins
        // early.
        foreach ((int kills, int count) in new[] { (7, 1), (8, 2), (19, 2), (20, 3), (51, 3), (52, 4) })
        {
            Assert.True(Play.Until(() => run.Kills >= kills, 60f, () => Play.Steer(run)));
            Assert.Equal(count, run.Count);
        }
    }

    [Fact]
    public void Breaches_CostTheLineUntilItBreaksThenRejouerRestarts()
    {
        ConvoyRun run = Play.Start();
        StandIn.Hold(KeyCode.LeftArrow);
        var notices = new List<string>();
        // With Left held, the run must be lost within 120 s, and both the one-point and the
        // two-point breach notices must appear on the way.
        Assert.True(Play.Until(() => run.Phase == RunPhase.Lost, 120f, null, notices));
        StandIn.Release(KeyCode.LeftArrow);
        StandIn.Frame();
        Assert.Equal(0, run.LineIntegrity);
        // The last soldier is never lost: a foe costs a line point instead, the giant its two.
        Assert.Equal(1, run.Count);
        Assert.Contains("Ligne franchie  •  Défense −1", notices);
        Assert.Contains("Ligne franchie  •  Défense −2", notices);
        Assert.True(Play.Shows("LIGNE ROMPUE"));
        Assert.Contains("Ligne franchie", StandIn.Heard);
        Assert.Contains("Ligne rompue", StandIn.Heard);
        Play.ClickOn("REJOUER");
        Assert.Equal(RunPhase.Playing, run.Phase);
        Assert.Equal(ConvoyRun.MaxLineIntegrity, run.LineIntegrity);
    }

    [Fact]
    public void Sectors_HeldSectorsContinueUntilTheCoastIsSecured()
    {
        Campaign campaign = Campaign.Played.Value;
        // Assert.Subset checks that the first sector's summary contains all three texts; the wave
        // list must include the first wave of sectors 2 and 3.
        Assert.Subset(campaign.Summaries[0].ToHashSet(), new HashSet<string> { "SECTEUR TENU", "CONTINUER", "Suite  ·  Écluse rouge" });
        Assert.Contains((2, 1), campaign.Waves.Select(w => (w.level, w.wave)));
        Assert.Contains((3, 1), campaign.Waves.Select(w => (w.level, w.wave)));
        Assert.Equal(RunPhase.Won, campaign.End);
        Assert.Contains("CÔTE SÉCURISÉE", campaign.Summaries.Last());
        Assert.Contains("Pont tenu", campaign.Heard);
    }

    [Fact]
    public void Pause_KeysButtonAndFocusPauseAndTheSummaryResumesOrRestarts()
    {
        ConvoyRun run = Play.Start();
        StandIn.Run(2f);
        StandIn.Press(KeyCode.P);
        Assert.Equal(RunPhase.Paused, run.Phase);
        Assert.True(Play.Shows("EN PAUSE"));
        Play.ClickOn("REPRENDRE");
        Assert.Equal(RunPhase.Playing, run.Phase);
        StandIn.Press(KeyCode.Escape);
        Assert.Equal(RunPhase.Paused, run.Phase);
        StandIn.Press(KeyCode.P);
        Assert.Equal(RunPhase.Playing, run.Phase);
        // The pause button is the top-right box.
        var layout = new ConvoyViewport(1280, 720);
        // Layout units are multiplied by Scale to get pixels at 1280×720: 20 units short of Width
        // − ActionInset, and 22 units past Edge.
        StandIn.Click((layout.Width - layout.ActionInset - 20f) * layout.Scale, (layout.Edge + 22f) * layout.Scale);
        Assert.Equal(RunPhase.Paused, run.Phase);
        StandIn.Press(KeyCode.Space);
        Assert.Equal(RunPhase.Playing, run.Phase);
        StandIn.Focus(false);
        Assert.Equal(RunPhase.Paused, run.Phase);
        StandIn.Focus(true);
        StandIn.Frame();
        // After focus returns and a frame runs, shots have been fired; clicking Recommencer la
        // campagne then resets ShotsFired and Progress to zero.
        Assert.True(run.ShotsFired > 0);
        Play.ClickOn("Recommencer la campagne");
        Assert.Equal(RunPhase.Playing, run.Phase);
        Assert.Equal((0, 0f), (run.ShotsFired, run.Progress));
    }

    [Theory]
    [InlineData(1280, 720, "standard")]
    [InlineData(900, 720, "compact")]
    [InlineData(560, 720, "narrow")]
    [InlineData(960, 444, "short")]
    public void Layouts_FollowTheWindowSize(int width, int height, string layout)
    {
        Play.Boot(width, height);
        var view = new ConvoyViewport(width, height);
        // The centre of the RUPTURE item in pixels; every layout except standard must place it
        // within 30 px of the screen's middle.
        float title = Play.Item("RUPTURE").X + Play.Item("RUPTURE").Width / 2f;
        // Compact screens centre the title panel; wide ones keep it on the left.
        Assert.Equal(layout != "standard", System.Math.Abs(title - width / 2f) < 30f);
        StandIn.Press(KeyCode.Space);
        StandIn.Frame();
        Assert.Equal(layout == "short", Play.Shows("1/3"));
        Assert.Equal(layout != "short", Play.Shows("1 / 3"));
        // The narrow squad panel drops the formation mark, so its label moves left.
        float label = Play.Item("EFFECTIF").X / view.Scale - view.ActionInset;
        // Dividing by Scale turns the pixel X back into layout units; after removing ActionInset,
        // the label sits at 34 (short), 10 (narrow) or 45 (others), to one decimal.
        Assert.Equal(layout == "short" ? 34f : layout == "narrow" ? 10f : 45f, label, 1);
    }

    [Fact]
    public void Sounds_StartShotsAndKillsAreHeard()
    {
        ConvoyRun run = Play.Start();
        Assert.True(Play.Until(() => run.Kills > 0, 10f));
        StandIn.Run(0.2f);
        // The start sound must be the very first entry heard.
        Assert.Equal("Départ", StandIn.Heard[0]);
        Assert.Contains("Fusil", StandIn.Heard);
        Assert.Contains("Impact", StandIn.Heard);
    }

    [Fact]
    public void Camera_FramingFollowsTheAspectAndEachSectorHasItsLook()
    {
        Play.Boot(1280, 720);
        // Pitch below the horizon in degrees, as atan2 of the downward part of forward against its
        // horizontal length: 34° at 1280×720, and 63.5–64° once resized to 500×900 portrait.
        float Pitch() => Mathf.Atan2(-Camera.main.transform.forward.y,
            new Vector2(Camera.main.transform.forward.x, Camera.main.transform.forward.z).magnitude) * Mathf.Rad2Deg;
        Assert.Equal(34f, Pitch(), 2);
        StandIn.Resize(500, 900);
        StandIn.Frame();
        Assert.InRange(Pitch(), 63.5f, 64f);
        var looks = Campaign.Played.Value.Looks;
        Assert.Equal(3, looks.Count);
        Assert.Equal(new Color(1f, .91f, .76f), looks[0].sun);
        Assert.Equal(new Color(.6f, .53f, .49f), looks[1].fog);
        Assert.Equal(new Color(.82f, .89f, 1f), looks[2].sun);
        Assert.Equal(3, looks.Select(look => look.district).Distinct().Count());
        // Each navigation lamp's quad is centred on its lantern.
        var lamps = Object.FindAnyObjectByType<ConvoyRun>().GetComponentsInChildren<Transform>(true)
            .Where(node => node.name == "Feu de navigation").ToArray();
        // Inactive children are included. For each of the 20 lamps, the centre of the mesh bounds,
        // taken to world space, must round to zero horizontal distance from its parent at three
        // decimals; height is ignored.
        Assert.Equal(20, lamps.Length);
        foreach (Transform lamp in lamps)
        {
            Vector3 centre = lamp.TransformPoint(lamp.GetComponent<MeshFilter>().sharedMesh.bounds.center);
            Assert.Equal(0f, (new Vector2(centre.x, centre.z)
                - new Vector2(lamp.parent.position.x, lamp.parent.position.z)).magnitude, 3);
        }
    }

    [Fact]
    public void Portrait_ArmoryPreviewRedrawsTheEquippedWeapon()
    {
        ConvoyRun run = Play.Start();
        var preview = Camera.main.GetComponent<ArmoryPreview>();
        // The private model field is read by reflection. After the fan is equipped, Assert.False
        // on the old rifle relies on its bool conversion being false once destroyed, and the new
        // model carries the fan's name.
        FieldInfo model = typeof(ArmoryPreview).GetField("model", BindingFlags.Instance | BindingFlags.NonPublic);
        var rifle = (Transform)model.GetValue(preview);
        Assert.Equal("Arsenal · Fusil · standard", rifle.name);
        Assert.True(Play.Until(() => run.Weapon == 1, 30f, () => Play.SteerToOffer(run)));
        StandIn.Frame();
        Assert.False(rifle);
        Assert.Equal("Arsenal · Éventail · volée", ((Transform)model.GetValue(preview)).name);
        Assert.Contains(StandIn.Shown, item => item.Kind == "picture");
    }

    [Fact]
    public void Effects_FlashesTracersAndWrecksFillTheOverlay()
    {
        ConvoyRun run = Play.Start();
        Transform overlay = Object.FindAnyObjectByType<ConvoyFX>().transform;
        Mesh glow = overlay.GetComponent<MeshFilter>().sharedMesh;
        Assert.True(Play.Until(() => run.Kills > 0, 10f));
        // After the first kill, the overlay's glow mesh has vertices and a wreck named after a foe
        // type is among its children; Condensation must carry a particle system, and the squad's
        // mesh must be non-empty.
        Assert.True(glow.vertexCount > 0);
        Assert.Contains(overlay.Cast<Transform>(), child => child.name == "Maraudeur" || child.name == "Éclaireur");
        Assert.NotNull(overlay.Find("Condensation").GetComponent<ParticleSystem>());
        Assert.True(Play.Squad(run).GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount > 0);
    }
}
