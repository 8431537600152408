// Stand-in for the hand-to-hand combat mod (package id RH2.HandToHand): its close-combat ability
// defs, the per-pawn component that knows, cools down and uses them, and their command buttons.
using System.Collections.Generic;
using Verse;

namespace CPAbilities
{
    public class CPAbilityEffect
    {
        public DamageDef damageDef;
        public float damageAmount;
        public HediffDef hediff;
    }

    public class CPAbilityDef : Def
    {
        public CPAbilityEffect abilityEffect;
        public int abilityCooldownTicks;
    }

    public class Command_CPAbility : Command
    {
        public CPAbilityDef abilityDef;
    }

    public class CompCPAbilities
    {
        private readonly Pawn pawn;
        private readonly List<CPAbilityDef> abilities;
        private Dictionary<CPAbilityDef, int> abilitiesLastTickUsed = new Dictionary<CPAbilityDef, int>();
        private Dictionary<CPAbilityDef, int> abilitiesCountDownTicks = new Dictionary<CPAbilityDef, int>();

        public CompCPAbilities(Pawn pawn, params CPAbilityDef[] abilities)
        {
            this.pawn = pawn;
            this.abilities = new List<CPAbilityDef>(abilities);
        }

        public Pawn Pawn => pawn;

        public bool HasAbility(CPAbilityDef abilityDef) => abilities.Contains(abilityDef);

        /// <summary>Ready once its countdown has passed since the last use.</summary>
        public bool CanUse(CPAbilityDef abilityDef) =>
            !abilitiesLastTickUsed.TryGetValue(abilityDef, out int last) || Find.TickManager.TicksAbs - last >= abilitiesCountDownTicks[abilityDef];

        /// <summary>Hits the target with the effect's damage and condition, then starts the cooldown.</summary>
        public bool UseOn(CPAbilityDef abilityDef, Pawn target)
        {
            if (!HasAbility(abilityDef) || !CanUse(abilityDef))
            {
                return false;
            }
            abilitiesLastTickUsed[abilityDef] = Find.TickManager.TicksAbs;
            abilitiesCountDownTicks[abilityDef] = abilityDef.abilityCooldownTicks;
            CPAbilityEffect effect = abilityDef.abilityEffect;
            target.TakeDamage(new DamageInfo(effect.damageDef, effect.damageAmount, 0f, -1f, pawn));
            if (effect.hediff != null)
            {
                target.health.AddHediff(effect.hediff);
            }
            return true;
        }

        public IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            foreach (CPAbilityDef abilityDef in abilities)
            {
                yield return new Command_CPAbility { abilityDef = abilityDef, defaultLabel = abilityDef.label };
            }
        }
    }
}
