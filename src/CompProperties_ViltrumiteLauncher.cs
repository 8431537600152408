/*
 * Defines a hediff comp properties type whose constructor only sets compClass.
 */
using RimWorld;
using Verse;

namespace Viltrumites
{
	public class CompProperties_ViltrumiteLauncher : HediffCompProperties
	{
		
		public CompProperties_ViltrumiteLauncher()
		{
			this.compClass = typeof(HediffComp);
		}
	}
}
