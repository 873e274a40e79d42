/*
 * Sends a catalog tool to its local engine by testing the tool's slug against each native tool
 * class's Slugs in a fixed order, so the first class that lists a slug handles it. The slugs
 * datalab and datarecipe go to RunDataLab and RunDataRecipe, and any other slug ends in
 * NotSupportedException.
 */
namespace DradaTo.Core;

/// <summary>
/// Runs a catalog tool by handing it to the native class whose Slugs holds its slug.
/// </summary>
public static partial class ToolEngine
{
    public static ToolResult Run(ToolDefinition tool, string input, string secondary, ToolOptions options)
    {
        var slug = tool.Slug;
        // Each engine gets only the arguments it takes: the CSS tools get no input text, and only
        // the developer-workflow and featured tools get the secondary text.
        if (CSSNativeTools.Slugs.Contains(slug)) return CSSNativeTools.Run(slug, options);
        if (CalculatorNativeTools.Slugs.Contains(slug)) return CalculatorNativeTools.Run(slug, input, options);
        if (UnitConversionNativeTools.Slugs.Contains(slug)) return UnitConversionNativeTools.Convert(slug, input, options);
        if (DataFormatNativeTools.Slugs.Contains(slug)) return DataFormatNativeTools.Run(slug, input, options);
        if (DeveloperWorkflowNativeTools.Slugs.Contains(slug)) return DeveloperWorkflowNativeTools.Run(slug, input, secondary, options);
        if (CodeFormatNativeTools.Slugs.Contains(slug)) return CodeFormatNativeTools.Run(slug, input, options);
        if (FeaturedNativeTools.Slugs.Contains(slug)) return FeaturedNativeTools.Run(slug, input, secondary, options);
        if (SqlNativeTools.Slugs.Contains(slug)) return SqlNativeTools.Run(slug, input, options);
        if (TextNumberNativeTools.Slugs.Contains(slug)) return TextNumberNativeTools.Run(slug, input, options);
        if (slug == "datalab") return RunDataLab(input, options);
        if (slug == "datarecipe") return RunDataRecipe(input, options);
        throw new NotSupportedException($"DradaTo has no local engine for the tool {tool.Title} ({slug}).");
    }
}
