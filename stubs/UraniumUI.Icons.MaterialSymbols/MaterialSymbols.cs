// Stand-in for UraniumUI.Icons.MaterialSymbols (not served by NuGet here): only the members Selvaro calls.
namespace UraniumUI.Icons.MaterialSymbols;

public static class FontCollectionExtensions
{
    // Registers the Material Symbols font aliases that the app's FontFamily values name.
    public static IFontCollection AddMaterialSymbolsFonts(this IFontCollection fonts) => fonts
        .AddFont("MaterialSymbolsOutlined.ttf", "MaterialOutlined")
        .AddFont("MaterialSymbolsSharp.ttf", "MaterialSharp")
        .AddFont("MaterialSymbolsSharpFilled.ttf", "MaterialSharpFilled")
        .AddFont("MaterialSymbolsRoundedFilled.ttf", "MaterialRoundedFilled");
}
