/*
 * Suppresses Log.ErrorOnce messages saying a thing named with one of four prefixes is associated
 * with invalid map index 0; other messages log normally.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using Verse;

namespace Viltrumites
{
    [HarmonyPatch(typeof(Log), "ErrorOnce", new[] { typeof(string), typeof(int) })]
    public static class LogFilterPatch
    {
        private static readonly Regex InvalidMapIndexPawnRegex = new Regex(
            "^Thing (Mech_|Human|Alien_|Pawn_).+ is associated with invalid map index 0$",
            RegexOptions.Compiled
        );

        // Returning false skips the original logging call.
        public static bool Prefix(string text, int key)
        {
            if (text != null && InvalidMapIndexPawnRegex.IsMatch(text))
            {
                return false;
            }

            return true;
        }
    }
}
