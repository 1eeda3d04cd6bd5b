using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is static state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the game as a person would: boots it through ConvoyBoot, steps frames, presses keys and
// reads what the screen shows.
internal static class Play
{
    public static ConvoyRun Boot(int width = 1280, int height = 720)
    {
        StandIn.Boot(typeof(ConvoyBoot).Assembly, width, height);
        return UnityEngine.Object.FindAnyObjectByType<ConvoyRun>();
    }

    public static ConvoyRun Start(int width = 1280, int height = 720)
    {
        ConvoyRun run = Boot(width, height);
        StandIn.Press(KeyCode.Space);
        return run;
    }

    public static bool Shows(string text) => StandIn.Shown.Any(item => item.Text == text);
    public static bool ShowsPart(string part) => StandIn.Shown.Any(item => item.Text.Contains(part));
    public static ScreenItem Item(string text) => StandIn.Shown.First(item => item.Text == text);

    public static void ClickOn(string text)
    {
        ScreenItem item = Item(text);
        StandIn.Click(item.X + item.Width / 2, item.Y + item.Height / 2);
    }

    // Runs frames until done, at most the given seconds, steering before each frame when asked to
    // and noting each new notice.
    public static bool Until(Func<bool> done, float seconds, Action steer = null, List<string> notices = null)
    {
        ConvoyRun run = notices == null ? null : UnityEngine.Object.FindAnyObjectByType<ConvoyRun>();
        for (int frame = 0; frame < seconds * 60f; frame++)
        {
            if (done()) return true;
            steer?.Invoke();
            StandIn.Frame();
            if (run && run.Notice != "" && notices.LastOrDefault() != run.Notice) notices.Add(run.Notice);
        }
        return done();
    }

    public static Transform Squad(ConvoyRun run) => run.transform.Find("Escouade");
    public static Transform[] Field(ConvoyRun run)
        => run.transform.Find("Vague").Cast<Transform>().Where(t => t.gameObject.activeInHierarchy).ToArray();

    // Steers toward a decision threat close to the line, else the beacon or crate on offer, else
    // the nearest foe.
    public static void Steer(ConvoyRun run)
    {
        Transform[] field = Field(run);
        Transform threat = field.FirstOrDefault(t => t.Find("PV de la menace") && t.localPosition.z < 15f);
        Transform target = threat ?? field.FirstOrDefault(t => t.name == "Multiplicateur" || t.name == "Caisse")
            ?? field.OrderBy(t => t.localPosition.z).FirstOrDefault();
        SteerTo(run, target ? target.localPosition.x : 0f);
    }

    // Steers toward the beacon or crate on offer only.
    public static void SteerToOffer(ConvoyRun run)
    {
        Transform offer = Field(run).FirstOrDefault(t => t.name == "Multiplicateur" || t.name == "Caisse");
        SteerTo(run, offer ? offer.localPosition.x : Squad(run).localPosition.x);
    }

    private static void SteerTo(ConvoyRun run, float aim)
    {
        float x = Squad(run).localPosition.x;
        Set(KeyCode.LeftArrow, aim < x - 0.15f);
        Set(KeyCode.RightArrow, aim > x + 0.15f);
    }

    // Grows the squad to its cap on the first beacon, then holds it to the left.
    public static void FullSquadHeldLeft(ConvoyRun run)
    {
        Assert.True(Until(() => run.Count == ConvoyRun.SquadCapacity, 15f, () => SteerToOffer(run)));
        Set(KeyCode.RightArrow, false);
        StandIn.Hold(KeyCode.LeftArrow);
    }

    public static void Set(KeyCode key, bool held)
    {
        if (held) StandIn.Hold(key);
        else StandIn.Release(key);
    }
}

// The whole campaign played once with Play.Steer, sector ends passed with CONTINUER; what it showed
// is kept for the tests that read it.
internal sealed class Campaign
{
    public static readonly Lazy<Campaign> Played = new Lazy<Campaign>(() => new Campaign());
    public readonly List<string> Notices = new List<string>();
    public readonly List<(int weapon, int fan, int rail)> Arms = new List<(int, int, int)>();
    public readonly List<(int level, int wave, float time)> Waves = new List<(int, int, float)>();
    public readonly List<(Color sun, Color fog, string district)> Looks = new List<(Color, Color, string)>();
    public readonly List<string[]> Summaries = new List<string[]>();
    // Each volley's time, with the weapon, modules, surge and level it was fired under.
    public readonly List<(float time, (int weapon, int fan, int rail, bool surge, int level) arms)> Volleys
        = new List<(float, (int, int, int, bool, int))>();
    public readonly string[] Heard;
    public readonly RunPhase End;

    private Campaign()
    {
        ConvoyRun run = Play.Start();
        Transform districts = run.transform.Find("Embarcadère/Stations littorales");
        int level = 0, wave = 0, looked = 0, shots = 0;
        for (int frame = 0; frame < 60 * 600; frame++)
        {
            if (run.Wave != wave || run.Level != level) Waves.Add((level = run.Level, wave = run.Wave, frame / 60f));
            if (Notices.LastOrDefault() != run.Notice && run.Notice != "") Notices.Add(run.Notice);
            if (Arms.LastOrDefault() != (run.Weapon, run.FanModules, run.RailModules))
                Arms.Add((run.Weapon, run.FanModules, run.RailModules));
            if (run.Phase == RunPhase.BetweenLevels || run.Phase == RunPhase.Won)
            {
                Summaries.Add(StandIn.Shown.Select(item => item.Text).ToArray());
                if (run.Phase == RunPhase.Won) break;
                Play.ClickOn("CONTINUER");
                continue;
            }
            if (run.Phase != RunPhase.Playing) break;
            Play.Steer(run);
            StandIn.Frame();
            if (run.ShotsFired != shots)
                Volleys.Add((frame / 60f, (run.Weapon, run.FanModules, run.RailModules, run.Overdrive > 0f, run.Level)));
            shots = run.ShotsFired;
            // The view takes a new sector's look in the first frame played in it.
            if (run.Level == looked) continue;
            looked = run.Level;
            Looks.Add((RenderSettings.sun.color, RenderSettings.fogColor,
                districts.Cast<Transform>().Single(d => d.gameObject.activeInHierarchy).name));
        }
        End = run.Phase;
        Heard = StandIn.Heard.ToArray();
    }
}
