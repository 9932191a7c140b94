/*
 * Reads a private copy of the sample card through EidCard, with BEID_CARD_DIR pointing at it. The
 * tests check the parsed identity, address, photo and certificate list, how missing card data is
 * reported, and the formatted fields and certificate tree of EidViewerWindow. The shared
 * collection keeps the process-wide environment variable and GTK from being used by two tests at
 * once.
 */
using System;
using System.Collections;
using System.IO;
using eIDConfig;
using eIDConfig.BEID;
using Gtk;
using Xunit;

// EidCard through the libbeid stand-in (stubs/bin on LD_LIBRARY_PATH) on a card folder of the
// test's own, and the card viewer built from it.
[Collection ("stand-ins")]
public class EidCardTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test edits and deletes files in its own
    /// folder.
    /// </summary>
    readonly string card = Stand.CopyOfSampleCard ();

    EidCard Read ()
    {
        // Changes the sample before reading: the first given name gains a second word and
        // whiteCane becomes 1. The assertions then show that FirstName keeps only "Anna" while
        // FirstName1 keeps "Anna Maria".
        File.WriteAllText (Path.Combine (card, "identity"), File.ReadAllText (Path.Combine (card, "identity"))
            .Replace ("firstName1=Jan", "firstName1=Anna Maria").Replace ("whiteCane=0", "whiteCane=1"));
        Environment.SetEnvironmentVariable ("BEID_CARD_DIR", card);
        var eidCard = new EidCard ();
        eidCard.Initialize ();
        eidCard.Read ();
        // The properties are read after Dispose, so Read must have copied every value out of
        // libbeid already.
        eidCard.Dispose ();
        return eidCard;
    }

    [Fact]
    public void ReadGivesTheCardsFieldsAndCertificates ()
    {
        EidCard eidCard = Read ();
        Assert.Equal ("Janssens", eidCard.LastName);
        Assert.Equal ("Anna", eidCard.FirstName);
        Assert.Equal ("Anna Maria Peter Luc", eidCard.FirstName1 + " " + eidCard.FirstName2 + " " + eidCard.FirstName3);
        Assert.Equal ("19850715", eidCard.DateOfBirth);
        Assert.Equal ("85071512345", eidCard.NationalNumber);
        Assert.Equal (1, eidCard.DocumentType);
        Assert.True (eidCard.WhiteCane);
        Assert.True (eidCard.YellowCane);
        Assert.False (eidCard.ExtendedMinority);
        Assert.Equal ("Wetstraat 16 2 1000 Brussel be", string.Join (" ", eidCard.Street, eidCard.StreetNumber,
            eidCard.BoxNumber, eidCard.PostalCode, eidCard.Municipality, eidCard.Country));
        byte[] photo = File.ReadAllBytes (Path.Combine (card, "photo.jpg"));
        // Only the file's length is compared, because Photo may be longer than the file.
        Assert.Equal (photo, new ArraySegment<byte> (eidCard.Photo, 0, photo.Length));

        ArrayList certificates = eidCard.Certificates;
        // Four certificates are expected. The first has status "Valid" and the fourth, the
        // signature certificate, has "Not validated".
        Assert.Equal (4, certificates.Count);
        var signature = (CertificateWithStatus) certificates[3];
        Assert.Contains ("CN=Jan Janssens (Signature)", signature.certificate.Subject);
        Assert.Equal ("Not validated", signature.status);
        Assert.Equal ("Valid", ((CertificateWithStatus) certificates[0]).status);
    }

    [Fact]
    public void MissingCardDataIsABEIDException ()
    {
        // Without the address file, Read fails in BEID_GetAddress with E_CARD. The message names
        // both the function and the code.
        File.Delete (Path.Combine (card, "address"));
        Environment.SetEnvironmentVariable ("BEID_CARD_DIR", card);
        var eidCard = new EidCard ();
        eidCard.Initialize ();
        var error = Assert.Throws<BEIDException> (() => eidCard.Read ());
        Assert.Contains ("BEID_GetAddress() returned E_CARD", error.Message);
        eidCard.Dispose ();

        // With a folder that does not exist, Initialize already fails, in BEID_InitEx.
        Environment.SetEnvironmentVariable ("BEID_CARD_DIR", Path.Combine (card, "missing"));
        error = Assert.Throws<BEIDException> (() => new EidCard ().Initialize ());
        Assert.Contains ("BEID_InitEx() returned E_CARD", error.Message);
    }

    [Fact]
    public void ViewerShowsTheFormattedFieldsAndTheCertificateTree ()
    {
        Stand.StartGtk ();
        var viewer = new EidViewerWindow (Read ());
        Assert.Equal ("Anna Maria Peter Luc", Stand.Field<Entry> (viewer, "entGivenNames").Text);
        // The viewer reformats raw values: "19850715" becomes "15/07/1985", and "85071512345" is
        // grouped 2.2.2-3.2 as "85.07.15-123.45".
        Assert.Equal ("15/07/1985", Stand.Field<Entry> (viewer, "entDateOfBirth").Text);
        Assert.Equal ("85.07.15-123.45", Stand.Field<Entry> (viewer, "entNationalNumber").Text);
        Assert.Equal ("591-1234567-89", Stand.Field<Entry> (viewer, "entCardNumber").Text);
        Assert.Equal ("01/10/2030", Stand.Field<Entry> (viewer, "entValidUntil").Text);
        Assert.Equal ("Belgian citizen card", Stand.Field<Entry> (viewer, "entDocumentType").Text);
        Assert.Equal ("Wetstraat 16 2", Stand.Field<Entry> (viewer, "entStreet").Text);
        var whiteCane = Stand.Field<CheckButton> (viewer, "ckbWhiteCane");
        // The box was set before the click and is still set after it, so the viewer does not let
        // the user change it.
        whiteCane.Click ();
        Assert.True (whiteCane.Active);

        TreeView tree = Stand.Field<TreeView> (viewer, "tvwCertificates");
        TreeModel model = tree.Model;
        TreeIter root, ca, leaf;
        // The certificate tree has one root CA, one CA below it with two leaves, and the signature
        // certificate as the second leaf. Column 1 holds the display name.
        Assert.Equal (1, model.IterNChildren ());
        model.GetIterFirst (out root);
        Assert.Equal ("Stand-in Root CA", model.GetValue (root, 1));
        model.IterChildren (out ca, root);
        Assert.Equal ("Stand-in Citizen CA", model.GetValue (ca, 1));
        Assert.Equal (2, model.IterNChildren (ca));
        model.IterNthChild (out leaf, ca, 1);
        Assert.Equal ("Jan Janssens (Signature)", model.GetValue (leaf, 1));

        // Selecting the leaf fills the certificate detail entries from that certificate.
        tree.SetCursor (model.GetPath (leaf), null, false);
        Assert.Contains ("CN=Jan Janssens (Signature)", Stand.Field<Entry> (viewer, "entCertOwner").Text);
        Assert.Contains ("S=Janssens", Stand.Field<Entry> (viewer, "entCertOwner").Text);
        Assert.Contains ("CN=Stand-in Citizen CA", Stand.Field<Entry> (viewer, "entCertIssuer").Text);
        Assert.Equal ("Not validated", Stand.Field<Entry> (viewer, "entCertStatus").Text);
        Assert.Equal ("1024", Stand.Field<Entry> (viewer, "entCertKeyLength").Text);
        // The serial number is shown as uppercase hex byte pairs separated by colons.
        Assert.Matches ("^([0-9A-F]{2}:)+[0-9A-F]{2}$", Stand.Field<Entry> (viewer, "entCertSerialNumber").Text);

        // The window's close box only hides the viewer, so Card Details can show it again.
        viewer.Show ();
        // The delete event counts as handled: the window hides but keeps its child, so it can be
        // shown again.
        Assert.True (viewer.ProcessEvent (Gdk.EventHelper.New (Gdk.EventType.Delete)));
        Assert.False (viewer.Visible);
        Assert.NotNull (viewer.Child);
        viewer.Destroy ();
    }
}
