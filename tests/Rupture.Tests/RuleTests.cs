/*
 * Checks the game's rules either by playing it through Play's helpers or by building its types
 * directly. Several tests read the single campaign recorded by Campaign.Played, so they share its
 * notices, arms, waves, volleys and sounds, while the rest boot a fresh run with Play.Start or
 * Play.Boot and step frames themselves.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The rules the jobs rest on, each reached through play or through the game's own types.
public class SquadRules
{
    [Fact]
    public void TheLaneNarrowsAsTheFormationWidens()
    {
        ConvoyRun run = Play.Start();
        Play.FullSquadHeldLeft(run);
        // Two seconds of holding left should leave the squad pinned at the lane's left limit, so
        // the expected x is that limit for a six-column formation rather than a distance
        // travelled.
        StandIn.Run(2f);
        // Six columns: 5.34 − 5 × 0.39.
        Assert.Equal(-3.39f, Play.Squad(run).localPosition.x, 3);
    }

    [Fact]
    public void TheBeaconCardProjectsTheSquadUpToTheCap()
    {
        ConvoyRun run = Play.Start();
        Assert.True(Play.Until(() => run.ActiveMultiplier == 5, 10f, () => Play.SteerToOffer(run)));
        // One more frame lets the card be drawn with the multiplier that Until has just seen
        // change.
        StandIn.Frame();
        Assert.True(Play.Shows("×5  ·  5 soldats"));
        Assert.True(Play.Until(() => run.ActiveMultiplier == 20, 10f, () => Play.SteerToOffer(run)));
        StandIn.Frame();
        // At ×20 the projection stops at the cap, so the card reads 18 soldiers rather than 20.
        Assert.True(Play.Shows("×20  ·  18 soldats"));
    }
}

public class BreachRules
{
    [Fact]
    public void ASquadLosesSoldiersFirstAndTheGiantTwo()
    {
        ConvoyRun run = Play.Start();
        Play.FullSquadHeldLeft(run);
        var notices = new List<string>();
        // Nobody steers, so foes cross the line until one soldier is left. The collected notices
        // must include an ordinary crossing that costs one soldier and a giant's crossing that
        // costs two defence points and two soldiers.
        Assert.True(Play.Until(() => run.Count == 1, 40f, null, notices));
        Assert.Contains("Ligne franchie  •  Effectif −1", notices);
        Assert.Contains("Ligne franchie  •  Défense −2  •  Effectif −2", notices);
    }

    [Fact]
    public void AnUrgentThreatCostsThreePoints()
    {
        Assert.Contains("Ligne franchie  •  Défense −3  •  Effectif −1", Campaign.Played.Value.Notices);
    }
}

public class OfferRules
{
    [Fact]
    public void TheFirstCrateIsPricedForItsSectorAndUnlocksAtZero()
    {
        ConvoyRun run = Play.Start();
        // An urgent fan module in sector 1: 3 + 8 health budget, priced 3 + (11 − 3) / 2.
        Assert.True(Play.Until(() => Play.Shows("7 / 7 PV"), 30f, () => Play.SteerToOffer(run)));
        // The crate's card names the fan module it carries.
        Assert.True(Play.ShowsPart("→  Éventail  ·  "));
        // Shooting the crate down to zero points turns its card into the ready-to-grab label.
        Assert.True(Play.Until(() => Play.Shows("PRÊT  ·  à saisir"), 10f, () => Play.SteerToOffer(run)));
    }

    [Fact]
    public void AnUnshotBeaconLeavesWithoutAMessage()
    {
        ConvoyRun run = Play.Start();
        StandIn.Hold(KeyCode.RightArrow);
        var notices = new List<string>();
        // The wait runs in two steps, so notices are only collected from the moment the multiplier
        // reads 1 until it falls back to 0.
        Assert.True(Play.Until(() => run.ActiveMultiplier == 1, 5f));
        Assert.True(Play.Until(() => run.ActiveMultiplier == 0, 15f, null, notices));
        Assert.DoesNotContain("Multiplicateur manqué", notices);
    }

    [Fact]
    public void ADockedCrateIsWithdrawnAfterItsDockTime()
    {
        ConvoyRun run = Play.Start();
        // The rail module of sector 2 docks on the left; the squad keeps off it.
        Assert.True(Play.Until(() => run.Wave == 2 && Play.Field(run).Any(t => t.name == "Caisse"), 50f, () => Play.Steer(run)));
        // Single also asserts that exactly one crate is on the field.
        Transform crate = Play.Field(run).Single(t => t.name == "Caisse");
        // A destroyed crate compares false through Unity's object truth test, which ends the wait.
        Assert.True(Play.Until(() => !crate, 25f, () =>
        {
            Play.Steer(run);
            // Releasing left overrides Steer's aim once the squad passes x −1, so the squad never
            // reaches the crate docked on the left.
            if (Play.Squad(run).localPosition.x < -1f) Play.Set(KeyCode.LeftArrow, false);
        }));
        Assert.Equal((RunPhase.Playing, 0), (run.Phase, run.RailModules));
    }
}

public class WeaponRules
{
    [Fact]
    public void ModulesCombineAndSpecialWeaponsKeepThem()
    {
        var arms = Campaign.Played.Value.Arms;
        // Each tuple is (weapon, fan, rail), taken in the order the arms changed.
        Assert.Equal(new[] { (1, 1, 0), (3, 1, 1), (8, 1, 1), (9, 1, 1), (9, 2, 2) }, arms.Take(5));
        // Fan and rail modules together stay between 0 and 4 for the whole campaign.
        Assert.All(arms, a => Assert.InRange(a.fan + a.rail, 0, 4));
        Assert.Contains("Cyclone  •  perforant monté", Campaign.Played.Value.Notices);
        Assert.Contains("Surcharge  •  cadence accélérée", Campaign.Played.Value.Notices);
    }

    [Fact]
    public void VolleysKeepEachWeaponsCadenceAndTheSurgeQuickensIt()
    {
        // Runs of volleys fired one after the other under the same arms.
        var runs = new List<((int weapon, int fan, int rail, bool surge, int level) arms, List<float> times)>();
        foreach (var volley in Campaign.Played.Value.Volleys)
        {
            // The level is part of the arms tuple, so a new sector starts a new run even when the
            // weapon is unchanged.
            if (runs.Count == 0 || runs[^1].arms != volley.arms) runs.Add((volley.arms, new List<float>()));
            runs[^1].times.Add(volley.time);
        }
        // Runs shorter than ten volleys are dropped because their average interval is too noisy.
        runs.RemoveAll(r => r.times.Count < 10);
        Assert.Contains(runs, r => r.arms.surge);
        foreach (((int weapon, int fan, int rail, bool surge, int _), List<float> times) in runs)
        {
            // Special weapons set the cadence by themselves, and otherwise rail outranks fan. For
            // example, one rail module gives 0.43 s, and under the surge this becomes 0.43 × 0.66
            // ≈ 0.284 s.
            float interval = weapon == ConvoyRun.Nova ? 0.62f : weapon == ConvoyRun.Tesla ? 0.52f
                : weapon == ConvoyRun.Cyclone ? 0.46f : rail == 2 ? 0.5f : rail > 0 ? 0.43f : fan > 0 ? 0.36f : 0.23f;
            // The first interval of a run may be cut short by the equip or by a new sector.
            Assert.Equal(surge ? interval * 0.66f : interval, (times[^1] - times[1]) / (times.Count - 2), 2);
        }
    }

    [Fact]
    public void EachEquippedWeaponFiresItsOwnVolley()
    {
        Campaign campaign = Campaign.Played.Value;
        foreach (int weapon in campaign.Arms.Select(a => a.weapon).Distinct())
            Assert.Contains(weapon == 0 ? "Fusil" : ConvoyRun.WeaponNames[weapon], campaign.Heard);
    }
}

public class WaveRules
{
    [Fact]
    public void WavesLengthenEachSectorAndALevelsLastWaitsForAClearField()
    {
        var waves = Campaign.Played.Value.Waves;
        for (int i = 1; i < waves.Count; i++)
        {
            // Sectors are numbered from 0 across levels of three waves. Level 2, wave 3 gives (2 −
            // 1) × 3 + 3 − 1 = 5, so 32 + 5 × 2 = 42 s.
            int sector = (waves[i - 1].level - 1) * 3 + waves[i - 1].wave - 1;
            float length = waves[i].time - waves[i - 1].time, duration = 32f + sector * 2f;
            if (waves[i - 1].wave < ConvoyRun.WavesPerLevel) Assert.Equal(duration, length, 1);
            else Assert.True(length > duration + 1f);
        }
    }

    [Fact]
    public void TheLineIsRepairedAfterAWaveUnlessItsThreatBroke()
    {
        List<string> notices = Campaign.Played.Value.Notices;
        int broken = notices.IndexOf("Ligne franchie  •  Défense −3  •  Effectif −1");
        // The first wave notice after the broken threat names the red lock instead of repairing
        // the line.
        Assert.Equal("Vague 2  •  Écluse rouge", notices.Skip(broken).First(n => n.StartsWith("Vague")));
        Assert.Contains("Vague 3  •  Défense +1", notices);
    }
}

public class PauseRules
{
    [Fact]
    public void PausedTimeStandsStillAndResumingPlaysNoStartChime()
    {
        ConvoyRun run = Play.Start();
        StandIn.Run(1f);
        StandIn.Press(KeyCode.P);
        (float progress, int shots) = (run.Progress, run.ShotsFired);
        StandIn.Run(2f);
        Assert.Equal((progress, shots), (run.Progress, run.ShotsFired));
        StandIn.Press(KeyCode.P);
        StandIn.Run(1f);
        // Only the opening chime counts, so resuming with P must not play it again.
        Assert.Single(StandIn.Heard, "Départ");
        Assert.True(run.Progress > progress);
    }

    [Fact]
    public void LosingFocusOnTheTitleKeepsTheTitle()
    {
        ConvoyRun run = Play.Boot();
        StandIn.Focus(false);
        // Losing focus on the title must not move the run to another phase.
        Assert.Equal(RunPhase.Title, run.Phase);
    }
}

public class ViewportRules
{
    [Fact]
    public void ThresholdsSplitStandardCompactNarrowAndShort()
    {
        // At height 580 (326 when short) the scale is 1, so the width in units is the width in pixels.
        Assert.False(new ConvoyViewport(750, 580).Compact);
        Assert.True(new ConvoyViewport(749, 580).Compact);
        Assert.False(new ConvoyViewport(555, 580).Narrow);
        Assert.True(new ConvoyViewport(554, 580).Narrow);
        Assert.True(new ConvoyViewport(1000, 500).Short);
        Assert.False(new ConvoyViewport(1000, 501).Short);
        // A short viewport raises the compact threshold, so 929 counts as compact at height 326
        // while 930 does not.
        Assert.True(new ConvoyViewport(929, 326).Compact);
        Assert.False(new ConvoyViewport(930, 326).Compact);
    }

    [Fact]
    public void ScaleFitsTheReferenceAndWideScreensCentreTheAction()
    {
        var built = new ConvoyViewport(1280, 546);
        Assert.Equal(0.94f, built.Scale, 2);
        Assert.Equal(1.36f, new ConvoyViewport(960, 444).Scale, 2);
        var wide = new ConvoyViewport(2000, 580);
        // A width of 2000 at the reference height leaves a 325-unit inset that centres the action,
        // while the 1280 × 546 view keeps 16.
        Assert.Equal(325f, wide.ActionInset, 3);
        Assert.Equal(16f, built.ActionInset, 3);
    }
}
