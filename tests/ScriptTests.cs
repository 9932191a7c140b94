/*
 * Exercises the installed helper script through bash. Each test instance gets a fresh HOME with
 * two browser profiles holding empty NSS databases and a token set up by a sourced script. The
 * tests check the status lines, enabling and disabling per application and per profile, the export
 * line in ~/.profile, PIN change, and PIN masking in debug output.
 */
using System;
using System.IO;
using Xunit;

// The helper script through the installed program, in a HOME of the test's own with two Firefox
// profiles and the SoftHSM stand-in for the card's token.
public class ScriptTests
{
    /// <summary>
    /// Unique for each test instance, since xUnit creates an instance per test, so tests never
    /// share configuration.
    /// </summary>
    readonly string home = Path.Combine (Path.GetTempPath (), "eidconfig-home-" + Guid.NewGuid ().ToString ("N"));

    public ScriptTests ()
    {
        string firefox = Path.Combine (home, ".mozilla", "firefox");
        Directory.CreateDirectory (firefox);
        // Two relative profiles are declared. The second profile's name contains a space, so
        // selecting it with -f must match the quoted name whole.
        File.WriteAllText (Path.Combine (firefox, "profiles.ini"),
            "[Profile0]\nName=default\nIsRelative=1\nPath=a.default\n\n[Profile1]\nName=work profile\nIsRelative=1\nPath=b.work\n");
        foreach (string profile in new[] { "a.default", "b.work" }) {
            Directory.CreateDirectory (Path.Combine (firefox, profile));
            // Creates an NSS database with an empty password in each profile directory. The "sql:"
            // prefix selects the SQLite database format.
            Sh ("certutil -N --empty-password -d sql:" + Path.Combine (firefox, profile));
        }
    }

    // Runs a shell command with this HOME and the token stand-in set up.
    string Sh (string command)
    {
        string output;
        // Sources the token setup first on every call. The command sits inside single quotes, so
        // it must not contain a single quote. The exit code is ignored, and the output merges
        // standard output and error.
        Stand.Run ("bash", "-c '. " + Stand.Repo + "/stubs/softhsm-token.sh $HOME/hsm; " + command + "'", out output, "HOME=" + home);
        return output;
    }

    string Status (string application)
    {
        // Returns the first status line for the application, or null when the script prints none.
        foreach (string line in Sh ("eidconfig-belgium -s").Split ('\n'))
            if (line.StartsWith (application + ":"))
                return line;
        return null;
    }

    [Fact]
    public void StatusShowsEveryApplication ()
    {
        // All four lines are expected, in this order and exactly as shown, on a fresh HOME.
        Assert.Equal ("Evolution: disabled\nFirefox: disabled\nOpenOffice: disabled\nThunderbird: disabled\n", Sh ("eidconfig-belgium -s"));
    }

    [Fact]
    public void EnablingOneProfileThenAllThenDisablingFirefox ()
    {
        Sh ("eidconfig-belgium -e Firefox -f \"work profile\"");
        // Enabling only one of the two profiles reports "partial". Enabling without -f then covers
        // both profiles and reports "enabled".
        Assert.Equal ("Firefox: partial", Status ("Firefox"));
        Sh ("eidconfig-belgium -e Firefox");
        Assert.Equal ("Firefox: enabled", Status ("Firefox"));
        Sh ("eidconfig-belgium -d Firefox");
        Assert.Equal ("Firefox: disabled", Status ("Firefox"));
    }

    [Fact]
    public void UnknownProfileOrNoProfilesIsAnError ()
    {
        Assert.Contains ("no profile named \"nope\"", Sh ("eidconfig-belgium -e Firefox -f nope"));
        // An application without a database reports an error and stays disabled.
        Assert.Contains ("no database to configure", Sh ("eidconfig-belgium -e Thunderbird"));
        Assert.Equal ("Thunderbird: disabled", Status ("Thunderbird"));
    }

    [Fact]
    public void OpenOfficeAndEvolutionGetADatabaseAndOpenOfficeTheExport ()
    {
        string export = "export MOZILLA_CERTIFICATE_FOLDER=$HOME/.ooo-2.0/user";
        Sh ("eidconfig-belgium -e Evolution; eidconfig-belgium -e OpenOffice");
        Assert.Equal ("Evolution: enabled", Status ("Evolution"));
        Assert.Equal ("OpenOffice: enabled", Status ("OpenOffice"));
        // Enabling OpenOffice adds the certificate-folder export to ~/.profile, and disabling it
        // removes that line again.
        Assert.Contains (export, File.ReadAllText (Path.Combine (home, ".profile")));
        Sh ("eidconfig-belgium -d OpenOffice");
        Assert.Equal ("OpenOffice: disabled", Status ("OpenOffice"));
        Assert.DoesNotContain (export, File.ReadAllText (Path.Combine (home, ".profile")));
    }

    [Fact]
    public void PinChangesAndAWrongOldPinLeavesIt ()
    {
        // A login check template where {0} is the PIN. It prints LOGGED-IN only when the token
        // accepts that PIN.
        string login = "pkcs11-tool --module $EIDCONFIG_PKCS11_MODULE --login --pin {0} --list-objects >/dev/null 2>&1 && echo LOGGED-IN";
        Sh ("eidconfig-belgium -p 1234 -n 5678");
        Assert.Contains ("LOGGED-IN", Sh (string.Format (login, "5678")));
        // The old PIN 1234 is no longer valid, so this change fails and 5678 stays in force.
        Sh ("eidconfig-belgium -p 1234 -n 4321");
        Assert.Contains ("LOGGED-IN", Sh (string.Format (login, "5678")));
        Assert.DoesNotContain ("LOGGED-IN", Sh (string.Format (login, "4321")));
    }

    [Fact]
    public void DebugMasksThePins ()
    {
        string output = Sh ("eidconfig-belgium --debug -p 1234 -n 5678");
        // Debug output echoes the script call with both PINs replaced by "xxxx".
        Assert.Contains ("eIDconfig-belgium.sh -p xxxx -n xxxx", output);
        Assert.DoesNotContain ("5678", output);
    }
}
