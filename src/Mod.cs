/*
 * Registers the add-on with the game, loads its saved settings into a static field that the rest
 * of the code reads, applies Harmony patches, and draws the settings window. The constructor
 * patches once, adds the hand-to-hand patches only when that other mod is loaded, and defers label
 * and damage updates until the def database is ready. The settings window edits the shared
 * settings object in place through ref fields and saves it as soon as a slider or the rename
 * checkbox changes. It also reapplies the label rename and the hand-to-hand damage values to the
 * defs, so those changes take hold without a restart.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Verse;

namespace Viltrumites;

public class Mod : Verse.Mod
{
    /// <summary>
    /// Shared by the other classes in the add-on; it is null until the constructor runs, which
    /// WeakViltrumiteNameSettings.Apply guards against.
    /// </summary>
    public static ViltrumitesSettings Settings;
    private Vector2 settingsScrollPosition;

    public Mod(ModContentPack content)
        : base(content)
    {
        // Loaded first so the deferred calls below see saved values rather than defaults.
        Mod.Settings = GetSettings<ViltrumitesSettings>();
        // The package id doubles as the Harmony instance id, and the same instance is handed to
        // the compatibility patcher.
        var harmony = new Harmony(content.PackageId);
        harmony.PatchAll();
        // Package ids are compared case-insensitively, so a differently cased id in the mod list
        // still matches.
        if (LoadedModManager.RunningModsListForReading.Any(m => string.Equals(m.PackageId, "RH2.HandToHand", StringComparison.OrdinalIgnoreCase)))
        {
            HandToHandCompatibility.Apply(harmony);
        }
        // Both calls touch defs, so they wait until the current loading event finishes and the def
        // database is filled.
        LongEventHandler.ExecuteWhenFinished(WeakViltrumiteNameSettings.Apply);
        LongEventHandler.ExecuteWhenFinished(HandToHandCompatibility.ApplyDamageSettingsToDefs);
    }

    public override string SettingsCategory()
    {
        return "Viltrumites.Settings.Category".Translate();
    }

    public override void DoSettingsWindowContents(Rect inRect)
    {
        // The content height is fixed at 1270, so rows added below the current ones can fall
        // outside the scroll area unless it grows; the width leaves 20 pixels for the scrollbar.
        var contentRect = new Rect(0f, 0f, inRect.width - 20f, 1270f);
        Widgets.BeginScrollView(inRect, ref settingsScrollPosition, contentRect);

        var listing = new Listing_Standard();
        listing.Begin(contentRect);

        // The old value is captured before the checkbox so a toggle is detected in the same frame
        // and written and applied at once.
        var oldWeakRenameSetting = Mod.Settings.RenameWeakViltrumiteToViltrumite;
        listing.CheckboxLabeled("Viltrumites.Settings.RenameWeakLabel".Translate(), ref Mod.Settings.RenameWeakViltrumiteToViltrumite, "Viltrumites.Settings.RenameWeakDesc".Translate());
        if (oldWeakRenameSetting != Mod.Settings.RenameWeakViltrumiteToViltrumite)
        {
            Mod.Settings.Write();
            WeakViltrumiteNameSettings.Apply();
        }

        listing.GapLine();

        // The slider shows the mirror of ticks per tile so that moving it right means faster
        // flight: with the default 60 ticks it shows 15 + 100 - 60 = 55, and dragging it to 85
        // stores 15 + 100 - 85 = 30 ticks.
        var sliderValue = ViltrumitesSettings.MinWorldFlightTicksPerTile + ViltrumitesSettings.MaxWorldFlightTicksPerTile - Mod.Settings.WorldFlightTicksPerTile;
        listing.Label("Viltrumites.Settings.WorldFlightSpeedLabel".Translate(sliderValue));
        var oldSetting = Mod.Settings.WorldFlightTicksPerTile;
        // Rounding keeps the slider value a whole number from 15 to 100, so the mirrored ticks
        // value stays in that range too.
        sliderValue = Mathf.RoundToInt(listing.Slider(sliderValue, ViltrumitesSettings.MinWorldFlightTicksPerTile, ViltrumitesSettings.MaxWorldFlightTicksPerTile));
        Mod.Settings.WorldFlightTicksPerTile = ViltrumitesSettings.MinWorldFlightTicksPerTile + ViltrumitesSettings.MaxWorldFlightTicksPerTile - sliderValue;
        if (oldSetting != Mod.Settings.WorldFlightTicksPerTile)
        {
            Mod.Settings.Write();
        }
        listing.Label("Viltrumites.Settings.WorldFlightSpeedDesc".Translate());
        // Unlike the sliders and the rename checkbox, these checkboxes change the settings object
        // without calling Write here.
        listing.CheckboxLabeled("Viltrumites.Settings.AllowCrossLayerFlightLabel".Translate(), ref Mod.Settings.AllowCrossLayerFlight, "Viltrumites.Settings.AllowCrossLayerFlightDesc".Translate());
        listing.CheckboxLabeled("Viltrumites.Settings.RegenerateOrgansAndScarsLabel".Translate(), ref Mod.Settings.RegenerateOrgansAndScars, "Viltrumites.Settings.RegenerateOrgansAndScarsDesc".Translate());

        listing.GapLine();

        listing.Label("Viltrumites.Settings.CombatScalingHeader".Translate());
        listing.Label("Viltrumites.Settings.CombatScalingDesc".Translate());
        DrawCombatSliders(listing, "Viltrumites.Settings.WeakViltrumite".Translate(), ref Mod.Settings.WeakStrengthPercent, ref Mod.Settings.WeakResistancePercent);
        DrawCombatSliders(listing, "Viltrumites.Settings.EliteViltrumite".Translate(), ref Mod.Settings.EliteStrengthPercent, ref Mod.Settings.EliteResistancePercent);
        DrawCombatSliders(listing, "Viltrumites.Settings.BloodOfArgall".Translate(), ref Mod.Settings.BloodStrengthPercent, ref Mod.Settings.BloodResistancePercent);
        DrawCombatSliders(listing, "Viltrumites.Settings.LegendaryViltrumite".Translate(), ref Mod.Settings.LegendaryStrengthPercent, ref Mod.Settings.LegendaryResistancePercent);
        DrawCombatSliders(listing, "Viltrumites.Settings.Conquest".Translate(), ref Mod.Settings.ConquestStrengthPercent, ref Mod.Settings.ConquestResistancePercent);
        DrawCombatSliders(listing, "Viltrumites.Settings.BattleBeast".Translate(), ref Mod.Settings.BattleBeastStrengthPercent, ref Mod.Settings.BattleBeastResistancePercent);

        listing.GapLine();

        listing.Label("Viltrumites.Settings.HandToHandHeader".Translate());
        listing.Label("Viltrumites.Settings.HandToHandDesc".Translate());
        DrawHandToHandDamageSlider(listing, "Viltrumites.Settings.HandChopDamage".Translate(), ref Mod.Settings.HandChopDamagePercent);
        DrawHandToHandDamageSlider(listing, "Viltrumites.Settings.GroundStrikeDamage".Translate(), ref Mod.Settings.GroundStrikeDamagePercent);
        DrawHandToHandDamageSlider(listing, "Viltrumites.Settings.EarStrikeDamage".Translate(), ref Mod.Settings.EarStrikeDamagePercent);
        listing.CheckboxLabeled("Viltrumites.Settings.BlockHumanCqcLabel".Translate(), ref Mod.Settings.BlockHumanCqcAgainstViltrumites, "Viltrumites.Settings.BlockHumanCqcDesc".Translate());

        listing.End();
        Widgets.EndScrollView();
    }

    /// <summary>
    /// Draws a labelled pair of 0 to 200 sliders for one tier; because the fields come in by ref,
    /// the sliders edit the settings directly, and one Write covers both when either moved.
    /// </summary>
    private static void DrawCombatSliders(Listing_Standard listing, string label, ref int strengthPercent, ref int resistancePercent)
    {
        listing.Gap(6f);
        listing.Label(label);

        var oldStrength = strengthPercent;
        listing.Label("Viltrumites.Settings.StrengthPercentLabel".Translate(strengthPercent));
        strengthPercent = Mathf.RoundToInt(listing.Slider(strengthPercent, ViltrumitesSettings.MinCombatPercent, ViltrumitesSettings.MaxCombatPercent));

        var oldResistance = resistancePercent;
        listing.Label("Viltrumites.Settings.ResistancePercentLabel".Translate(resistancePercent));
        resistancePercent = Mathf.RoundToInt(listing.Slider(resistancePercent, ViltrumitesSettings.MinCombatPercent, ViltrumitesSettings.MaxCombatPercent));

        if (oldStrength != strengthPercent || oldResistance != resistancePercent)
        {
            Mod.Settings.Write();
        }
    }

    private static void DrawHandToHandDamageSlider(Listing_Standard listing, string label, ref int damagePercent)
    {
        var oldDamage = damagePercent;
        listing.Label("Viltrumites.Settings.HandToHandDamagePercentLabel".Translate(label, damagePercent));
        // A changed damage percent is also pushed into the defs right away, while the combat
        // sliders above only save.
        damagePercent = Mathf.RoundToInt(listing.Slider(damagePercent, ViltrumitesSettings.MinHandToHandDamagePercent, ViltrumitesSettings.MaxHandToHandDamagePercent));
        if (oldDamage != damagePercent)
        {
            Mod.Settings.Write();
            HandToHandCompatibility.ApplyDamageSettingsToDefs();
        }
    }
}
