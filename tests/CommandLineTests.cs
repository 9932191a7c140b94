/*
 * Runs the built program under mono with various options and checks the combined standard output
 * and error. Run asserts exit code 0 in every case, including invalid arguments.
 */
using Xunit;

public class CommandLineTests
{
    static string Run (string args)
    {
        string output;
        Assert.Equal (0, Stand.Run ("mono", Stand.Exe + " " + args, out output));
        return output;
    }

    [Theory]
    [InlineData ("--help")]
    [InlineData ("-?")]
    [InlineData ("--usage")]
    public void HelpPrintsDescriptionAndUsage (string option)
    {
        string output = Run (option);
        Assert.StartsWith ("eIDconfig-belgium: Configuration toolkit for the Belgian eID middleware.", output);
        Assert.Contains ("Usage: eidconfig-belgium [options] [command]", output);
    }

    [Fact]
    public void VersionPrintsTheVersion ()
    {
        Assert.Equal ("eIDconfig-belgium 1.1.3", Run ("--version").Trim ());
    }

    [Theory]
    [InlineData ("-x")]
    [InlineData ("-p 12 -n 34")]
    public void InvalidArgumentsPrintTheErrorAndUsage (string args)
    {
        string output = Run (args);
        // Invalid arguments print the error line and the usage text, but not the description line
        // that help prints.
        Assert.StartsWith ("Invalid argument list. Please review the arguments and try again.", output);
        Assert.Contains ("Usage: eidconfig-belgium [options] [command]", output);
        Assert.DoesNotContain ("Configuration toolkit", output);
    }
}
