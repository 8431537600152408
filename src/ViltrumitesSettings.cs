/*
 * Holds every player setting for the add-on and saves and loads them through the game's Scribe
 * system. ExposeData runs on both save and load: it reads or writes each field, then clamps the
 * flight ticks. It then converts the two legacy on/off combat toggles into per-tier percentages,
 * once, and clamps all percentage fields, so values edited by hand in the settings file are pulled
 * back into range. The Min and Max constants are shared with the settings window, which uses them
 * as slider bounds.
 */
using UnityEngine;
using Verse;

namespace Viltrumites;

public class ViltrumitesSettings : ModSettings
{
    /// <summary>
    /// Ticks spent per world tile when flying, kept between 15 and 100; fewer ticks means faster
    /// travel, which is why the window mirrors the slider.
    /// </summary>
    public const int DefaultWorldFlightTicksPerTile = 60;
    public const int MinWorldFlightTicksPerTile = 15;
    public const int MaxWorldFlightTicksPerTile = 100;
    /// <summary>
    /// Combat fields are whole percentages with 100 as the default; the sliders and the clamp both
    /// keep them between 0 and 200.
    /// </summary>
    public const int DefaultCombatPercent = 100;
    public const int MinCombatPercent = 0;
    public const int MaxCombatPercent = 200;
    public const int DefaultHandToHandDamagePercent = 100;
    public const int MinHandToHandDamagePercent = 0;
    public const int MaxHandToHandDamagePercent = 200;

    public bool RenameWeakViltrumiteToViltrumite;
    public int WorldFlightTicksPerTile = DefaultWorldFlightTicksPerTile;
    public bool AllowCrossLayerFlight = true;
    /// <summary>
    /// Legacy toggles, read only so MigrateOldCombatToggles can convert them; they are cleared
    /// after conversion.
    /// </summary>
    public bool WeakenViltrumiteCombat;
    public bool StrengthenViltrumiteCombat;
    /// <summary>
    /// Once true, the legacy toggles are never looked at again, even if a file still sets them.
    /// </summary>
    public bool CombatPercentSettingsMigrated;
    public int WeakStrengthPercent = DefaultCombatPercent;
    public int WeakResistancePercent = DefaultCombatPercent;
    public int EliteStrengthPercent = DefaultCombatPercent;
    public int EliteResistancePercent = DefaultCombatPercent;
    public int BloodStrengthPercent = DefaultCombatPercent;
    public int BloodResistancePercent = DefaultCombatPercent;
    public int LegendaryStrengthPercent = DefaultCombatPercent;
    public int LegendaryResistancePercent = DefaultCombatPercent;
    public int ConquestStrengthPercent = DefaultCombatPercent;
    public int ConquestResistancePercent = DefaultCombatPercent;
    public int BattleBeastStrengthPercent = DefaultCombatPercent;
    public int BattleBeastResistancePercent = DefaultCombatPercent;
    public int HandChopDamagePercent = DefaultHandToHandDamagePercent;
    public int GroundStrikeDamagePercent = DefaultHandToHandDamagePercent;
    public int EarStrikeDamagePercent = DefaultHandToHandDamagePercent;
    public bool BlockHumanCqcAgainstViltrumites = true;
    public bool RegenerateOrgansAndScars;

    public override void ExposeData()
    {
        // A key missing from the file loads as the default given as the third argument, or false
        // when none is given.
        Scribe_Values.Look(ref RenameWeakViltrumiteToViltrumite, "RenameWeakViltrumiteToViltrumite");
        Scribe_Values.Look(ref WorldFlightTicksPerTile, "WorldFlightTicksPerTile", DefaultWorldFlightTicksPerTile);
        Scribe_Values.Look(ref AllowCrossLayerFlight, "AllowCrossLayerFlight", true);
        Scribe_Values.Look(ref WeakenViltrumiteCombat, "WeakenViltrumiteCombat");
        Scribe_Values.Look(ref StrengthenViltrumiteCombat, "StrengthenViltrumiteCombat");
        Scribe_Values.Look(ref CombatPercentSettingsMigrated, "CombatPercentSettingsMigrated");
        Scribe_Values.Look(ref WeakStrengthPercent, "WeakStrengthPercent", DefaultCombatPercent);
        Scribe_Values.Look(ref WeakResistancePercent, "WeakResistancePercent", DefaultCombatPercent);
        Scribe_Values.Look(ref EliteStrengthPercent, "EliteStrengthPercent", DefaultCombatPercent);
        Scribe_Values.Look(ref EliteResistancePercent, "EliteResistancePercent", DefaultCombatPercent);
        Scribe_Values.Look(ref BloodStrengthPercent, "BloodStrengthPercent", DefaultCombatPercent);
        Scribe_Values.Look(ref BloodResistancePercent, "BloodResistancePercent", DefaultCombatPercent);
        Scribe_Values.Look(ref LegendaryStrengthPercent, "LegendaryStrengthPercent", DefaultCombatPercent);
        Scribe_Values.Look(ref LegendaryResistancePercent, "LegendaryResistancePercent", DefaultCombatPercent);
        Scribe_Values.Look(ref ConquestStrengthPercent, "ConquestStrengthPercent", DefaultCombatPercent);
        Scribe_Values.Look(ref ConquestResistancePercent, "ConquestResistancePercent", DefaultCombatPercent);
        Scribe_Values.Look(ref BattleBeastStrengthPercent, "BattleBeastStrengthPercent", DefaultCombatPercent);
        Scribe_Values.Look(ref BattleBeastResistancePercent, "BattleBeastResistancePercent", DefaultCombatPercent);
        Scribe_Values.Look(ref HandChopDamagePercent, "HandChopDamagePercent", DefaultHandToHandDamagePercent);
        Scribe_Values.Look(ref GroundStrikeDamagePercent, "GroundStrikeDamagePercent", DefaultHandToHandDamagePercent);
        Scribe_Values.Look(ref EarStrikeDamagePercent, "EarStrikeDamagePercent", DefaultHandToHandDamagePercent);
        Scribe_Values.Look(ref BlockHumanCqcAgainstViltrumites, "BlockHumanCqcAgainstViltrumites", true);
        Scribe_Values.Look(ref RegenerateOrgansAndScars, "RegenerateOrgansAndScars", false);
        // Clamping after the reads means an out-of-range value from the file, such as 500 ticks,
        // becomes 100.
        WorldFlightTicksPerTile = Mathf.Clamp(WorldFlightTicksPerTile, MinWorldFlightTicksPerTile, MaxWorldFlightTicksPerTile);
        // Migration runs before the percent clamp; its own values of 40 and 150 already lie inside
        // 0 to 200.
        MigrateOldCombatToggles();
        ClampCombatPercents();
        ClampHandToHandDamagePercents();
        base.ExposeData();
    }

    /// <summary>
    /// Converts the legacy toggles once: weaken sets all twelve strength and resistance percents to
    /// 40, otherwise strengthen sets them to 150, and with neither set the existing percents are
    /// kept. Weaken wins when both are true.
    /// </summary>
    private void MigrateOldCombatToggles()
    {
        if (CombatPercentSettingsMigrated)
        {
            return;
        }

        var oldPercent = DefaultCombatPercent;
        if (WeakenViltrumiteCombat)
        {
            oldPercent = 40;
        }
        else if (StrengthenViltrumiteCombat)
        {
            oldPercent = 150;
        }

        // Comparing against the default skips the overwrite when no legacy toggle was on, so
        // percents already in the file survive.
        if (oldPercent != DefaultCombatPercent)
        {
            WeakStrengthPercent = oldPercent;
            WeakResistancePercent = oldPercent;
            EliteStrengthPercent = oldPercent;
            EliteResistancePercent = oldPercent;
            BloodStrengthPercent = oldPercent;
            BloodResistancePercent = oldPercent;
            LegendaryStrengthPercent = oldPercent;
            LegendaryResistancePercent = oldPercent;
            ConquestStrengthPercent = oldPercent;
            ConquestResistancePercent = oldPercent;
            BattleBeastStrengthPercent = oldPercent;
            BattleBeastResistancePercent = oldPercent;
        }

        // Clearing the toggles and setting the flag make the conversion one-shot; the flag is
        // saved with the rest, so later loads return at the top.
        WeakenViltrumiteCombat = false;
        StrengthenViltrumiteCombat = false;
        CombatPercentSettingsMigrated = true;
    }

    /// <summary>
    /// Each tier's strength and resistance are clamped independently; a hand-edited -5 becomes 0
    /// and 250 becomes 200.
    /// </summary>
    private void ClampCombatPercents()
    {
        WeakStrengthPercent = Mathf.Clamp(WeakStrengthPercent, MinCombatPercent, MaxCombatPercent);
        WeakResistancePercent = Mathf.Clamp(WeakResistancePercent, MinCombatPercent, MaxCombatPercent);
        EliteStrengthPercent = Mathf.Clamp(EliteStrengthPercent, MinCombatPercent, MaxCombatPercent);
        EliteResistancePercent = Mathf.Clamp(EliteResistancePercent, MinCombatPercent, MaxCombatPercent);
        BloodStrengthPercent = Mathf.Clamp(BloodStrengthPercent, MinCombatPercent, MaxCombatPercent);
        BloodResistancePercent = Mathf.Clamp(BloodResistancePercent, MinCombatPercent, MaxCombatPercent);
        LegendaryStrengthPercent = Mathf.Clamp(LegendaryStrengthPercent, MinCombatPercent, MaxCombatPercent);
        LegendaryResistancePercent = Mathf.Clamp(LegendaryResistancePercent, MinCombatPercent, MaxCombatPercent);
        ConquestStrengthPercent = Mathf.Clamp(ConquestStrengthPercent, MinCombatPercent, MaxCombatPercent);
        ConquestResistancePercent = Mathf.Clamp(ConquestResistancePercent, MinCombatPercent, MaxCombatPercent);
        BattleBeastStrengthPercent = Mathf.Clamp(BattleBeastStrengthPercent, MinCombatPercent, MaxCombatPercent);
        BattleBeastResistancePercent = Mathf.Clamp(BattleBeastResistancePercent, MinCombatPercent, MaxCombatPercent);
    }

    /// <summary>
    /// The three hand-to-hand damage percents use the same 0 to 200 bounds as the combat percents.
    /// </summary>
    private void ClampHandToHandDamagePercents()
    {
        HandChopDamagePercent = Mathf.Clamp(HandChopDamagePercent, MinHandToHandDamagePercent, MaxHandToHandDamagePercent);
        GroundStrikeDamagePercent = Mathf.Clamp(GroundStrikeDamagePercent, MinHandToHandDamagePercent, MaxHandToHandDamagePercent);
        EarStrikeDamagePercent = Mathf.Clamp(EarStrikeDamagePercent, MinHandToHandDamagePercent, MaxHandToHandDamagePercent);
    }
}
