// Plain stand-in: namespaces of the host that src imports but takes no type from. A namespace
// exists in a compiled assembly only while it holds a type, so each holds one marker.
namespace CG.Game.Player.Interactions { internal static class NamespaceMarker { } }
namespace CG.Game.Scenarios { internal static class NamespaceMarker { } }
namespace CG.Game.SpaceTime { internal static class NamespaceMarker { } }
namespace CG.Game.Spaceships { internal static class NamespaceMarker { } }
namespace CG.Network { internal static class NamespaceMarker { } }
namespace CG.ObjectModel { internal static class NamespaceMarker { } }
namespace CG.Ship.Enum { internal static class NamespaceMarker { } }
namespace CG.Ship.Overheat { internal static class NamespaceMarker { } }
namespace CG.Ship.Repair { internal static class NamespaceMarker { } }
namespace CG.Subsystems { internal static class NamespaceMarker { } }
namespace Code.Gameplay { internal static class NamespaceMarker { } }
namespace Gameplay { internal static class NamespaceMarker { } }
namespace NewNet { internal static class NamespaceMarker { } }
namespace Opsive.Shared.Game { internal static class NamespaceMarker { } }
namespace Opsive.UltimateCharacterController.Motion { internal static class NamespaceMarker { } }
namespace Opsive.UltimateCharacterController.ThirdPersonController { internal static class NamespaceMarker { } }
namespace Opsive.UltimateCharacterController.Traits.Damage { internal static class NamespaceMarker { } }
namespace Server.Core { internal static class NamespaceMarker { } }
namespace Utils.Localization { internal static class NamespaceMarker { } }
