/*
 * Gives code direct static references to the hediffs, things, genes, abilities, world object and
 * faction it refers to by name.
 */
using RimWorld;
using Verse;

namespace Viltrumites;

/// <summary>
/// The DefOf attribute makes the game fill each static field with the def whose defName matches the
/// field name once defs are loaded, so renaming a field or its def breaks that binding; before
/// loading every field is null.
/// </summary>
[DefOf]
public class Definitions
{
    public static HediffDef V_SuperhumanSpeed;
    public static HediffDef V_SuperhumanStrength;
    public static HediffDef V_EliteViltrumiteStrength;
    public static HediffDef V_SuperhumanResilience;
    public static HediffDef V_InnerEarEquilibrium;
    public static HediffDef V_InnerEarDisrupted;
    public static HediffDef V_InnerEarDisruptedElite;
    public static HediffDef V_InnerEarDisruptedArgall;
    public static HediffDef V_InnerEarDisruptedLegendary;
    public static HediffDef V_Flight;
    public static HediffDef V_FlightElite;
    public static HediffDef V_FlightArgall;
    public static HediffDef V_FlightLegendary;
    public static ThingDef V_ViltrumiteIncoming;
    public static ThingDef V_ViltrumiteLeaving;
    public static ThingDef V_ActiveDropViltrumite;
    public static GeneDef Flight;
    public static GeneDef EliteViltrumiteFlight;
    public static GeneDef BloodOfArgallFlight;
    public static GeneDef LegendaryViltrumiteFlight;
    public static GeneDef BattleBeastSpeed;
    public static GeneDef BattleBeastStrength;
    public static GeneDef BattleBeastResilience;
    public static GeneDef SensitiveInnerEars;
    public static GeneDef EliteViltrumiteEquilibrium;
    public static GeneDef BloodOfArgallEquilibrium;
    public static GeneDef LegendaryViltrumiteEquilibrium;
    public static AbilityDef V_FlightMapElite;
    public static AbilityDef V_FlightMapArgall;
    public static AbilityDef V_FlightMapLegendary;
    public static AbilityDef V_FlightWorld;
    public static AbilityDef V_FlightWorldLegendary;
    public static WorldObjectDef V_TravelingViltrumite;
    /// <summary>
    /// The conquest quest looks this faction up to check that it is hostile and to own the invading
    /// pawn.
    /// </summary>
    public static FactionDef ImperioViltrumita;
    public static ThingDef Viltrumitesuitc;
    public static ThingDef ViltrumiteLordcc;
}
