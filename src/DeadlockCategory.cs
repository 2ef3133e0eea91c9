/*
 * Three categories; Weapon comes first, so it is the enum's default value.
 */
namespace GalbeZa
{
    internal enum DeadlockCategory { Weapon, Vitality, Spirit }
}
