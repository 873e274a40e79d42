using System.Globalization;
using DradaTo.Core;

namespace DradaTo.Core.Tests;

public class CatalogAndNativeToolTests
{
    static ToolDefinition Tool(string slug) => CatalogService.Tools.First(tool => tool.Slug == slug);

    /// <summary>Options as the app builds them: contract defaults (plus the CSS extra controls) and the first execute action.</summary>
    static ToolOptions Defaults(string slug)
    {
        var contract = ToolCapabilityContract.For(slug);
        var action = contract.ExecutableActions.FirstOrDefault();
        var options = new ToolOptions { ActionId = action?.Id ?? "", ActionLabel = action?.Label ?? "" };
        foreach (var control in contract.Controls.Concat(CSSNativeTools.AdditionalControls(slug)))
            if (control.Id is not null && control.Default is not null) options.ControlValues.Add(control.Id, control.Default);
        return options;
    }

    /// <summary>With typed input the tool runs as the example runs it (no control values); otherwise as the app does.</summary>
    static string Run(string slug, string input, string controls)
    {
        var options = input.Length > 0 ? new ToolOptions() : Defaults(slug);
        foreach (var pair in controls.Split(';', StringSplitOptions.RemoveEmptyEntries))
            options.ControlValues[pair[..pair.IndexOf('=')]] = pair[(pair.IndexOf('=') + 1)..];
        return ToolEngine.Run(Tool(slug), input, "", options).Output.ReplaceLineEndings("\n");
    }

    [Fact]
    public void CatalogAndContractAgreeAndEveryToolRunsWithItsDefaults()
    {
        var generic = ToolCopy.Subtitle(new ToolDefinition("x", "x", "no such category"));
        Assert.Equal(CatalogService.Tools.Select(tool => tool.Slug), ToolCapabilityContract.Tools.Keys);
        var failures = new List<string>();
        foreach (var tool in CatalogService.Tools)
        {
            Assert.Equal(tool.Slug, ToolCapabilityContract.For(tool.Slug).Slug);
            Assert.NotEqual(generic, tool.Subtitle);
            Assert.NotEmpty(ToolCapabilityContract.For(tool.Slug).ExecutableActions);
            try { ToolEngine.Run(tool, "", "", Defaults(tool.Slug)); }
            catch (Exception exception)
            {
                if (exception.GetType() != typeof(ArgumentException)) failures.Add($"{tool.Slug}: {exception.GetType().Name}: {exception.Message}");
            }
        }
        Assert.Empty(failures);
    }

    [Theory]
    // A control value replaces the code's fallback: 12→32px over 320→1440px in rem.
    [InlineData("cssclamp", "", "fl-clamp-min=12", "font-size: clamp(0.75rem, calc(0.392857rem + 1.785714vw), 2rem);")]
    // Pseudo-elements count as types only.
    [InlineData("specificity", "", "cs-specificity-input=#app .card:hover > h2\np::before", "(1,2,1)\t#app .card:hover > h2\n(0,0,2)\tp::before")]
    // "^" groups right to left, "!" binds first, degrees by default; hex output.
    [InlineData("calculator", "", "calculator-expression=2^3^2 + 3! + 2*sin(30);calculator-base=hex", "Decimal: 519\nHex: 0x207\nAngle mode: degrees")]
    [InlineData("subnetmask", "", "subnet-cidr=10.1.2.3/22", "Network: 10.1.0.0\nFirst usable: 10.1.0.1\nLast usable: 10.1.3.254\nBroadcast: 10.1.3.255")]
    // The typed unit picks the source unit; values pass through the base unit.
    [InlineData("calclength", "2 km", "", "Foot [ft]\t6561.67979003")]
    // 0 K is exactly absolute zero and is accepted.
    [InlineData("calctemperature", "0 k", "", "Celsius [°C]\t-273.15\nFahrenheit [°F]\t-459.67")]
    // A symbol in its exact case wins over another unit's id: mW is the milliwatt, not mw (megawatt).
    [InlineData("calcpower", "1 mW", "", "Watt [W]\t0.001\n")]
    // Simple interest credits every deposit, the first period's too: 100 a month at 12% for a year.
    [InlineData("nianlvli", "", "interest-principal=0;interest-rate=12;interest-term=1;interest-contribution=100;interest-type=simple", "Interest earned: 78.00")]
    // Monthly deposits under annual compounding are all made, twelve each year.
    [InlineData("nianlvli", "", "interest-principal=0;interest-rate=0;interest-term=2;interest-contribution=100;interest-compounding=annual", "Total contributed: 2400.00")]
    // A negated test inside a compound condition is parenthesised.
    [InlineData("supports", "", "cs-support-negate=true;cs-support-logic=or", "@supports (not (display: grid)) or (gap: 1rem) {")]
    public void ToolsComputeThroughTheEngine(string slug, string input, string controls, string expected) =>
        Assert.Contains(expected, Run(slug, input, controls));

    [Fact]
    public void GridHtmlActionReturnsOnlyTheMarkup()
    {
        var options = Defaults("cssgrid");
        var action = ToolCapabilityContract.For("cssgrid").Actions.Single(item => item.Id == "cssgrid-html");
        (options.ActionId, options.ActionLabel, options.ControlValues["fl-grid-items"]) = (action.Id, action.Label, "2");
        Assert.Equal("<div class=\"grid\">\n  <article class=\"grid__item\">Item 1</article>\n  <article class=\"grid__item\">Item 2</article>\n</div>",
            ToolEngine.Run(Tool("cssgrid"), "", "", options).Output);
    }

    [Theory]
    [InlineData("calctemperature", "converter-value=-1;converter-unit=k", "absolute zero")]
    [InlineData("subnetmask", "subnet-cidr=192.168.1.0/33", "CIDR")]
    [InlineData("subnetmask", "subnet-cidr=192.168.1/24", "valid IPv4 address")]
    [InlineData("subnetmask", "subnet-cidr=10.0.0.0/24;subnet-operation=required-hosts;subnet-value=300", "does not fit")]
    [InlineData("cssclamp", "fl-clamp-min=40", "Maximum values must exceed minimum values")]
    public void UserMistakesAreArgumentExceptions(string slug, string controls, string message)
    {
        var exception = Assert.Throws<ArgumentException>(() => Run(slug, "", controls));
        Assert.Contains(message, exception.Message);
    }

    [Fact]
    public void UnknownSlugIsNotSupported() =>
        Assert.Throws<NotSupportedException>(() => ToolEngine.Run(new ToolDefinition("nosuchtool", "No Such Tool", "Web Ops"), "", "", new ToolOptions()));

    [Fact]
    public void SearchTextMatchesAnInvariantLowerCasedQueryUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try { Assert.Contains(CatalogService.Tools, tool => tool.Slug == "nianlvli" && tool.SearchText.Contains("Interest Calculator".ToLowerInvariant())); }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
