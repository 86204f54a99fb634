/*
 * Runs the CLI start through CliRun and checks the help shown for an unknown command, the language
 * chosen from ZALVOZA_LANG and the selftest command.
 */
using Zalvoza.Core.Resources;

namespace Zalvoza.Tests;

public class CliStartTests
{
    [Fact]
    public void UnknownCommandShowsHelpAndFails()
    {
        var (code, output) = CliRun.Run("frobnicate");
        Assert.Equal(1, code);
        Assert.Contains("frobnicate", output);
        Assert.Contains("diskmap", output);
    }

    [Fact]
    public void ZalvozaLangPicksTheLanguage()
    {
        // The Czech help text is read straight from the resources. The NotEqual check makes sure
        // the test's own culture would not show that text anyway, and finally clears the variable
        // again.
        Environment.SetEnvironmentVariable("ZALVOZA_LANG", "cs");
        try
        {
            var czech = new System.Resources.ResourceManager("Zalvoza.Core.Resources.Strings", typeof(Strings).Assembly)
                .GetString("Cli_Help_Commands", new System.Globalization.CultureInfo("cs"))!;
            Assert.Contains(czech, CliRun.Run("--help").Out);
            Assert.NotEqual(czech, Strings.CliHelpCommands);
        }
        finally { Environment.SetEnvironmentVariable("ZALVOZA_LANG", null); }
    }

    [Fact]
    public void SelfTestRunsEveryCheckAndPasses()
    {
        var (code, output) = CliRun.Run("selftest");
        Assert.DoesNotContain("✗", output);
        Assert.Equal(0, code);
    }
}
