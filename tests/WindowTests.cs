/*
 * Builds EidConfigWindow against pcscd, a virtual card, the helper script and the sample card. It
 * checks that the application check boxes follow the script's status, and that the status label
 * and identity fields follow card insertion and removal once the GTK main loop runs. It also
 * checks that a PIN change through the window succeeds without either PIN appearing on the command
 * line that any pkcs11-tool caller was started with.
 */
using System;
using System.IO;
using eIDConfig;
using Gtk;
using Xunit;

// The window under Xvfb with the stand-ins: the installed helper script in a HOME of the test's
// own, pcscd with the virtual reader and card, and the libbeid stand-in with the sample card.
[Collection ("stand-ins")]
public class WindowTests
{
    static string Home ()
    {
        // Sets HOME and BEID_CARD_DIR for the whole process, so the window and every Stand.Run
        // child inherit them. The shared collection keeps other tests from seeing these values
        // meanwhile.
        string home = Path.Combine (Path.GetTempPath (), "eidconfig-home-" + Guid.NewGuid ().ToString ("N"));
        Directory.CreateDirectory (home);
        Environment.SetEnvironmentVariable ("HOME", home);
        Environment.SetEnvironmentVariable ("BEID_CARD_DIR", Stand.CopyOfSampleCard ());
        return home;
    }

    [Fact]
    public void WindowReadsTheApplicationsAndFollowsTheCard ()
    {
        Home ();
        string output;
        // Evolution is enabled before the window exists, so the window's constructor reads it as
        // enabled.
        Stand.Run ("bash", "-c '. " + Stand.Repo + "/stubs/softhsm-token.sh $HOME/hsm; eidconfig-belgium -e Evolution'", out output);
        Stand.StartPcscd ();
        Stand.StartGtk ();

        var window = new EidConfigWindow ();
        Assert.True (Stand.Field<CheckButton> (window, "ckbEvolution").Active);
        Assert.False (Stand.Field<CheckButton> (window, "ckbFirefox").Active);
        Label status = Stand.Field<Label> (window, "lblCardStatusChangePin");
        Entry lastName = Stand.Field<Entry> (window, "entLastName");
        // Pumps the main loop, for at most 15 s, until the window has filled in the status label.
        Stand.RunUntil (() => status.Text != "");
        Assert.Equal ("Found smart card reader, but no eID card!", status.Text);

        var card = Stand.InsertCard (Stand.EidAtr);
        // The card monitor's thread leaves the refresh to the GTK main loop, which is not running here.
        Assert.Equal ("", lastName.Text);
        Stand.RunUntil (() => lastName.Text != "");
        Assert.Equal ("Found eID card for Jan Janssens.", status.Text);
        Assert.Equal ("Janssens", lastName.Text);
        Assert.Equal ("15/07/1985", Stand.Field<Entry> (window, "entDateOfBirth").Text);

        // Killing the card process removes the card. RunUntil then waits for the window to clear
        // the fields.
        card.Kill ();
        Stand.RunUntil (() => lastName.Text == "");
        Assert.Equal ("Found smart card reader, but no eID card!", status.Text);
        // Without an eID card the old-PIN entry is insensitive.
        Assert.False (Stand.Field<Entry> (window, "entOldPin").Sensitive);
        // The monitor is stopped before Destroy so that its thread raises no event against a
        // destroyed window.
        Stand.Field<eIDConfig.PCSCLite.CardReader> (window, "_cardReader").StopCheckingForStatusChanges ();
        window.Destroy ();
    }

    [Fact]
    public void WindowChangesThePinAndNoCommandLineShowsIt ()
    {
        string home = Home (), output;
        Stand.Run ("bash", "-c '. " + Stand.Repo + "/stubs/softhsm-token.sh $HOME/hsm'", out output);
        // Points the helper script at the token through these process-wide variables, which the
        // window's child processes inherit.
        Environment.SetEnvironmentVariable ("SOFTHSM2_CONF", home + "/hsm/softhsm2.conf");
        Environment.SetEnvironmentVariable ("EIDCONFIG_PKCS11_MODULE", "/usr/lib/softhsm/libsofthsm2.so");
        // A pkcs11-tool in front of the real one notes its own and its caller's command line.
        Directory.CreateDirectory (home + "/bin");
        // The wrapper appends its parent's command line, with NULs turned into spaces, followed by
        // its own arguments to $HOME/seen, then execs the real tool with the same arguments.
        File.WriteAllText (home + "/bin/pkcs11-tool",
            "#!/bin/sh\necho \"$(tr '\\0' ' ' < /proc/$PPID/cmdline)| $*\" >> $HOME/seen\nexec /usr/bin/pkcs11-tool \"$@\"\n");
        Stand.Run ("chmod", "+x " + home + "/bin/pkcs11-tool", out output);
        string path = Environment.GetEnvironmentVariable ("PATH");
        // Prepending the wrapper's directory makes it the pkcs11-tool that gets found. The old
        // PATH is restored after the click.
        Environment.SetEnvironmentVariable ("PATH", home + "/bin:" + path);
        Stand.StartPcscd ();
        Stand.StartGtk ();
        var card = Stand.InsertCard (Stand.EidAtr);

        var window = new EidConfigWindow ();
        // Fills the three PIN entries on the third notebook page. The Close click below then
        // applies the PIN change.
        Stand.Field<Notebook> (window, "ntbEidConfig").CurrentPage = 2;
        Stand.Field<Entry> (window, "entOldPin").Text = "1234";
        Stand.Field<Entry> (window, "entNewPin").Text = "5678";
        Stand.Field<Entry> (window, "entConfirmPin").Text = "5678";
        string message = null;
        // Every 100 ms the timer looks for a modal MessageDialog holding the grab, records its
        // text and closes it. Returning false after that stops the timer.
        GLib.Timeout.Add (100, () => {
            var dialog = Grab.Current as MessageDialog;
            if (dialog != null) {
                message = dialog.Text;
                dialog.Respond (ResponseType.Close);
            }
            return dialog == null;
        });
        // The click runs the dialog's own loop before returning, so the timer above is what ends
        // it and lets the test continue.
        Stand.Field<Button> (window, "btnClose").Click ();
        Environment.SetEnvironmentVariable ("PATH", path);

        Assert.Equal ("Your PIN was successfully changed.", message);
        string seen = File.ReadAllText (home + "/seen");
        // The script's call appears with -p, but neither PIN appears anywhere in what the wrapper
        // logged.
        Assert.Contains ("eIDconfig-belgium.sh -p", seen);
        Assert.DoesNotContain ("1234", seen);
        Assert.DoesNotContain ("5678", seen);
        Stand.Field<eIDConfig.PCSCLite.CardReader> (window, "_cardReader").StopCheckingForStatusChanges ();
        window.Destroy ();
        Stand.Remove (card);
    }
}
