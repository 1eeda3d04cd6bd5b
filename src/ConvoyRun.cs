/*
 * Runs a lane-defense game loop: Update ticks timers, moves the squad from keys or mouse,
 * DirectWave spawns regular foes and, twice a wave, a decision pair (a crate on one side and a
 * tougher threat on the other), MoveTargets advances crates and foes and applies breaches, then
 * Fire, MoveShots, pickup and wave progress follow. Difficulty reads per-sector tables through
 * Sector (level and wave, 0 to 8) and is scaled by PressureScale, which compares an estimate of
 * squad firepower to an expected rate. Shots are swept against moving foes and crates within each
 * frame. The lists foes, crates, shots and sparks are shared by all steps, and effect boxes are
 * pooled in recycled.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed partial class ConvoyRun : MonoBehaviour
{
    /// <summary>
    /// Reaches 0 only through ApplyBreach, which then sets the Lost phase; FinishWave can add one
    /// back, up to MaxLineIntegrity.
    /// </summary>
    public int LineIntegrity { get; private set; } = 6;
    public const int MaxLineIntegrity = 6;
    public int Wave { get; private set; } = 1;
    public string Notice { get; private set; } = "";

    private readonly List<Transform> soldiers = new();
    private int decisionIndex;
    private bool threatBreachedThisWave;
    private float nextArrival;
    /// <summary>
    /// Each soldier's foot position from the previous frame, written by MoveSquad and read by
    /// TouchesSquad for a swept pickup test.
    /// </summary>
    private readonly Vector3[] previousFeet = new Vector3[SquadCapacity];
    /// <summary>
    /// Per-slot grow-in data for new soldiers; a recruitScale of 0 means the slot has no grow-in
    /// pending.
    /// </summary>
    private readonly float[] recruitArrival = new float[SquadCapacity];
    private readonly float[] recruitScale = new float[SquadCapacity];
    private readonly List<Foe> foes = new();
    private readonly List<Case> crates = new();
    private readonly List<Shot> shots = new();
    private readonly List<Spark> sparks = new();
    /// <summary>
    /// Inactive effect boxes that Effect reuses before it builds new ones.
    /// </summary>
    private readonly Stack<Transform> recycled = new();
    private readonly List<MeshRenderer> lineMarks = new();
    /// <summary>
    /// Frame of the last restart; RestartRun ignores a second call in the same frame.
    /// </summary>
    private int lastStartFrame = -1;

    private const float RegularEntrySeconds = 6f;
    private const float DecisionEntrySeconds = 4f;
    /// <summary>
    /// Base seconds between arrivals, one entry per Sector 0 to 8; DirectWave varies and scales it.
    /// </summary>
    private static readonly float[] ArrivalInterval =
        { 0.28f, 0.245f, 0.215f, 0.193f, 0.177f, 0.160f, 0.148f, 0.135f, 0.125f };
    private static readonly int[] BaseHealth = { 1, 1, 1, 2, 3, 4, 4, 5, 6 };
    private static readonly float[] ExpectedDps = { 6, 17, 26, 34, 41, 47, 53, 60, 67 };
    /// <summary>
    /// Supply of each decision slot, indexed Sector * 2 + decision index (18 slots): −1 and −2 are
    /// MultiplierCache and SurgeCache, other values index WeaponNames.
    /// </summary>
    private static readonly int[] Supplies =
        { -1, 1, 2, 7, -1, 8, 1, 9, -1, 2, 7, 1, -1, 8, 2, 9, -1, -2 };
    /// <summary>
    /// Same indexing as Supplies; an urgent slot gets a crate with more hp and a threat that is far
    /// tougher, arrives sooner and costs 3 line on breach.
    /// </summary>
    private static readonly bool[] Urgent =
        { false, true, false, true, true, false, true, false, false, true, false, true, false, true, true, false, true, true };
    public const int LevelCount = 3;
    public const int WavesPerLevel = 3;
    public static readonly string[] WeaponNames =
    {
        "Carabine", "Éventail", "Perforant", "Arc hybride", "Double éventail",
        "Double lance", "Prisme", "Nova", "Tesla", "Cyclone",
    };
    public const int Nova = 7;
    public const int Tesla = 8;
    public const int Cyclone = 9;
    public int Weapon { get; private set; }
    public int Kills { get; private set; }
    public int Leaks { get; private set; }
    public int ShotsFired { get; private set; }
    public float Progress { get; private set; }
    public int Level { get; private set; } = 1;
    public int FanModules { get; private set; }
    public int RailModules { get; private set; }
    /// <summary>
    /// The multiplier crate counts hits upward in hp, so this is the factor the squad would gain,
    /// or 0 when none is on the field.
    /// </summary>
    public int ActiveMultiplier => multiplier == null ? 0 : multiplier.hp;
    private const float FanRange = 19f, TwinAttachmentSlope = 0.093f, RailRange = 25f;
    internal const float FanSlope = 0.06f, OuterFanSlope = 0.125f;
    private const float DefenseZ = -2.05f;
    public const int SquadCapacity = 18;
    private const int OrdinaryRecruits = 6;
    private const int MultiplierCache = -1;
    private const int SurgeCache = -2;
    private const float AdvanceDistance = 4.7f;
    private const float AdvanceSpeed = 5f;
    private const float ReturnSpeed = 6.7f;
    /// <summary>
    /// The first matching rule wins: Cyclone, Tesla, Nova, then rail modules, then fan modules,
    /// else 22.
    /// </summary>
    public float Range => Weapon == Cyclone ? 28f : Weapon == Tesla ? 24f : Weapon == Nova ? 22f
        : RailModules > 0 ? RailRange : FanModules > 0 ? FanRange : 22f;
    public float Overdrive { get; private set; }
    private Transform squad, actors, effects;
    private static readonly string[] LevelNames = { "Jetée des balises", "Écluse rouge", "Bastion du large" };
    private Case multiplier;
    private Foe decisionThreat;
    private int previousFootCount;
    private float lateralMotion, stepPhase, shotRecoil;
    public string LevelName => LevelNames[Level - 1];
    /// <summary>
    /// Index Min(Level, 2) is one past the current level, capped at the last name, so level 3 shows
    /// its own name.
    /// </summary>
    public string NextLevelName => LevelNames[Mathf.Min(Level, 2)];
    /// <summary>
    /// Runs from 0 at rest to 1 when the squad is fully advanced at z 4.7.
    /// </summary>
    public float AdvanceFraction => squad ? squad.localPosition.z / AdvanceDistance : 0f;
    /// <summary>
    /// 32 s at sector 0, rising 2 s per sector to 48 s at sector 8.
    /// </summary>
    private float WaveDuration => 32f + Sector * 2f;
    /// <summary>
    /// The first decision is due 2 s into a wave, the second at 17.5 s plus the sector.
    /// </summary>
    private float DecisionTime(int index) => index == 0 ? 2f : 17.5f + Sector;
    private int Sector => (Level - 1) * WavesPerLevel + Wave - 1;
    /// <summary>
    /// A base rate by weapon plus module bonuses, multiplied by 1 + 0.7 for each soldier beyond the
    /// first; e.g. the rifle alone with 3 soldiers gives 4.35 × 2.4 = 10.44.
    /// </summary>
    private float EstimatedDps
    {
        get
        {
            float rate = Weapon == Nova ? 5.2f : Weapon == Tesla ? 6f : Weapon == Cyclone ? 5f
                : RailModules > 0 ? 7f : FanModules > 0 ? 5.65f : 4.35f;
            if (Weapon >= Nova) rate += RailModules * 1.15f + FanModules * 0.65f;
            else if (RailModules > 0) rate += FanModules * 1.15f;
            return rate * (1f + 0.70f * Mathf.Max(0, Count - 1));
        }
    }
    /// <summary>
    /// Scales with how far estimated damage exceeds the sector's expected value, clamped to
    /// 0.8–1.26; e.g. 10.44 against 6 at sector 0 gives 1 + 0.24 × 0.74 ≈ 1.18.
    /// </summary>
    private float PressureScale
    {
        get
        {
            return Mathf.Clamp(1f + 0.24f * (EstimatedDps / ExpectedDps[Sector] - 1f), 0.8f, 1.26f);
        }
    }
    /// <summary>
    /// Kind 2 is fastest and kind 1 slowest; among kind 0, serials with remainder 3 mod 5 run
    /// faster. Each sector adds 0.16 and serial mod 4 adds up to 0.135; e.g. kind 0, serial 8,
    /// sector 0 gives 3.35.
    /// </summary>
    private float ApproachSpeed(int kind, int serial)
    {
        float speed = kind == 2 ? 3.25f : kind == 1 ? 1.95f
            : (serial % 5 == 3 ? 3.35f : 2.12f);
        return speed + Sector * 0.16f + serial % 4 * 0.045f;
    }
    /// <summary>
    /// Called from SpawnFoe after spawnSerial is incremented, so the fast kind 0 serials (remainder
    /// 3 mod 5) also get bonus hp; e.g. base 1 at pressure 1 becomes 1 + 2 = 3.
    /// </summary>
    private int RegularHealth(int kind)
    {
        float hp = BaseHealth[Sector] * PressureScale;
        if (kind == 2) hp *= 0.72f;
        if (kind == 0 && spawnSerial % 5 == 3) hp += Mathf.Max(2f, hp * 0.75f);
        return Mathf.Max(1, Mathf.RoundToInt(hp));
    }
    private void DirectWave()
    {
        // Nothing spawns after the wave's duration or before the next arrival time, and at most
        // one foe spawns per frame.
        if (waveTime > WaveDuration || waveTime < nextArrival) return;
        // A due decision waits while a crate or the previous threat is still on the field; regular
        // spawns continue meanwhile.
        if (decisionIndex < 2 && waveTime >= DecisionTime(decisionIndex)
            && crates.Count == 0 && decisionThreat == null) DispatchDecision();
        else DispatchRegular();
        // Multiplies the interval by a value in 0.93–1.07 taken from the fractional part of the
        // serial times a constant, so gaps vary from spawn to spawn.
        float variation = 0.93f + Mathf.Repeat(spawnSerial * 0.618034f, 1f) * 0.14f;
        // Higher pressure shortens gaps by its square root.
        nextArrival += ArrivalInterval[Sector] * variation / Mathf.Sqrt(PressureScale);
    }
    private void DispatchRegular()
    {
        // Uses the serial SpawnFoe will assign, so speed and lane match the spawned foe.
        int serial = spawnSerial + 1;
        // Every 5th serial from sector 3 on, and every 8th before that, is a kind 2 foe.
        int kind = serial % (Sector >= 3 ? 5 : 8) == 0 ? 2 : 0;
        float approach = 23f + Mathf.Repeat(serial * 0.414214f, 1f) * 2.4f;
        // Estimate of the foe's arrival at the line: 6 s of scripted entry, travel from the
        // handoff z at its approach speed, and a 0.18 s margin.
        float arrivalEstimate = 6f + (approach - DefenseZ) / ApproachSpeed(kind, serial) + 0.18f;
        bool hasRightPriority = false;
        bool hasLeftPriority = false;
        if (crates.Count > 0)
        {
            // A crate on the left keeps foes at x ≥ −1.15, and a crate on the right keeps them at
            // x ≤ 1.15, clearing the crate's lane.
            hasRightPriority = crates[0].landingX < 0f;
            hasLeftPriority = !hasRightPriority;
        }
        // Shifted 4 s earlier, so a foe landing shortly before a decision is also routed away from
        // that decision's side.
        float arrivalTime = waveTime + arrivalEstimate - 4f;
        // Decision 0 lands on the left and decision 1 on the right, so a foe arriving after either
        // is kept off that side; with both set the range is −1.15 to 1.15.
        if (decisionIndex == 0 && arrivalTime >= DecisionTime(0)) hasRightPriority = true;
        if (decisionIndex <= 1 && arrivalTime >= DecisionTime(1)) hasLeftPriority = true;
        // Before the last wave, the next wave's decisions are reserved as well, since waveTime
        // restarts at 0.
        if (Wave < WavesPerLevel)
        {
            if (arrivalTime >= WaveDuration + DecisionTime(0)) hasRightPriority = true;
            if (arrivalTime >= WaveDuration + DecisionTime(1) + 1f) hasLeftPriority = true;
        }
        float minLane = hasRightPriority ? -1.15f : -4.85f;
        float maxLane = hasLeftPriority ? 1.15f : 4.85f;
        // Picks a point across the allowed range from the fractional part of the serial times a
        // constant.
        float x = Mathf.Lerp(minLane, maxLane, Mathf.Repeat(serial * 0.618034f, 1f));
        SpawnFoe(x, approach, kind);
    }
    private void DispatchDecision()
    {
        int index = Sector * 2 + decisionIndex;
        // The first decision goes left (−1) and the second right (+1); decisionIndex advances
        // here.
        float side = decisionIndex++ == 0 ? -1f : 1f;
        int supply = Supplies[index];
        // A full squad gains nothing from a multiplier, so it becomes a rail module, a fan module,
        // or a top weapon chosen by sector.
        if (supply == MultiplierCache && Count >= SquadCapacity)
            supply = RailModules < 2 ? 2 : (FanModules < 2 ? 1 : Nova + Sector % 3);
        // A module already at 2 becomes a top weapon on even slots or a surge on odd slots.
        if ((supply == 1 && FanModules == 2) || (supply == 2 && RailModules == 2))
            supply = index % 2 == 0 ? Nova + Sector % 3 : SurgeCache;
        // A top weapon already held rotates to the next of the three; e.g. Cyclone (9) becomes 7 +
        // (3 % 3) = Nova.
        if (supply >= Nova && supply == Weapon) supply = Nova + ((supply - Nova + 1) % 3);
        bool urgent = Urgent[index];
        // This value is passed as SpawnCase's handoffZ, so it sets the z where the crate's entry
        // curve ends: 7.3 for urgent crates, 9 for the first-sector multiplier, else 14.8.
        float crateDuration = urgent ? 7.3f : supply == MultiplierCache && Sector == 0 ? 9f : 14.8f;
        // E.g. sector 0 gives 3, or 11 when urgent; OfferPrice later turns this into the crate's
        // actual hp.
        int crateHealth = Mathf.RoundToInt(3f + Sector * 4f * PressureScale);
        if (urgent) crateHealth += Mathf.RoundToInt(8f + Sector * 7f * PressureScale);
        // Slots 3 and 13 carry a large extra cost.
        if (index == 3 || index == 13)
            crateHealth += Mathf.RoundToInt((140f + 40f * Sector) * PressureScale);
        SpawnCase(side * WeaponLaneX, crateDuration, supply, supply == MultiplierCache ? 1 : crateHealth, urgent);
        // Slot indexes with remainder 2 mod 4 send a kind 2 threat; all others send kind 1.
        int kind = index % 4 == 2 ? 2 : 1;
        float arrivalDistance = urgent ? AdvanceDistance : 9f;
        // Handoff z is chosen so the threat reaches the line that many seconds after its entry
        // ends; spawnSerial + 1 is the serial SpawnFoe will give it.
        float arrivalZ = DefenseZ + arrivalDistance * ApproachSpeed(kind, spawnSerial + 1);
        float threatHealth = (4.4f + 2.6f * Sector) * PressureScale;
        // In the first sector an urgent threat is weakened for small squads: factor 0.43 at 2
        // soldiers or fewer, rising to 1 at 7.
        if (Sector == 0 && urgent)
        {
            threatHealth *= Mathf.Lerp(0.43f, 1f,
                Mathf.InverseLerp(2f, 7f, Count));
        }
        // E.g. sector 0 at pressure 1 and not urgent: 4.4 × 2.25 = 9.9, rounded to 10.
        int health = Mathf.RoundToInt(threatHealth * (urgent ? 12f : 2.25f));
        // The threat spawns opposite the crate at x = ∓3.7, with breach damage 3 if urgent or 2
        // otherwise.
        decisionThreat = SpawnFoe(-side * 3.7f, arrivalZ, kind, health, urgent ? 3 : 2);
        MarkDecisionThreat(decisionThreat);
    }
    private void UpdateWaveProgress()
    {
        bool finalWave = Wave == WavesPerLevel;
        // The last wave's bar spans 7 s more and stays below 1 until FinishWave sets it.
        float waveSpan = WaveDuration + (finalWave ? 7f : 0f);
        float waveProgress = Mathf.Min(0.995f, waveTime / waveSpan);
        // E.g. halfway through wave 2: (1 + 0.5) / 3 = 0.5.
        Progress = ((Wave - 1) + waveProgress) / WavesPerLevel;
        if (waveTime < WaveDuration) return;
        // Earlier waves end on time even with foes left; the last wave also needs an empty field.
        if (!finalWave || (foes.Count == 0 && crates.Count == 0)) FinishWave();
    }
    private void ApplyBreach(Foe foe)
    {
        Leaks++;
        // Never removes the last soldier: a kind 1 foe takes up to 2, others up to 1.
        int loss = Mathf.Min(Count - 1, foe.kind == 1 ? 2 : 1);
        for (int i = 0; i < loss; i++)
        {
            Discard(soldiers[Count - 1]);
            soldiers.RemoveAt(Count - 1);
        }
        // Decision threats cost their breachDamage; a regular foe costs 1 line only when no
        // soldier could be removed. E.g. a regular breach with 3 soldiers costs 1 soldier and no
        // line.
        int lineLoss = foe.breachDamage > 0 ? foe.breachDamage : (loss == 0 ? 1 : 0);
        LineIntegrity = Mathf.Max(0, LineIntegrity - lineLoss);
        if (foe == decisionThreat)
        {
            // Recorded so FinishWave withholds the line repair for this wave.
            threatBreachedThisWave = true;
            decisionThreat = null;
        }
        string cost = lineLoss > 0 ? "Défense −" + lineLoss : "";
        if (loss > 0) cost += (lineLoss > 0 ? "  •  " : "") + "Effectif −" + loss;
        Say("Ligne franchie  •  " + cost, 1.5f);
        lineAlarm = 0.35f;
        SetLine(alarmLight);
        // MoveTargets stops processing foes once the phase becomes Lost.
        if (LineIntegrity == 0) Phase = RunPhase.Lost;
    }
    private float ThreatSeconds(Foe foe)
        => foe.entry.SecondsTo(foe.view.localPosition.z, DefenseZ, foe.speed);
    internal struct TacticalTarget { internal string title, detail; internal float fraction; internal bool threat; }
    /// <summary>
    /// Fills a HUD readout for one side: the first crate if it lies on that side, else the live
    /// decision threat if it is there. Returns false when neither applies.
    /// </summary>
    internal bool TryReadTarget(bool left, out TacticalTarget target)
    {
        target = default;
        // The comparison binds before ==, so this asks whether the crate's side matches the
        // requested side. Only crates[0] is examined.
        if (crates.Count > 0 && crates[0].landingX < 0f == left)
        {
            Case box = crates[0];
            bool reinforcement = box == multiplier;
            target.title = reinforcement ? "Renforts"
                : box.weapon == SurgeCache ? "Surcharge" : WeaponNames[box.weapon];
            if (reinforcement)
            {
                // E.g. 3 soldiers and a ×4 multiplier project 12, capped at 18.
                int projected = Mathf.Min(Count * Mathf.Min(box.hp, SquadCapacity), SquadCapacity);
                target.detail = "×" + box.hp + "  ·  " + projected + (projected == 1
                    ? " soldat" : " soldats");
            }
            else target.detail = box.hp == 0 ? "PRÊT  ·  à saisir" : box.hp + " / " + box.maxHp + " PV";
            float zStart = box.root.localPosition.z;
            // Crates that never dock count down to z −2.25, where MoveTargets removes them;
            // docking crates add the dock lifetime still left.
            float seconds = reinforcement || box.express
                ? box.entry.SecondsTo(zStart, -2.25f, OfferSpeed(box))
                : box.entry.SecondsTo(zStart, OfferDockZ, OfferSpeed(box)) + OfferLifetime - box.timeAtDock;
            target.title += "  ·  " + Mathf.Max(0, Mathf.CeilToInt(seconds)) + " s";
            target.fraction = reinforcement
                ? Mathf.Clamp01((Count * box.hp) / (float)SquadCapacity)
                : box.hp / (float)box.maxHp;
            return true;
        }
        // No threat is shown when it is gone, destroyed, dead, or on the other side.
        if (decisionThreat == null || !decisionThreat.view || decisionThreat.hp <= 0
            || (decisionThreat.lane < 0f) != left) return false;
        int interruption = Mathf.Max(0, Mathf.CeilToInt(ThreatSeconds(decisionThreat)));
        target.threat = true;
        target.title = (decisionThreat.kind == 1 ? "Géant" : "Éclaireur")
            + "  ·  −" + decisionThreat.breachDamage + " ligne";
        target.detail = decisionThreat.hp + " / " + decisionThreat.maxHp + " PV  ·  " + interruption + " s";
        target.fraction = decisionThreat.hp / (float)decisionThreat.maxHp;
        return true;
    }
    private void MarkDecisionThreat(Foe foe)
    {
        Transform mark = Group("PV de la menace", foe.view);
        // Placed higher above kind 1 foes.
        mark.localPosition = Vector3.up * (foe.kind == 1 ? 6.37f : 2.85f);
        if (gameCamera) mark.rotation = gameCamera.transform.rotation;
        mark.gameObject.AddComponent<ConvoyBillboard>();
        Box("Fond", mark, labelBack).localScale = new Vector3(2.36f, 0.62f, 0.06f);
        Transform alarm = Box("Alerte", mark, alarmLight);
        alarm.localPosition = new Vector3(0, 0.28f, -0.043f);
        alarm.localScale = new Vector3(2.36f, 0.06f, 0.03f);
        // HitFoe updates this label on each hit and hides the whole mark on death.
        foe.decisionLabel = Label(mark, RemainingHealth(foe.hp), 0.11f, 50,
            0f, new Color(1f, 0.86f, 0.72f));
    }
    public RunPhase Phase { get; private set; }
    public int Count => soldiers.Count;
    public void StartRun()
    {
        Initialize();
        // Does nothing while a run is playing or paused; any other phase starts a new run.
        if (Phase == RunPhase.Playing || Phase == RunPhase.Paused) return;
        RestartRun();
    }
    public void RestartRun()
    {
        Initialize();
        // Prevents a double reset when StartRun and a key press land in the same frame.
        if (lastStartFrame == Time.frameCount) return;
        lastStartFrame = Time.frameCount;
        ClearField();
        // The squad keeps no soldiers across a restart; one is added back without grow-in.
        foreach (Transform soldier in soldiers) Destroy(soldier.gameObject);
        soldiers.Clear();
        AddSoldier(-1f);
        Phase = RunPhase.Playing;
        Weapon = spawnSerial = ShotsFired = Leaks = Kills = FanModules = RailModules = 0;
        Wave = Level = 1;
        Overdrive = 0f;
        // Kill count that grants the first bonus soldier.
        nextRecruit = 8;
        LineIntegrity = MaxLineIntegrity;
        // Resets squad position and all motion and animation values so PoseSquad snaps a clean
        // formation.
        Progress = targetX = squadX = cooldown = elapsed
            = lineAlarm = forwardMotion = lateralMotion = stepPhase = shotRecoil = 0f;
        SetLine(lineLight);
        equipTime = 0.32f;
        lastMouse = Input.mousePosition;
        PoseSquad(0f, true);
        BeginWave();
    }
    public void TogglePause()
    {
        // Only Playing and Paused toggle; other phases are left unchanged.
        if (Phase == RunPhase.Playing)
        {
            Phase = RunPhase.Paused;
            return;
        }
        if (Phase == RunPhase.Paused)
        {
            Phase = RunPhase.Playing;
            // Resyncs the mouse so movement made while paused does not move the squad.
            lastMouse = Input.mousePosition;
        }
    }
    private void OnApplicationFocus(bool focused)
    {
        // Losing focus pauses a running game; regaining focus does not resume it.
        if (!focused && Phase == RunPhase.Playing) TogglePause();
    }
    public void NextLevel()
    {
        // Valid only between levels; squad, weapon, modules and line integrity carry over, and one
        // soldier is added.
        if (Phase != RunPhase.BetweenLevels) return;
        Level++;
        Wave = 1;
        Progress = 0f;
        targetX = squadX = 0f;
        forwardMotion = Overdrive = cooldown = lateralMotion = shotRecoil = 0f;
        AddSoldier(-1f);
        PoseSquad(0f, true);
        lastMouse = Input.mousePosition;
        Phase = RunPhase.Playing;
        BeginWave();
    }
    void Start() => Initialize();

    void Update()
    {
        Initialize();
        // Caps a step at 0.065 s so a stalled frame does not move things too far at once.
        float dt = Mathf.Min(Time.deltaTime, 0.065f);
        if (Input.GetKeyDown(KeyCode.P) || Input.GetKeyDown(KeyCode.Escape)) TogglePause();
        // Space or Enter resumes a pause, advances to the next level, or starts a run from any
        // other non-playing phase.
        if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)
            || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (Phase == RunPhase.Paused) TogglePause();
            else if (Phase == RunPhase.BetweenLevels) NextLevel();
            else if (Phase != RunPhase.Playing) StartRun();
        }
        // On the title screen the squad still animates, but no wave runs.
        if (Phase == RunPhase.Title)
        {
            elapsed += dt;
            PoseSquad(dt, false);
            return;
        }
        if (Phase != RunPhase.Playing) return;
        elapsed += dt;
        waveTime += dt;
        shotRecoil = Mathf.MoveTowards(shotRecoil, 0f, dt * 8f);
        Overdrive = Mathf.Max(0f, Overdrive - dt);
        equipTime += dt;
        // The notice clears on the frame its timer passes zero.
        if (noticeTime > 0f && (noticeTime -= dt) <= 0f) Notice = "";
        if (lineAlarm > 0f && (lineAlarm -= dt) <= 0f) SetLine(lineLight);
        bool advanceHeld = Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.Z)
            || Input.GetKey(KeyCode.W) || Input.GetMouseButton(1);
        MoveSquad(dt, advanceHeld);
        PoseSquad(dt, false);
        DirectWave();
        MoveTargets(dt);
        // A breach in MoveTargets may end the run; firing and later steps are then skipped.
        if (Phase != RunPhase.Playing) return;
        cooldown -= dt;
        // Fire adds its interval to cooldown instead of setting it, so leftover time carries over,
        // though at most one volley fires per frame.
        if (cooldown <= 0f)
        {
            Fire();
            shotRecoil = 1f;
        }
        MoveShots(dt);
        CollectWeaponOnContact();
        MoveSparks(dt);
        UpdateWaveProgress();
    }
    private void BeginWave(bool repaired = false)
    {
        waveTime = 0f;
        // First arrival 0.1 s into the wave; decisions restart at slot 0.
        nextArrival = 0.1f;
        decisionIndex = 0;
        threatBreachedThisWave = false;
        if (Sector == 0) Say("Tire sur le multiplicateur puis passe dessus", 3f);
        else Say("Vague " + Wave + "  •  " + (repaired ? "Défense +1" : LevelName), 2.2f);
    }
    private void FinishWave()
    {
        // The line is repaired by one when no decision threat broke through this wave and the line
        // is not full.
        bool reward = !threatBreachedThisWave && LineIntegrity < MaxLineIntegrity;
        if (reward) LineIntegrity++;
        // A level's third wave never repeats. Clearing the last level completes the run.
        if (Wave == WavesPerLevel)
        {
            ClearField();
            Progress = 1f;
            // A finished last wave ends the run if it was the last level; otherwise play waits for
            // NextLevel.
            Phase = Level == LevelCount ? RunPhase.Won : RunPhase.BetweenLevels;
            Notice = "";
            return;
        }
        Wave++;
        BeginWave(reward);
    }
    private void MoveSquad(float dt, bool advanceHeld)
    {
        previousFootCount = Count;
        // Saved before anything moves, so TouchesSquad can sweep each foot from its old to its new
        // position.
        for (int i = 0; i < Count; i++) previousFeet[i] = squad.localPosition + soldiers[i].localPosition;
        // Advancing moves at 5 units/s toward z 4.7, and releasing returns to 0 at 6.7 units/s.
        float advanced = Mathf.MoveTowards(squad.localPosition.z, advanceHeld ? AdvanceDistance : 0f,
            (advanceHeld ? AdvanceSpeed : ReturnSpeed) * dt);
        float advanceMotion = advanced - squad.localPosition.z;
        // Motion per step is normalized by 9.5 × dt into −1..1 and eased, for the walk animation.
        forwardMotion = Mathf.MoveTowards(forwardMotion,
            Mathf.Clamp(advanceMotion / Mathf.Max(0.0001f, 9.5f * dt), -1f, 1f),
            dt * 13f);
        float keyboard = 0f;
        if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)
            || Input.GetKey(KeyCode.Q)) keyboard--;
        if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) keyboard++;
        Vector3 mouse = Input.mousePosition;
        var windowSize = new Vector2Int(Screen.width, Screen.height);
        bool windowChanged = windowSize != lastWindowSize;
        lastWindowSize = windowSize;
        // Keys steer at 10.5 units/s and take precedence over the mouse.
        if (keyboard != 0f) AimAt(squadX + keyboard * 10.5f * dt);
        else if (!windowChanged && gameCamera != null
            && Mathf.Abs(mouse.x - lastMouse.x) >= 0.25f && mouse.x >= 0f && mouse.x <= Screen.width)
        {
            // Takes the screen height of the squad's lane and casts from the mouse x at that
            // height onto the bridge plane, giving the bridge x under the cursor at the squad's
            // depth.
            float laneScreenY = gameCamera.WorldToScreenPoint(
                transform.TransformPoint(new Vector3(0f, 0f, advanced))).y;
            var screenRay = gameCamera.ScreenPointToRay(new Vector3(mouse.x, laneScreenY));
            var bridge = new Plane(Vector3.up, transform.position);
            if (bridge.Raycast(screenRay, out float enter))
                AimAt(transform.InverseTransformPoint(screenRay.GetPoint(enter)).x);
        }
        lastMouse = mouse;
        float prevX = squadX;
        // Wider formations get a tighter limit: 3 columns give 5.34 − 0.78 = 4.56, 6 columns give
        // 3.39.
        float limit = 5.34f - (FormationColumns - 1) * 0.39f;
        squadX = Mathf.MoveTowards(squadX, Mathf.Clamp(targetX, -limit, limit), dt * 13f);
        float lateralDelta = squadX - prevX;
        // Total movement this step advances the walk cycle.
        stepPhase += new Vector2(lateralDelta, advanceMotion).magnitude * 2.45f;
        float normalizedLateral = Mathf.Clamp(lateralDelta / Mathf.Max(0.0001f, 9.5f * dt), -1f, 1f);
        lateralMotion = Mathf.MoveTowards(lateralMotion, normalizedLateral, dt * 11f);
        squad.localPosition = new Vector3(squadX, 0f, advanced);
    }
    public void AimAt(float bridgeX)
    {
        // The aim target is clamped to ±4.7; MoveSquad clamps it further by formation width.
        targetX = Mathf.Clamp(bridgeX, -4.7f, 4.7f);
    }
    /// <summary>
    /// Up to 3 columns for 6 soldiers, 4 for up to 12, and 6 beyond; never more than the soldier
    /// count.
    /// </summary>
    private int FormationColumns => Mathf.Min(Count, Count <= 6 ? 3 : (Count <= 12 ? 4 : 6));
    private Vector3 FormationSlot(int index)
    {
        int columns = FormationColumns;
        int row = index / columns;
        int rowCount = Mathf.Min(columns, Count - row * columns);
        // A partial last row is centered. E.g. 5 soldiers in 3 columns, index 4: row 1 holds 2, so
        // x = 0.5 × 0.78 = 0.39 and z = 0.35 − 0.84 = −0.49.
        return new Vector3((index % columns - (rowCount - 1) * 0.5f) * 0.78f, 0f, 0.35f - row * 0.84f);
    }
    private void PoseSquad(float dt, bool snap)
    {
        // A snap also pulls the squad back to z 0.
        if (snap) squad.localPosition = new Vector3(squadX, 0f, 0f);
        for (int i = 0; i < Count; i++)
        {
            Vector3 target = FormationSlot(i);
            Transform soldier = soldiers[i];
            soldier.localPosition = snap ? target
                : Vector3.Lerp(soldier.localPosition, target, 1f - Mathf.Exp(-dt * 14f));
            if (recruitScale[i] > 0f)
            {
                // Before its arrival time the growth clamps to 0 and the soldier stays at 5%
                // scale; it then grows over 0.36 s with a small overshoot. A snap finishes the
                // growth at once.
                float growth = snap ? 1f : Mathf.Clamp01((elapsed - recruitArrival[i]) / 0.36f);
                float motif = Mathf.SmoothStep(0.05f, 1f, growth) + 0.13f * Mathf.Sin(Mathf.PI * growth);
                soldier.localScale = Vector3.one * (recruitScale[i] * motif);
                // Clears the slot once grown, so later frames leave the scale alone.
                if (growth >= 1f) recruitScale[i] = 0f;
            }
            ConvoyArt.AnimateSoldier(soldier, stepPhase + i * 1.8f,
                Mathf.Clamp01(equipTime / 0.32f), Weapon,
                lateralMotion, shotRecoil, FanModules, RailModules, forwardMotion);
        }
    }
    private const float WeaponLaneX = 3.35f;
    private const float OfferDockZ = 0.8f;
    private const float OfferLifetime = 6f;
    private float forwardMotion;
    private void AddSoldier(float arrivalDelay = -1f)
    {
        // Extra soldiers beyond capacity are ignored.
        if (Count >= SquadCapacity) return;
        Transform soldier = ConvoyArt.Soldier(squad);
        soldier.localPosition = new Vector3(0f, 0f, -0.7f);
        // Written at index Count before Add, so the arrays line up with the soldier's list
        // position. A negative delay stores 0 and skips the grow-in.
        recruitScale[Count] = arrivalDelay >= 0f ? soldier.localScale.x : 0f;
        if (arrivalDelay >= 0f)
        {
            recruitArrival[Count] = elapsed + arrivalDelay;
            soldier.localScale *= 0.05f;
        }
        soldiers.Add(soldier);
    }
    private Foe SpawnFoe(float x, float handoffZ, int kind, int hp = 0, int breachDamage = 0)
    {
        // Serial counts every spawn and drives speed, health variation and animation phase.
        int serial = ++spawnSerial;
        Transform view = ConvoyArt.Enemy(actors, kind);
        view.localPosition = ConvoyArt.EntryPoint(x);
        // No hp given means a regular foe with sector-based health.
        if (hp <= 0) hp = RegularHealth(kind);
        Foe foe = new Foe
        {
            view = view,
            previousZ = ConvoyArt.EntryZ,
            lane = x,
            kind = kind,
            entry = new EntryTravel(handoffZ, breachDamage == 0 ? RegularEntrySeconds : DecisionEntrySeconds),
            hp = hp,
            maxHp = hp,
            breachDamage = breachDamage,
            speed = ApproachSpeed(kind, serial),
            phase = serial * 2.37f,
        };
        if (kind == 1)
        {
            // Kind 1 foes get an armor gauge that stays hidden until HitFoe first damages them.
            Transform hpTag = Group("Blindage du géant", view);
            hpTag.localPosition = new Vector3(0f, 5.85f, 0f);
            if (gameCamera) hpTag.rotation = gameCamera.transform.rotation;
            hpTag.gameObject.AddComponent<ConvoyBillboard>();
            Box("Fond", hpTag, labelBack).localScale = new Vector3(2.42f, 0.2f, 0.06f);
            foe.armorGauge = Box("Blindage", hpTag, alarmLight);
            hpTag.gameObject.SetActive(false);
        }
        foes.Add(foe);
        return foe;
    }
    private void SpawnCase(float x, float handoffZ, int weapon, int hp, bool express = false)
    {
        bool reinforcement = weapon == MultiplierCache;
        // Weapon and surge crates take their hp from OfferPrice; the multiplier keeps the hp
        // passed in.
        if (!reinforcement) hp = OfferPrice(weapon, hp);
        Transform root = Group(reinforcement ? "Multiplicateur" : "Caisse", actors);
        root.localPosition = ConvoyArt.EntryPoint(x);
        Transform sample = null;
        if (reinforcement) ConvoyArt.RecruitBeacon(root);
        else ConvoyArt.Crate(root, Mathf.Max(0, weapon), FanModules, RailModules, out sample);

        Transform card = Group("Plaque", root);
        card.localPosition = new Vector3(0f, 1.88f, 0f);
        if (gameCamera != null) card.rotation = gameCamera.transform.rotation;
        card.gameObject.AddComponent<ConvoyBillboard>();
        Box("Fond", card, labelBack).localScale = new Vector3(2.42f, 1.23f, 0.08f);
        Transform rule = Box("Couleur", card,
            weapon == 1 ? fanLight : weapon == 2 ? lanceLight : lineLight);
        rule.localPosition = new Vector3(0, 0.55f, -0.06f);
        rule.localScale = new Vector3(2.37f, 0.06f, 0.05f);

        TextMesh number = Label(card, reinforcement ? "×" + hp : RemainingHealth(hp),
            reinforcement ? 0.17f : 0.114f, 55, 0.14f, new Color(1f, 1f, 1f));
        string name = reinforcement ? "EFFECTIF" : (weapon == SurgeCache ? "SURCHARGE"
            : "+ " + WeaponNames[weapon].ToUpperInvariant());
        Label(card, name, 0.073f, 42, -0.34f,
            weapon == 1 ? new Color(1f, 0.83f, 0.55f) : new Color(0.62f, 1f, 1f));

        Case box = new Case
        {
            root = root,
            sample = sample,
            number = number,
            weapon = weapon,
            hp = hp,
            maxHp = hp,
            express = express,
            entry = new EntryTravel(handoffZ, DecisionEntrySeconds),
            previousZ = ConvoyArt.EntryZ,
            previousX = x,
            landingX = x,
        };
        // Weapon crates get a pickup outline shown on unlock and a dock timer bar shown while
        // docked; both start hidden.
        crates.Add(box);
        if (!reinforcement)
        {
            box.pickupOutline = Group("Caisse déverrouillée", root);
            for (int side = -1; side <= 1; side += 2)
            {
                Transform rails = Box("Repère", box.pickupOutline, lineLight);
                rails.localScale = new Vector3(0.075f, 0.05f, 1.42f);
                rails.localPosition = new Vector3(side * 1.04f, 0.072f, 0f);
                for (int end = -1; end <= 1; end += 2)
                {
                    Transform cap = Box("Repère", box.pickupOutline, lineLight);
                    cap.localScale = new Vector3(0.34f, 0.05f, 0.075f);
                    cap.localPosition = new Vector3(side * 0.91f, 0.072f, end * 0.69f);
                }
            }
            box.pickupOutline.gameObject.SetActive(false);
            box.timer = Box("Délai de réception", card, lineLight);
            box.timer.gameObject.SetActive(false);
            return;
        }
        // Keeps a reference to the multiplier, which TryReadTarget, HitCase, MoveTargets and
        // OfferSpeed check against.
        multiplier = box;
        Transform station = Group("Zone de récupération", root);
        station.localPosition = Vector3.up * 0.05f;
        for (int side = -1; side <= 1; side += 2)
            for (int end = -1; end <= 1; end += 2)
            {
                Transform bar = Box("Zone", station, lineLight);
                bar.localScale = new Vector3(0.35f, 0.036f, 0.065f);
                bar.localPosition = new Vector3(side * 0.71f, 0, end * 0.62f);
                Transform crossbar = Box("Zone", station, lineLight);
                crossbar.localScale = new Vector3(0.066f, 0.036f, 0.28f);
                crossbar.localPosition = new Vector3(side * 0.85f, 0, end * 0.49f);
            }
    }
    private static int OfferPrice(int reward, int waveCost)
    {
        int utility = reward == 1 ? 3 : reward == 2 ? 5 : reward == Nova ? 8 : reward == Tesla ? 10 : reward == Cyclone ? 12 : 4;
        // A fixed value per reward plus half of the wave cost above 3, using integer division;
        // e.g. a rail crate with cost 11 gets 5 + 4 = 9 hp.
        return utility + Mathf.Max(0, waveCost - 3) / 2;
    }
    private static string RemainingHealth(int hp) => hp + " PV";
    private TextMesh Label(Transform parent, string value, float size, int fontSize, float y, Color color)
    {
        Transform textObject = Group("Texte", parent);
        textObject.localPosition = new Vector3(0f, y, -0.08f);
        var text = textObject.gameObject.AddComponent<TextMesh>();
        text.font = labelFont;
        var renderer = text.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = labelInk;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.characterSize = size;
        text.fontSize = fontSize;
        text.color = color;
        text.text = value;
        return text;
    }
    private float OfferSpeed(Case box)
        => box != multiplier ? (box.express ? 2.45f : 2.05f)
            : Sector == 0 ? 3.3f : 2.4f;
    private void MoveTargets(float dt)
    {
        // Iterates backwards so removals do not skip entries; previous positions are saved for the
        // swept hit tests.
        for (int i = crates.Count - 1; i >= 0; i--)
        {
            Case box = crates[i];
            box.previousX = box.root.localPosition.x;
            box.previousZ = box.root.localPosition.z;
            bool reinforcement = box == multiplier;
            float pace = OfferSpeed(box);
            float z = box.entry.Step(box.previousZ, pace, dt);
            var target = new Vector3(box.landingX, ConvoyArt.EntryFloor(z), z);
            // Non-express weapon crates stop at z 0.8 and wait there 6 s before they are removed.
            if (!reinforcement && !box.express && target.z <= OfferDockZ)
            {
                target.z = OfferDockZ;
                box.timeAtDock += dt;
                if (box.timeAtDock >= OfferLifetime) { RemoveCase(i); continue; }
                float fraction = 1f - box.timeAtDock / OfferLifetime;
                box.timer.gameObject.SetActive(true);
                // The timer bar shrinks with its left edge fixed; e.g. halfway through, its width
                // is 1.185 and it is shifted −0.5925.
                box.timer.localScale = new Vector3(2.37f * fraction, 0.062f, 0.05f);
                box.timer.localPosition = new Vector3((2.37f * fraction - 2.37f) * 0.5f, -0.55f, -0.06f);
            }
            box.root.localPosition = target;
            if (reinforcement)
            {
                // Eases the pulse set by HitCase back to normal size.
                box.number.transform.localScale = Vector3.MoveTowards(
                    box.number.transform.localScale, Vector3.one, dt * 2.8f);
                // The multiplier is collected on contact and never docks.
                if (TouchesSquad(box)) { CollectMultiplier(box); RemoveCase(i); continue; }
            }
            if (box.root.localPosition.z < -2.25f)
            {
                // A message is shown only if the multiplier had been shot at least once before
                // passing.
                if (reinforcement && box.hp > 1) Say("Multiplicateur manqué", 1.2f);
                RemoveCase(i);
            }
        }
        for (int i = foes.Count - 1; i >= 0; i--)
        {
            Foe foe = foes[i];
            foe.previousZ = foe.view.localPosition.z;
            // Kind 2 weaves widest and fastest, kind 1 barely weaves; x is clamped to ±5.53.
            float weave = foe.kind == 2 ? 0.34f
                : (foe.kind == 1 ? 0.08f : 0.23f);
            float pace = foe.kind == 2 ? 2f : 0.82f;
            float z = foe.entry.Step(foe.previousZ, foe.speed, dt);
            foe.view.localPosition = new Vector3(
                Mathf.Clamp(foe.lane + Mathf.Sin(elapsed * pace + foe.phase) * weave,
                    -5.53f, 5.53f), ConvoyArt.EntryFloor(z), z);
            foe.flash = Mathf.MoveTowards(foe.flash, 0f, dt * 8f);
            ConvoyArt.AnimateEnemy(foe.view, elapsed * (foe.kind == 1 ? 6.5f : 9f)
                + foe.phase, foe.flash);
            // A foe reaching the line is removed before ApplyBreach runs.
            if (foe.view.localPosition.z <= DefenseZ)
            {
                Burst(foe.view.localPosition + Vector3.up * 0.5f, alarmLight, 6);
                Discard(foe.view);
                foes.RemoveAt(i);
                ApplyBreach(foe);
                if (Phase == RunPhase.Lost) return;
            }
        }
    }
    private void EquipWeapon(int reward)
    {
        // Top weapons replace the current weapon; modules stack up to 2 each.
        if (reward >= Nova && reward <= Cyclone) Weapon = reward;
        else
        {
            if (reward == 1) FanModules = Mathf.Min(2, FanModules + 1);
            if (reward == 2) RailModules = Mathf.Min(2, RailModules + 1);
            // Holding both module types with three modules in total fills both to 2.
            if (FanModules + RailModules >= 3 && FanModules > 0 && RailModules > 0)
                FanModules = RailModules = 2;
            // Below the top weapons, Weapon is derived from the modules; e.g. one fan then one
            // rail gives 3, and a second fan then maxes both, giving 6.
            if (Weapon < Nova)
                Weapon = FanModules == 2 && RailModules == 2 ? 6
                    : (FanModules > 0 && RailModules > 0 ? 3
                        : (FanModules == 2 ? 4
                            : (RailModules == 2 ? 5 : (FanModules > 0 ? 1 : 2))));
        }
        // Restarts the equip animation and brings the next volley within 0.07 s.
        equipTime = 0f;
        cooldown = Mathf.Min(cooldown, 0.07f);
        string effect = Weapon == Nova ? "onde de zone" : Weapon == Tesla ? "décharge en chaîne"
            : Weapon == Cyclone ? "disques à ricochet" : Weapon >= 3 ? "modules combinés" : "module équipé";
        // With a top weapon held, module pickups are reported as mounted attachments.
        if (Weapon >= Nova && reward == 1) effect = "éventail monté";
        if (Weapon >= Nova && reward == 2) effect = "perforant monté";
        Say(WeaponNames[Weapon] + "  •  " + effect, 2f);
    }
    private void Fire()
    {
        float vanilla = Weapon == Nova ? 0.62f : Weapon == Tesla ? 0.52f
            : Weapon == Cyclone ? 0.46f
            : (RailModules == 2 ? 0.50f
                : RailModules > 0 ? 0.43f
                    : (FanModules > 0 ? 0.36f : 0.23f));
        // Overdrive cuts the interval to 66%.
        cooldown += Overdrive > 0f ? vanilla * 0.66f : vanilla;
        ShotsFired++;
        for (int i = 0; i < Count; i++)
        {
            // Each soldier fires from an offset above and ahead of its own position.
            Vector3 start = squad.localPosition + soldiers[i].localPosition + new Vector3(0.36f, 1.1f, 1.05f);
            ConvoyFX.Muzzle(effects, start, Weapon, i, Count, ShotsFired);
            if (Weapon >= Nova)
            {
                // Top weapons add fan pellets when fan modules are held; two modules spread them
                // wider.
                if (FanModules > 0)
                {
                    float slope = FanModules == 2 ? TwinAttachmentSlope : FanSlope;
                    Launch(start, -slope, fanLight, 1, 1, emitter: 1, fanPellet: true);
                    Launch(start, slope, fanLight, 1, 1, emitter: 1, fanPellet: true);
                }
                // Cyclone alternates its slope between soldiers and volleys; the others fire
                // straight.
                float lane = Weapon == Cyclone
                    ? ((i + ShotsFired) % 2 == 0 ? 0.56f : -0.56f)
                    : 0f;
                // Rail modules add damage to the main shot; Cyclone also gains pierce from them.
                int damage = 2 + RailModules;
                int pierce = Weapon == Cyclone ? 3 + RailModules : 1;
                Launch(start, lane, rifleLight, damage, pierce, emitter: Weapon);
            }
            else if (FanModules > 0)
            {
                Launch(start, -0.06f, fanLight, 1, 1, fanPellet: true);
                Launch(start, FanSlope, fanLight, 1, 1, fanPellet: true);
                if (FanModules == 2)
                {
                    Launch(start, -OuterFanSlope, fanLight, 1, 1,
                        fanPellet: true);
                    Launch(start, OuterFanSlope, fanLight, 1, 1, fanPellet: true);
                }
            }
            // Below the top weapons, two rail modules give a pair of lances with damage 2 and
            // pierce 4; otherwise one shot fires, damage 3 and pierce 4 with a rail module, else 1
            // and 1.
            if (RailModules == 2 && Weapon < Nova)
            {
                Launch(start + Vector3.left * 0.11f, -0.014f, lanceLight, 2, 4);
                Launch(start + Vector3.right * 0.11f, 0.014f, lanceLight, 2, 4);
            }
            else if (Weapon < Nova)
            {
                var material = RailModules > 0 ? lanceLight : (FanModules > 0 ? fanLight : rifleLight);
                Launch(start, 0f, material, RailModules > 0 ? 3 : 1,
                    RailModules > 0 ? 4 : 1);
            }
        }
    }
    private void Launch(Vector3 start, float slope, Material material, int damage, int penetration, int emitter = -1, bool fanPellet = false)
    {
        // The 1.05-long segment just behind the muzzle is tested first, so a crate overlapping a
        // soldier is hit at once and no projectile is made.
        const float length = 1.05f;
        Vector3 end = start - Vector3.forward * length;
        foreach (Case box in crates)
        {
            float crossing = CrossingCrate(end, start, box, 1f, 1f);
            if (crossing > 1f) continue;
            StrikeCase(box, Vector3.Lerp(end, start, crossing), Vector3.forward, damage);
            return;
        }
        Transform bullet = Effect(material, start);
        bullet.localRotation = Quaternion.Euler(0, Mathf.Atan(slope) * Mathf.Rad2Deg, 0);
        bullet.localScale = penetration > 1 ? new Vector3(0.095f, 0.095f, 1.35f)
            : new Vector3(0.075f, 0.075f, 0.68f);
        // Fan pellets pass emitter 1; other shots use the current weapon for speed and effect.
        int emitterId = emitter < 0 ? Weapon : emitter;
        ConvoyFX.Tracer(bullet, emitterId);
        shots.Add(new Shot
        {
            view = bullet,
            velocity = new Vector3(slope, 0f, 1f)
                * (emitterId == Cyclone ? 32f : emitterId == Tesla ? 46f
                    : emitterId == Nova ? 26f : 38f),
            damage = damage,
            penetration = penetration,
            weapon = emitterId,
            endZ = start.z + (fanPellet ? FanRange : Range),
        });
    }
    /// <summary>
    /// Returns the fraction along the shot segment where it meets a foe moving in z from previousZ
    /// to position.z, or 2 for a miss. E.g. foe from 10 to 9.9 and shot from 9 to 10.5: 1 / (1 +
    /// 0.6) = 0.625, and then x must lie within radius.
    /// </summary>
    private static float Crossing(Vector3 from, Vector3 to, Vector3 position,
        float previousZ, float radius)
    {
        float startDistance = previousZ - from.z;
        // No hit if the foe started behind the shot or the shot ends short of the foe's end
        // position.
        if (startDistance < 0f || to.z < position.z) return 2f;
        float time = startDistance / Mathf.Max(0.00001f,
            startDistance + to.z - position.z);
        return Mathf.Abs(Mathf.Lerp(from.x, to.x, time) - position.x) <= radius ? time : 2f;
    }
    private void MoveShots(float dt)
    {
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            Shot shot = shots[i];
            Vector3 position = shot.view.localPosition;
            Vector3 travel = position + shot.velocity * dt;
            if (travel.z > shot.endZ)
                travel = Vector3.Lerp(position, travel, (shot.endZ - position.z) / (travel.z - position.z));
            // The fraction of this frame's time actually used, so foe and crate positions are
            // interpolated at matching moments.
            float travelTime = dt > 0 ? Mathf.Clamp01((travel.z - position.z) / (shot.velocity.z * dt)) : 0f;
            if (shot.weapon == Cyclone && Mathf.Abs(travel.x) > 5.85f)
            {
                // Wall ricochets split the travel into two segments.
                float wall = Mathf.Sign(travel.x) * 5.85f;
                // Fraction of the segment at which the shot reaches the wall.
                float baseTime = Mathf.Clamp01((wall - position.x) / (travel.x - position.x));
                Vector3 impact = Vector3.Lerp(position, travel, baseTime);
                AdvanceShot(ref shot, position, impact, 0f, baseTime * travelTime);
                // The second segment runs only if the shot still has pierce; x and velocity are
                // mirrored at the wall.
                if (shot.penetration > 0)
                {
                    ConvoyFX.Bank(effects, impact);
                    travel.x = 2f * wall - travel.x;
                    shot.velocity.x = -shot.velocity.x;
                    shot.view.localRotation = Quaternion.LookRotation(shot.velocity);
                    AdvanceShot(ref shot, impact, travel, baseTime * travelTime, travelTime);
                }
            }
            else AdvanceShot(ref shot, position, travel, 0f, travelTime);
            // A shot is dropped when its pierce is spent, it reaches its range, or it drifts
            // beyond |x| 7.
            if (shot.penetration <= 0 || travel.z >= shot.endZ - 0.001f
                || Mathf.Abs(travel.x) > 7f)
            {
                Recycle(shot.view);
                shots.RemoveAt(i);
            }
            else
            {
                shot.view.localPosition = travel;
                // Shot is a struct, so changes are written back to the list.
                shots[i] = shot;
            }
        }
    }
    private void AdvanceShot(ref Shot shot, Vector3 from, Vector3 to, float t0, float t1)
    {
        // The earliest crate on the segment caps how far foes can be hit.
        Case blockingCase = null;
        float blockingTime = 2f;
        foreach (Case box in crates)
        {
            float crossing = CrossingCrate(from, to, box, t0, t1);
            if (crossing >= blockingTime) continue;
            blockingTime = crossing;
            blockingCase = box;
        }
        float previousTime = -1f;
        // Each pass hits the next foe strictly later than the previous hit and before the crate,
        // using one pierce. HitFoe can remove foes, so the list is scanned again each pass.
        while (shot.penetration > 0)
        {
            float bestNormalized = blockingTime;
            int bestIndex = -1;
            for (int candidate = 0; candidate < foes.Count; candidate++)
            {
                Foe candidateFoe = foes[candidate];
                float radius = candidateFoe.kind == 1 ? 1.14f : 0.5f;
                float crossing = CrossingDuring(from, to, candidateFoe.view.localPosition,
                    candidateFoe.previousZ, t0, t1, radius);
                if (crossing <= previousTime || crossing >= bestNormalized) continue;
                bestNormalized = crossing;
                bestIndex = candidate;
            }
            if (bestIndex < 0)
            {
                // With no foe left before the crate, the crate takes the hit and absorbs the shot.
                if (blockingCase == null) break;
                StrikeCase(blockingCase, Vector3.Lerp(from, to, blockingTime), shot.velocity, shot.damage);
                shot.penetration = 0;
                return;
            }
            previousTime = bestNormalized;
            Foe foe = foes[bestIndex];
            Vector3 contact = Vector3.Lerp(from, to, bestNormalized);
            HitFoe(bestIndex, shot, contact);
            float impactTime = Mathf.Lerp(t0, t1, bestNormalized);
            // Shot is passed by value, so the damage changes inside Detonate and Conduct apply
            // only to their splash hits.
            if (shot.weapon == Nova) Detonate(foe, shot, impactTime);
            if (shot.weapon == Tesla) Conduct(foe, shot, impactTime);
            shot.penetration--;
        }
    }
    private static float CrossingDuring(Vector3 from, Vector3 to, Vector3 position,
        float previousZ, float t0, float t1, float radius)
    {
        // Foe z at the segment's start and end times within the frame, for segments after a
        // bounce.
        float fromZ = Mathf.Lerp(previousZ, position.z, t0);
        position.z = Mathf.Lerp(previousZ, position.z, t1);
        return Crossing(from, to, position, fromZ, radius);
    }
    private Vector3 PositionAtImpact(Foe foe, float time)
    {
        // Uses the world position converted to this object's local space, then interpolates z to
        // the given time.
        Vector3 local = transform.InverseTransformPoint(foe.view.position);
        local.z = Mathf.Lerp(foe.previousZ, local.z, time);
        return local;
    }
    private bool CrateBetween(Vector3 start, Vector3 end, float time)
    {
        foreach (Case box in crates)
            if (CrossingCrate(start, end, box, time, time) <= 1f) return true;
        return false;
    }
    private void Detonate(Foe direct, Shot shot, float time)
    {
        Vector3 origin = PositionAtImpact(direct, time);
        // Damage 2 gives a radius of 1.85, damage 4 gives 2.41; splash deals one less, minimum 1.
        float radius = 1.85f + 0.28f * (shot.damage - 2);
        ConvoyFX.NovaBlast(effects, origin, radius);
        shot.damage = Mathf.Max(1, shot.damage - 1);
        for (int i = foes.Count - 1; i >= 0; i--)
        {
            Foe other = foes[i];
            if (other == direct) continue;
            Vector3 position = PositionAtImpact(other, time);
            // Foes outside the radius or screened by a crate are skipped.
            if ((position - origin).sqrMagnitude > radius * radius
                || CrateBetween(origin, position, time)) continue;
            HitFoe(i, shot, position);
        }
    }
    private readonly List<Foe> chainTargets = new List<Foe>(5);
    private void Conduct(Foe direct, Shot shot, float time)
    {
        chainTargets.Clear();
        chainTargets.Add(direct);
        Vector3 from = PositionAtImpact(direct, time);
        bool strong = shot.damage >= 4;
        // Shots of damage 4 or more make 4 jumps at 2 damage; weaker ones make 3 jumps at 1.
        int jumps = strong ? 4 : 3;
        shot.damage = strong ? 2 : 1;
        for (int step = 0; step < jumps; step++)
        {
            int bestIndex = -1;
            // Squared reach: jumps go only to foes closer than 2.8 units.
            float best = 7.84f;
            for (int i = 0; i < foes.Count; i++)
            {
                Foe candidate = foes[i];
                // Each foe is struck at most once per chain; the list is reused to avoid
                // allocation.
                if (chainTargets.Contains(candidate)) continue;
                Vector3 position = PositionAtImpact(candidate, time);
                float d2 = (position - from).sqrMagnitude;
                if (d2 >= best || CrateBetween(from, position, time)) continue;
                bestIndex = i;
                best = d2;
            }
            if (bestIndex < 0) break;
            Foe next = foes[bestIndex];
            chainTargets.Add(next);
            Vector3 to = PositionAtImpact(next, time);
            ConvoyFX.TeslaLink(effects, from + Vector3.up * 1.1f, to + Vector3.up * 1.1f);
            HitFoe(bestIndex, shot, to);
            from = to;
        }
        chainTargets.Clear();
    }
    private static float CrossingCrate(Vector3 from, Vector3 to, Case box,
        float t0, float t1)
    {
        var previous = new Vector3(box.previousX, 0f, box.previousZ);
        var current = box.root.localPosition;
        // Moves the segment into the crate's frame at times t0 and t1, so a moving crate is
        // handled.
        Vector3 start = from - Vector3.Lerp(previous, current, t0);
        Vector3 end = to - Vector3.Lerp(previous, current, t1);
        float enter = 0f, exit = 1f;
        // Box half sizes used for the hit test; only x and z are clipped.
        const float halfX = 0.76f + 0.20f;
        const float halfZ = 0.52f + 0.14f;
        if (!ClipAxis(start.x, end.x - start.x, halfX, ref enter, ref exit)
            || !ClipAxis(start.z, end.z - start.z, halfZ, ref enter, ref exit)) return 2f;
        // Returns the entry fraction, or 2 when the segment misses.
        return enter;
    }
    private static bool ClipAxis(float origin, float delta, float halfSize,
        ref float enter, ref float exit)
    {
        // With no motion on this axis, the origin must already lie within the slab.
        if (Mathf.Abs(delta) < 0.000001f) return Mathf.Abs(origin) <= halfSize;
        float t0 = (-halfSize - origin) / delta;
        float t1 = (halfSize - origin) / delta;
        enter = Mathf.Max(enter, Mathf.Min(t0, t1));
        exit = Mathf.Min(exit, Mathf.Max(t0, t1));
        // Narrows the shared enter and exit fractions; an empty interval means a miss.
        return enter <= exit;
    }
    private void StrikeCase(Case box, Vector3 contact, Vector3 direction, int damage)
    {
        // At most one impact effect per crate every 0.065 s; damage applies on every hit.
        if (elapsed >= box.nextSpark)
        {
            ConvoyFX.CrateImpact(effects, contact, direction);
            box.nextSpark = elapsed + 0.065f;
        }
        HitCase(box, damage);
    }
    private void HitCase(Case box, int damage)
    {
        if (box == multiplier)
        {
            // Any hit adds one to the multiplier, whatever the damage, and pulses its number.
            box.hp++;
            box.number.text = "×" + box.hp;
            box.number.transform.localScale = Vector3.one * 1.17f;
            return;
        }
        // An unlocked crate ignores further hits.
        if (box.hp == 0) return;
        box.hp = Mathf.Max(0, box.hp - damage);
        if (box.hp > 0) { box.number.text = RemainingHealth(box.hp); return; }
        box.number.text = "PRÊT";
        box.number.color = new Color(0.53f, 1f, 0.77f, 1f);
        box.pickupOutline.gameObject.SetActive(true);
        ConvoyFX.Unlock(box.root, box.sample, box.number.transform.parent);
        // Unlocking leaves at least 2 s of dock time for pickup.
        box.timeAtDock = Mathf.Min(box.timeAtDock, OfferLifetime - 2f);
        Burst(box.root.localPosition + Vector3.up, lineLight, 4);
    }
    private void CollectWeaponOnContact()
    {
        for (int i = 0; i < crates.Count; i++)
        {
            Case box = crates[i];
            // Only unlocked weapon crates are collected, at most one per frame.
            if (box == multiplier || box.hp > 0 || !TouchesSquad(box)) continue;
            CollectOffer(box);
            return;
        }
    }
    private void CollectOffer(Case box)
    {
        if (box.weapon == SurgeCache)
        {
            // A surge grants 9 s of faster fire instead of a weapon.
            Overdrive = 9f;
            Say("Surcharge  •  cadence accélérée", 2f);
        }
        else EquipWeapon(box.weapon);
        ConvoyFX.Equip(box.root, box.sample, soldiers, box.weapon);
        RemoveCase(crates.IndexOf(box));
    }
    private bool TouchesSquad(Case box)
    {
        Vector3 boxPos = box.root.localPosition;
        const float halfX = 0.86f - 0.03f, halfZ = 0.59f - 0.05f;
        for (int i = 0; i < Count; i++)
        {
            Vector3 feet = squad.localPosition + soldiers[i].localPosition;
            // Each foot is swept from its old to its new position relative to the crate; soldiers
            // added this frame use a point test.
            Vector3 start = i < previousFootCount
                ? previousFeet[i] - new Vector3(box.previousX, 0, box.previousZ)
                : feet - boxPos;
            Vector3 delta = feet - boxPos - start;
            float enter = 0f, exit = 1f;
            if (ClipAxis(start.x, delta.x, halfX, ref enter, ref exit)
                && ClipAxis(start.z, delta.z, halfZ, ref enter, ref exit))
                return true;
        }
        return false;
    }
    private void CollectMultiplier(Case box)
    {
        int before = Count;
        // E.g. 3 soldiers with a ×4 multiplier reach 12; new soldiers are staggered by 0.028 s.
        int target = Mathf.Min(SquadCapacity, before * Mathf.Min(SquadCapacity, box.hp));
        for (int i = before; i < target; i++) AddSoldier((i - before) * 0.028f);
        float center = squadX;
        float limit = 5.34f - (FormationColumns - 1) * 0.39f;
        // The formation may widen, so squadX is clamped again; existing soldiers are shifted by
        // the difference so they stay in place in the world.
        squadX = Mathf.Clamp(squadX, -limit, limit);
        squad.localPosition = new Vector3(squadX, 0, squad.localPosition.z);
        for (int i = 0; i < before; i++) soldiers[i].localPosition += Vector3.right * (center - squadX);
        for (int i = before; i < Count; i++)
            soldiers[i].localPosition = FormationSlot(i)
                + new Vector3(Mathf.Sign(box.landingX) * 0.12f, 0f, -0.12f);
        string result = before + " → " + Count + (Count == SquadCapacity ? "  •  effectif maximal" : " soldats");
        Say("×" + box.hp + " récupéré  •  " + result, 2.2f);
        ConvoyFX.Reinforce(box.root, soldiers, before);
    }
    private void RemoveCase(int index)
    {
        Case box = crates[index];
        // Clearing the reference lets ActiveMultiplier and OfferSpeed see that no multiplier
        // remains.
        if (box == multiplier) multiplier = null;
        Discard(box.root);
        crates.RemoveAt(index);
    }
    private void HitFoe(int index, Shot shot, Vector3 contact)
    {
        Foe foe = foes[index];
        foe.flash = 1f;
        foe.hp -= shot.damage;
        if (foe.decisionLabel)
        {
            if (foe.hp > 0) foe.decisionLabel.text = RemainingHealth(foe.hp);
            else foe.decisionLabel.transform.parent.gameObject.SetActive(false);
        }
        if (foe.armorGauge)
        {
            // The armor gauge shows from the first hit and hides at death; its width shrinks from
            // the left edge.
            foe.armorGauge.parent.gameObject.SetActive(foe.hp > 0);
            float width = 2.3f * Mathf.Clamp01(foe.hp / (float)foe.maxHp);
            foe.armorGauge.localScale = new Vector3(width, 0.11f, 0.035f);
            foe.armorGauge.localPosition = new Vector3((width - 2.3f) * 0.5f, 0, -0.055f);
        }
        // Impact effects are throttled to one per foe every 0.13 s, except on a kill.
        if (foe.hp <= 0 || elapsed >= foe.nextImpact)
        {
            bool giant = foe.kind == 1;
            Vector3 body = foe.view.localPosition;
            contact.x = Mathf.Clamp(contact.x, body.x - (giant ? 0.86f : 0.38f), body.x + (giant ? 0.86f : 0.38f));
            contact.y = giant ? 2.12f : 1.15f;
            contact.z = body.z - (giant ? 0.76f : 0.35f);
            ConvoyFX.Impact(effects, contact, shot.weapon, giant, shot.velocity.normalized,
                foe.hp <= 0);
            foe.nextImpact = elapsed + 0.13f;
        }
        if (foe.hp > 0) return;
        ConvoyFX.Topple(foe.view, shot.velocity.normalized, foe.kind == 1, foe.phase);
        foes.RemoveAt(index);
        Kills++;
        if (foe == decisionThreat) decisionThreat = null;
        // Bonus soldiers come at 8, 20, 52, 84… kills, but only while the squad has fewer than 6.
        if (Kills >= nextRecruit)
        {
            nextRecruit += Kills <= 8 ? 12 : 32;
            if (Count < OrdinaryRecruits)
            {
                AddSoldier(0f);
                Say("Renfort  •  +1 soldat", 1.5f);
            }
        }
    }
    private void Burst(Vector3 at, Material material, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Angles are spread evenly, with an offset from spawnSerial so repeated bursts differ.
            float angle = (i / (float)count + spawnSerial * 0.13f) * Mathf.PI * 2f;
            Vector3 force = new Vector3(Mathf.Cos(angle), 0.65f + 0.3f * (i % 3), Mathf.Sin(angle)) * (2.1f + i % 2);
            Transform spark = Effect(material, at);
            spark.localScale = Vector3.one * 0.12f;
            sparks.Add(new Spark { view = spark, velocity = force, life = 0.23f + i % 3 * 0.045f });
        }
    }
    private void MoveSparks(float dt)
    {
        for (int i = sparks.Count - 1; i >= 0; i--)
        {
            Spark spark = sparks[i];
            spark.life -= dt;
            if (spark.life <= 0f) { Recycle(spark.view); sparks.RemoveAt(i); continue; }
            // Gravity of 6 units/s²; size shrinks as life runs out, capped at 0.14.
            spark.velocity += Vector3.down * (6f * dt);
            spark.view.localPosition += spark.velocity * dt;
            spark.view.localScale = Vector3.one * Mathf.Min(0.14f, spark.life);
            sparks[i] = spark;
        }
    }
    private Transform Effect(Material material, Vector3 position)
    {
        Transform effect = recycled.Count > 0 ? recycled.Pop()
            : Box("Effet", effects, material);
        // A pooled box may carry another material, so the material, position and rotation are
        // reset.
        effect.GetComponent<MeshRenderer>().sharedMaterial = material;
        effect.localPosition = position;
        effect.localRotation = Quaternion.identity;
        effect.gameObject.SetActive(true);
        return effect;
    }
    private void Recycle(Transform view)
    {
        ConvoyFX.ClearTracer(view);
        view.gameObject.SetActive(false);
        recycled.Push(view);
    }
    private void SetLine(Material material)
    {
        foreach (MeshRenderer mark in lineMarks) mark.sharedMaterial = material;
    }
    private void ClearField()
    {
        // Foes and crates are destroyed; shots and sparks go back to the pool.
        foreach (Foe foe in foes) Discard(foe.view);
        foreach (Case box in crates) Discard(box.root);
        foreach (Shot shot in shots) Recycle(shot.view);
        foreach (Spark spark in sparks) Recycle(spark.view);
        foes.Clear(); crates.Clear(); shots.Clear(); sparks.Clear();
        multiplier = null;
        decisionThreat = null;
    }
    private static void Discard(Transform view)
    {
        // Deactivated at once because Destroy only takes effect at the end of the frame.
        view.gameObject.SetActive(false);
        Destroy(view.gameObject);
    }
    private static Transform Group(string label, Transform owner)
    {
        var made = new GameObject(label).transform;
        made.SetParent(owner, false);
        return made;
    }
    private Transform Box(string label, Transform owner, Material material)
    {
        Transform made = Group(label, owner);
        // Every block shares the single vertex-colored cube mesh.
        made.gameObject.AddComponent<MeshFilter>().sharedMesh = block;
        var renderer = made.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return made;
    }
    private void Say(string message, float seconds) { Notice = message; noticeTime = seconds; }

    /// <summary>
    /// Scripted entry: over duration seconds z eases from 66 (lifted by up to 10 above z 60) down
    /// to handoffZ, after which motion is linear at pace. Foe and Case are classes, so calling Step
    /// through their entry field updates the stored struct.
    /// </summary>
    private struct EntryTravel
    {
        private readonly float handoffZ;
        private readonly float duration;
        private float remaining;
        public EntryTravel(float handoffZ, float duration)
        {
            this.handoffZ = handoffZ;
            this.duration = remaining = duration;
        }
        public float Step(float previousZ, float pace, float dt)
        {
            // After the entry, previousZ moves on linearly.
            if (remaining <= 0f) return previousZ - pace * dt;
            remaining -= dt;
            // On the step that ends the entry, the overshoot carries past handoffZ.
            if (remaining <= 0f) return handoffZ + pace * remaining;
            float t = remaining / duration;
            // At remaining = duration, t = 1 and z = 66; at remaining 0 it equals handoffZ.
            float z = handoffZ + remaining * pace + (66f - handoffZ - pace * duration) * t * t;
            float rise = Mathf.InverseLerp(60f, 66f, z);
            return z + 10f * rise * rise;
        }
        public float SecondsTo(float z, float destination, float pace)
        {
            // E.g. 2 s of entry left, handoff 10, line −2.05, pace 3: 2 + 12.05 / 3 ≈ 6.02 s.
            float left = Mathf.Max(0f, remaining);
            float from = left > 0f ? handoffZ : z;
            return left + Mathf.Max(0f, from - destination) / pace;
        }
    }
    private sealed class Foe
    {
        public Transform view;
        public EntryTravel entry;
        public Transform armorGauge;
        public TextMesh decisionLabel;
        public int hp, maxHp, kind, breachDamage;
        /// <summary>
        /// previousZ is the z from the frame before, used by the swept hit tests; nextImpact
        /// throttles impact effects.
        /// </summary>
        public float speed, phase, flash, previousZ, lane, nextImpact;
    }
    private sealed class Case
    {
        public Transform root;
        public EntryTravel entry;
        public TextMesh number;
        public int hp, maxHp, weapon;
        public bool express;
        /// <summary>
        /// previousX and previousZ feed the swept crate tests; timeAtDock counts dock time;
        /// nextSpark throttles impact sparks.
        /// </summary>
        public float previousX, previousZ, landingX, timeAtDock;
        public Transform timer, pickupOutline, sample;
        public float nextSpark;
    }
    /// <summary>
    /// A value type: MoveShots copies each one, updates it and writes it back.
    /// </summary>
    private struct Shot
    {
        public Transform view;
        public Vector3 velocity;
        public int damage, penetration, weapon;
        public float endZ;
    }
    /// <summary>
    /// Also a value type written back each frame; it is recycled when life reaches zero.
    /// </summary>
    private struct Spark
    {
        public Transform view;
        public Vector3 velocity;
        public float life;
    }
}
