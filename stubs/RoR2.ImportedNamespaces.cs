// Stand-in for namespaces of the game that this plug-in imports but takes nothing from: one internal type each, so the imports compile.
namespace RoR2.Networking { internal sealed class NetworkManagerSystem { } }
namespace RoR2.Items { internal abstract class BaseItemBodyBehavior { } }
namespace RoR2.Achievements { internal abstract class BaseAchievement { } }
namespace RoR2.Audio { internal sealed class EntitySoundManager { } }
namespace RoR2.Stats { internal sealed class StatDef { } }
namespace RoR2.Projectile { internal sealed class ProjectileController { } }
namespace RoR2.CharacterAI { internal sealed class BaseAI { } }
namespace EntityStates.Huntress { internal sealed class BlinkState { } }
namespace EntityStates.Commando { internal sealed class DodgeState { } }
namespace EntityStates.Engi.Mine { internal sealed class BaseMineState { } }
namespace EntityStates.Bandit2.Weapon { internal sealed class SlashBlade { } }
