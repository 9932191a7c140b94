/*
 * Drives CardReader against a running pcscd with a virtual reader. It checks the empty, eID-card
 * and other-card states, counts monitor events while monitoring runs and after it stops, and
 * checks the failure path when the service is stopped. The collection keeps these tests from
 * running beside others that share pcscd.
 */
using System.Threading;
using eIDConfig.PCSCLite;
using Xunit;

[Collection ("stand-ins")]
public class CardReaderTests
{
    [Fact]
    public void ReaderShowsEmptyEidAndOtherCardAndRaisesTheEvent ()
    {
        Stand.StartPcscd ();
        var reader = new CardReader ();
        reader.Initialize ();
        Assert.True (reader.ReadersPresent ());
        Assert.Equal (CardReaderStatus.NoCardPresent, reader.GetStatus (0));

        int changes = 0;
        // Interlocked is used because the handler runs on the monitor thread.
        reader.statusChangedEvent += () => Interlocked.Increment (ref changes);
        reader.StartCheckingForStatusChanges ();
        var card = Stand.InsertCard (Stand.EidAtr);
        Assert.Equal (CardReaderStatus.EidCardPresent, reader.GetStatus (0));
        // InsertCard waits 1.5 s, which gives the monitor time to raise the event before this
        // check.
        Assert.Equal (1, changes);
        Stand.Remove (card);
        Assert.Equal (CardReaderStatus.NoCardPresent, reader.GetStatus (0));
        Assert.Equal (2, changes);
        reader.StopCheckingForStatusChanges ();

        card = Stand.InsertCard (Stand.OtherAtr);
        Assert.Equal (CardReaderStatus.OtherCardPresent, reader.GetStatus (0));
        Stand.Remove (card);
        // After StopCheckingForStatusChanges, inserting and removing a card adds no events.
        Assert.Equal (2, changes);
    }

    [Fact]
    public void NoPcscServiceThrowsAndReportsNoReaders ()
    {
        Stand.StopPcscd ();
        var reader = new CardReader ();
        try {
            Assert.Throws<CardReaderException> (() => reader.Initialize ());
            // The failed Initialize left the context at zero, so ReadersPresent returns false
            // instead of throwing.
            Assert.False (reader.ReadersPresent ());
        } finally {
            Stand.StartPcscd ();
        }
    }
}
