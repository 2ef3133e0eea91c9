/*
 * Holds one shared SkillDef in a static field, null until something assigns it.
 */
using RoR2.Skills;

namespace GalbeZa
{
    internal static class SevenChannelLock
    {
        internal static SkillDef Def;
    }
}
