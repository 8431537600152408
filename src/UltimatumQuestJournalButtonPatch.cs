/*
 * Adds a button under the selected quest's details in the quest tab, shown only while the quest is
 * an ultimatum quest that is not historical. Clicking it reopens the ultimatum letter on any
 * player home map, with the empire faction as sender if one exists.
 */
using HarmonyLib;
using RimWorld;
using System.Reflection;
using UnityEngine;
using Verse;

namespace Viltrumites
{
    [HarmonyPatch(typeof(MainTabWindow_Quests), "DoSelectedQuestInfo")]
    public static class UltimatumQuestJournalButtonPatch
    {
        /// <summary>
        /// Reflection handle for the tab's private selected quest; if the field is not found, the
        /// null-conditional read leaves quest null.
        /// </summary>
        private static readonly FieldInfo SelectedQuestField = AccessTools.Field(typeof(MainTabWindow_Quests), "selected");

        public static void Postfix(MainTabWindow_Quests __instance, Rect rect)
        {
            Quest quest = SelectedQuestField?.GetValue(__instance) as Quest;
            if (!ViltrumiteUltimatumQuestUtility.IsUltimatumQuest(quest) || quest.Historical)
            {
                return;
            }

            // Places a 160 by 30 button 8 units in from the left edge and 38 up from the bottom,
            // so it sits 8 above the bottom of the info rect.
            Rect buttonRect = new Rect(rect.x + 8f, rect.yMax - 38f, 160f, 30f);
            if (!Widgets.ButtonText(buttonRect, "ViltrumiteQuest.ViewLetter".Translate()))
            {
                return;
            }

            Faction sender = null;
            if (Find.FactionManager != null)
            {
                sender = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            }

            ViltrumiteUltimatumQuestUtility.ShowUltimatumLetter(quest, Find.AnyPlayerHomeMap, sender, QuestNode_Root_ViltrumiteUltimatum.SilverDemand);
        }
    }
}
