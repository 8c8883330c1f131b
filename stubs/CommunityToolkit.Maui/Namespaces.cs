// Stand-in for CommunityToolkit.Maui (not served by NuGet here): these namespaces only exist because
// src has `using` lines for them; nothing in them is used, so they hold no public type.
namespace CommunityToolkit.Maui.Converters { internal static class Anchor { } }
namespace CommunityToolkit.Maui.Extensions { internal static class Anchor { } }
namespace CommunityToolkit.Maui.Core.Extensions { internal static class Anchor { } }
namespace CommunityToolkit.Maui.Core.Views { internal static class Anchor { } }
namespace CommunityToolkit.Maui.Storage { internal static class Anchor { } }
namespace CommunityToolkit.Maui.Animations { internal static class Anchor { } }
