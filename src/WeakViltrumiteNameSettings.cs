/*
 * Switches the display labels of the weak xenotype and its two pawn kinds between fixed renamed
 * text and their original labels, following the rename setting. It runs once after defs load and
 * again whenever the rename checkbox changes.
 */
using Verse;

namespace Viltrumites;

public static class WeakViltrumiteNameSettings
{
    /// <summary>
    /// Each original label is captured the first time its def is found and kept for the session, so
    /// turning the rename off restores it.
    /// </summary>
    private static string originalXenotypeLabel;
    private static string originalWeakPawnKindLabel;
    private static string originalHostileWeakPawnKindLabel;

    public static void Apply()
    {
        // Settings that are not yet loaded count as rename off, which restores the originals.
        var renameWeak = Mod.Settings != null && Mod.Settings.RenameWeakViltrumiteToViltrumite;
        var xenotypeDef = DefDatabase<RimWorld.XenotypeDef>.GetNamedSilentFail("WeakViltrumite");
        var weakPawnKindDef = DefDatabase<Verse.PawnKindDef>.GetNamedSilentFail("WeakViltrumitePawn");
        var hostileWeakPawnKindDef = DefDatabase<Verse.PawnKindDef>.GetNamedSilentFail("EvilWeakViltrumitePawn");

        if (originalXenotypeLabel == null && xenotypeDef != null)
        {
            originalXenotypeLabel = xenotypeDef.label;
        }
        if (originalWeakPawnKindLabel == null && weakPawnKindDef != null)
        {
            originalWeakPawnKindLabel = weakPawnKindDef.label;
        }
        if (originalHostileWeakPawnKindLabel == null && hostileWeakPawnKindDef != null)
        {
            originalHostileWeakPawnKindLabel = hostileWeakPawnKindDef.label;
        }

        // Defs that are not present are skipped.
        if (xenotypeDef != null)
        {
            xenotypeDef.label = renameWeak ? "Viltrumite" : originalXenotypeLabel;
        }
        if (weakPawnKindDef != null)
        {
            weakPawnKindDef.label = renameWeak ? "viltrumite" : originalWeakPawnKindLabel;
        }
        if (hostileWeakPawnKindDef != null)
        {
            hostileWeakPawnKindDef.label = renameWeak ? "hostile viltrumite" : originalHostileWeakPawnKindLabel;
        }
    }
}
