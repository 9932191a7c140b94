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
    [Fact]
    public void WindowReadsTheApplicationsAndFollowsTheCard ()
    {
        string home = Path.Combine (Path.GetTempPath (), "eidconfig-home-" + Guid.NewGuid ().ToString ("N"));
        Directory.CreateDirectory (home);
        Environment.SetEnvironmentVariable ("HOME", home);
        Environment.SetEnvironmentVariable ("BEID_CARD_DIR", Stand.CopyOfSampleCard ());
        string output;
        Stand.Run ("bash", "-c '. " + Stand.Repo + "/stubs/softhsm-token.sh $HOME/hsm; eidconfig-belgium -e Evolution'", out output);
        Stand.StartPcscd ();
        Stand.StartGtk ();

        var window = new EidConfigWindow ();
        Assert.True (Stand.Field<CheckButton> (window, "ckbEvolution").Active);
        Assert.False (Stand.Field<CheckButton> (window, "ckbFirefox").Active);
        Label status = Stand.Field<Label> (window, "lblCardStatusChangePin");
        Entry lastName = Stand.Field<Entry> (window, "entLastName");
        Stand.RunUntil (() => status.Text != "");
        Assert.Equal ("Found smart card reader, but no eID card!", status.Text);

        var card = Stand.InsertCard (Stand.EidAtr);
        Stand.RunUntil (() => lastName.Text != "");
        Assert.Equal ("Found eID card for Jan Janssens.", status.Text);
        Assert.Equal ("Janssens", lastName.Text);
        Assert.Equal ("15/07/1985", Stand.Field<Entry> (window, "entDateOfBirth").Text);

        card.Kill ();
        Stand.RunUntil (() => lastName.Text == "");
        Assert.Equal ("Found smart card reader, but no eID card!", status.Text);
        Assert.False (Stand.Field<Entry> (window, "entOldPin").Sensitive);
        Stand.Field<eIDConfig.PCSCLite.CardReader> (window, "_cardReader").StopCheckingForStatusChanges ();
        window.Destroy ();
    }
}
