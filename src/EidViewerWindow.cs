/*
 * Shows data read from an eID card object in a window built from a Glade file, with a card
 * information tab and a certificates tab. The constructor loads the layout, wires the handlers and
 * a nine-column TreeStore, then fills both tabs from the card once; nothing rereads the card
 * afterwards. Certificates are arranged as a tree by matching each certificate's issuer to a
 * parent's subject, starting from the first self-signed one. Selecting a row copies that row's
 * stored strings into the detail fields, reformatting the serial number, public key and key
 * length. Closing only hides the window, and the three checkboxes stay locked to the card's
 * values.
 */
using System;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Gtk;
using Gdk;
using GLib;
using Glade;
using Pango;
using Hal;
using Mono.Unix;

namespace eIDConfig
{
    public class EidViewerWindow : Gtk.Window
    {
        /// <summary>
        /// Column indexes into _treeStoreCertificates; they must match the order of types given to
        /// the TreeStore constructor: a Pixbuf at 0, then eight strings.
        /// </summary>
        private const int TREEMODEL_COL_ICON = 0;                  
        private const int TREEMODEL_COL_NAME = 1;
        private const int TREEMODEL_COL_OWNER = 2;
        private const int TREEMODEL_COL_ISSUER = 3;
        private const int TREEMODEL_COL_VALIDFROM = 4;
        private const int TREEMODEL_COL_VALIDUNTIL = 5;
        private const int TREEMODEL_COL_STATUS = 6;
        private const int TREEMODEL_COL_SERIALNUMBER = 7;
        private const int TREEMODEL_COL_PUBLICKEY = 8;
        
        private const string LOGO_EID = "eID-logo.png";
        private const string CERTIFICATE_STOCK_ICON = "application-certificate";
        /// <summary>
        /// Used by ParseSubjectName, which first renames SN= to S= and then renames OID.2.5.4.5= to
        /// SN=.
        /// </summary>
        private const string TAG_SERIALNUMBER = "SN";               // serialnumber (instead of OID 2.5.4.5)
        private const string TAG_SURNAME = "S";                     // surname      (instead of OID 2.5.4.4)

        [Widget] private Gtk.Image imgPhoto;
        [Widget] private Gtk.Image imgLogo;
        
        [Widget] private Gtk.Window winEidViewer;
        [Widget] private Gtk.Button btnClose;
        
        // Card information tab
        [Widget] private Gtk.Entry entName;
        [Widget] private Gtk.Entry entGivenNames;
        [Widget] private Gtk.Entry entPlaceOfBirth;
        [Widget] private Gtk.Entry entDateOfBirth;
        [Widget] private Gtk.Entry entTitle;
        [Widget] private Gtk.Entry entNationality;
        [Widget] private Gtk.Entry entNationalNumber;
        [Widget] private Gtk.Entry entDocumentType;
        [Widget] private Gtk.Entry entSex; 
        [Widget] private Gtk.Entry entCardNumber; 
        [Widget] private Gtk.Entry entChipNumber;
        [Widget] private Gtk.Entry entValidFrom;
        [Widget] private Gtk.Entry entValidUntil;
        [Widget] private Gtk.Entry entIssuingMunicipality;
        [Widget] private Gtk.CheckButton ckbWhiteCane;
        [Widget] private Gtk.CheckButton ckbYellowCane;
        [Widget] private Gtk.CheckButton ckbExtendedMinority; 
        [Widget] private Gtk.Entry entStreet;
        [Widget] private Gtk.Entry entPostalCode;
        [Widget] private Gtk.Entry entMunicipality;
        [Widget] private Gtk.Entry entCountry;
        
        // Certificates tab
        [Widget] private Gtk.Entry entCertOwner;
        [Widget] private Gtk.Entry entCertIssuer;
        [Widget] private Gtk.Entry entCertValidFrom;
        [Widget] private Gtk.Entry entCertValidUntil;
        [Widget] private Gtk.Entry entCertStatus;
        [Widget] private Gtk.Entry entCertSerialNumber;        
        [Widget] private Gtk.Entry entCertKeyLength;
        [Widget] private Gtk.TextView txtCertPublicKey;
        [Widget] private Gtk.TreeView tvwCertificates;
        
        /// <summary>
        /// Buffer of txtCertPublicKey, cached in the constructor so the cursor handler can replace
        /// the text directly.
        /// </summary>
        private TextBuffer _txtCertPublicKeyBuffer;
        /// <summary>
        /// Card values for the three checkboxes; the Toggled handlers restore each checkbox from
        /// these fields, so the user cannot change them.
        /// </summary>
        private bool _whiteCane;
        private bool _yellowCane;
        private bool _extendedMinority;
        
        /// <summary>
        /// Model behind tvwCertificates; each row keeps the full subject, issuer, dates, status,
        /// serial number and public key strings that are shown when the row is selected.
        /// </summary>
        private TreeStore _treeStoreCertificates;
        /// <summary>
        /// Icon stored in column 0 of every row; it becomes the logo pixbuf if the theme icon
        /// cannot be loaded.
        /// </summary>
        private Pixbuf _certificateIcon;
        
        public EidViewerWindow(BEID.EidCard eidCard) : base ("eID Viewer")
        {
            // Loads the winEidViewer widget tree from the Glade file; Autoconnect fills every
            // [Widget] field by name, and assigning Raw makes this wrapper stand for that loaded
            // window, so Title, Icon and Hide act on it.
            Glade.XML gxml = new Glade.XML (null, "eidconfig-belgium.glade", "winEidViewer", "eidconfig-belgium");
            gxml.Autoconnect (this);                    
            this.Raw = winEidViewer.Handle;
            // The delete event is handled so the window's close box hides the window instead of
            // destroying it.
            this.DeleteEvent += new DeleteEventHandler (On_Delete);
            
            this.Title = Catalog.GetString("eID Configuration");
            this.Icon = new Pixbuf(null, LOGO_EID);
            
            // Logo
            imgLogo.Pixbuf = new Pixbuf(null, LOGO_EID);
                
            // Certificates
            SetCertificateIconAndColumn();
            // Rebuilds the icon and the column whenever the tree view's style changes, so the icon
            // follows the current theme.
            tvwCertificates.StyleSet += new StyleSetHandler (IconStyleChanged);
            _treeStoreCertificates = new TreeStore (typeof (Pixbuf), typeof (string), typeof (string), typeof (string), typeof (string), typeof (string), typeof (string), typeof (string), typeof (string));
            tvwCertificates.Model = _treeStoreCertificates;
            tvwCertificates.CursorChanged += new EventHandler(On_CertificateTreeView_CursorChanged);
            // A monospaced font keeps the colon-separated serial number and the rows of hex pairs
            // in the public key lined up.
            entCertSerialNumber.ModifyFont(Pango.FontDescription.FromString("Courier"));
            txtCertPublicKey.ModifyFont(Pango.FontDescription.FromString("Courier"));
            _txtCertPublicKeyBuffer = txtCertPublicKey.Buffer;
            
            // Close button 
            btnClose.Clicked += new EventHandler(On_btnClose_Clicked);      
            
            // These handlers are connected before Initialize sets the checkboxes, so Initialize
            // must store each field before setting Active, or the handler would reset the checkbox
            // to the old field value.
            ckbWhiteCane.Toggled += new EventHandler(On_ckbWhiteCane_Toggled);
            ckbYellowCane.Toggled += new EventHandler(On_ckbYellowCane_Toggled);
            ckbExtendedMinority.Toggled += new EventHandler(On_ckbExtendedMinority_Toggled);
            
            // Runs last, after every widget, the model and all the handlers above exist.
            Initialize(eidCard);
        }
        
        /// <summary>
        /// After a style change the icon is reloaded and the column rebuilt, then every existing
        /// row gets the new pixbuf, because rows keep the old pixbuf otherwise.
        /// </summary>
        private void IconStyleChanged (object obj, Gtk.StyleSetArgs args)
        {
            SetCertificateIconAndColumn();
            _treeStoreCertificates.Foreach (SetCertificateIcon);
        }
        
        /// <summary>
        /// Loads the themed certificate icon at menu size and rebuilds the single tree column. Any
        /// column already present is removed first, so repeated calls on style changes do not stack
        /// columns. If loading throws, the logo is used as the icon and the column gets only the
        /// name text renderer.
        /// </summary>
        private void SetCertificateIconAndColumn() 
        {
            try
            {
                _certificateIcon = IconTheme.Default.LoadIcon (CERTIFICATE_STOCK_ICON, (int) IconSize.Menu, IconLookupFlags.UseBuiltin);
                if(tvwCertificates.Columns.Length > 0)
                {
                    tvwCertificates.RemoveColumn(tvwCertificates.Columns[0]);
                }
                TreeViewColumn tvcCertificates = new TreeViewColumn();
                CellRendererPixbuf rendererIcon = new CellRendererPixbuf ();
                tvcCertificates.PackStart (rendererIcon, false);
                tvcCertificates.AddAttribute (rendererIcon, "pixbuf", TREEMODEL_COL_ICON);
                CellRenderer rendererName = new CellRendererText ();
                tvcCertificates.PackEnd (rendererName, false);
                tvcCertificates.AddAttribute (rendererName, "text", TREEMODEL_COL_NAME);
                tvwCertificates.AppendColumn(tvcCertificates);
            }
            catch(System.Exception)
            {
                _certificateIcon = new Pixbuf(null, LOGO_EID);
                if(tvwCertificates.Columns.Length > 0)
                {
                    tvwCertificates.RemoveColumn(tvwCertificates.Columns[0]);
                }
                TreeViewColumn tvcCertificates = new TreeViewColumn();
                CellRenderer rendererName = new CellRendererText ();
                tvcCertificates.PackStart (rendererName, false);
                tvcCertificates.AddAttribute (rendererName, "text", TREEMODEL_COL_NAME);
                tvwCertificates.AppendColumn(tvcCertificates);
            }
        }
        
        /// <summary>
        /// Foreach callback; returning false keeps the iteration going over every row.
        /// </summary>
        private bool SetCertificateIcon (TreeModel model, TreePath path, TreeIter iter)
        {
            _treeStoreCertificates.SetValue (iter, TREEMODEL_COL_ICON, _certificateIcon);
            return false;
        }
        
        private void Initialize(BEID.EidCard eidCard)
        {            
            InitializeCardInformationTab(eidCard);
            InitializeCertificatesTab(eidCard);
        }

        private void InitializeCardInformationTab(BEID.EidCard eidCard)
        {
            try
            {
                // Name
                entName.Text = eidCard.LastName;
                // An empty second or third given name still adds its separating space.
                entGivenNames.Text = eidCard.FirstName1 + " " + eidCard.FirstName2 + " " + eidCard.FirstName3;
                entPlaceOfBirth.Text = eidCard.PlaceOfBirth;
                // Reorders an eight-character date string from characters 0-3, 4-5 and 6-7 into
                // 6-7/4-5/0-3, e.g. ABCDEFGH becomes GH/EF/ABCD; it needs at least eight
                // characters.
                entDateOfBirth.Text = eidCard.DateOfBirth.Substring(6,2) + "/" + eidCard.DateOfBirth.Substring(4,2) + "/" + eidCard.DateOfBirth.Substring(0,4);
                entSex.Text = eidCard.Sex;
                imgPhoto.Pixbuf = new Pixbuf(eidCard.Photo);
                // Card
                entTitle.Text = eidCard.Title;
                entNationality.Text = eidCard.Nationality;
                // Splits an eleven-character number into groups of 2.2.2-3.2, e.g. 12345678901
                // becomes 12.34.56-789.01.
                entNationalNumber.Text = eidCard.NationalNumber.Substring(0,2) + "."
                                             + eidCard.NationalNumber.Substring(2,2) + "."
                                             + eidCard.NationalNumber.Substring(4,2) + "-"
                                             + eidCard.NationalNumber.Substring(6,3) + "." 
                                             + eidCard.NationalNumber.Substring(9,2);
                // DocumentType is compared by its string form, so any code other than 1, 2, 3, 7
                // or 8 is shown as Unknown.
                switch(eidCard.DocumentType.ToString())
                {
                    case "1":
                        entDocumentType.Text = Catalog.GetString("Belgian citizen card");
                        break;
                    case "2":
                        entDocumentType.Text = Catalog.GetString("European Community citizen card");
                        break;  
                    case "3":
                        entDocumentType.Text = Catalog.GetString("Non-European Community citizen card");
                        break;
                    case "7":
                        entDocumentType.Text = Catalog.GetString("Bootstrap card");
                        break;
                    case "8":
                        entDocumentType.Text = Catalog.GetString("Habilitation card");
                        break;
                    default:
                        entDocumentType.Text = Catalog.GetString("Unknown");
                        break;
                }
                entChipNumber.Text = eidCard.ChipNumber;
                // Twelve characters are grouped as 3-7-2, e.g. 123456789012 becomes
                // 123-4567890-12.
                entCardNumber.Text = eidCard.CardNumber.Substring(0,3) + "-"
                                         + eidCard.CardNumber.Substring(3,7) + "-"
                                         + eidCard.CardNumber.Substring(10,2);
                // Uses the same day/month/year reordering as the date of birth.
                entValidFrom.Text = eidCard.ValidFrom.Substring(6,2) + "/" + eidCard.ValidFrom.Substring(4,2) + "/" + eidCard.ValidFrom.Substring(0,4);
                entValidUntil.Text = eidCard.ValidUntil.Substring(6,2) + "/" + eidCard.ValidUntil.Substring(4,2) + "/" + eidCard.ValidUntil.Substring(0,4);
                entIssuingMunicipality.Text = eidCard.IssuingMunicipality;                
                // Each field is stored before Active is set, because setting Active fires the
                // Toggled handler, which copies the field back into the checkbox.
                _whiteCane = eidCard.WhiteCane;
                ckbWhiteCane.Active = _whiteCane;
                _yellowCane = eidCard.YellowCane;
                ckbYellowCane.Active = _yellowCane;
                _extendedMinority = eidCard.ExtendedMinority;
                ckbExtendedMinority.Active = _extendedMinority;
                // Address
                entStreet.Text = eidCard.Street + " " + eidCard.StreetNumber  + " " + eidCard.BoxNumber;
                entPostalCode.Text = eidCard.PostalCode;
                entMunicipality.Text = eidCard.Municipality;
                entCountry.Text = eidCard.Country;
            }
            catch(BEID.BEIDException exc)
            {
                System.Console.WriteLine(exc.Message + Environment.NewLine + exc.StackTrace);
            }
        }
        
        /// <summary>
        /// Appends under parentTreeIter every certificate whose issuer equals the parent's subject,
        /// then recurses with that certificate as the new parent, building the chain depth-first.
        /// Self-signed certificates are skipped, because their issuer equals their own subject, so
        /// a root would match as its own child and the recursion would never end.
        /// </summary>
        private void AddIssuedCertificates(ArrayList certificatesWithStatus, X509Certificate parentCertificate, TreeIter parentTreeIter)
        {
            foreach(BEID.CertificateWithStatus certificate in certificatesWithStatus)
            {
                X509Certificate currentCertificate = certificate.certificate;
                
                if(currentCertificate.Issuer == parentCertificate.Subject && currentCertificate.Issuer != currentCertificate.Subject)
                {
                    // The display name keeps what follows the last CN= up to the next comma, e.g.
                    // C=BE, CN=Citizen CA, O=X gives Citizen CA; a subject without CN= keeps only
                    // its text before the first comma.
                    TreeIter iter = _treeStoreCertificates.AppendValues(parentTreeIter, _certificateIcon, Regex.Replace(Regex.Replace(currentCertificate.Subject, "^.*CN=", String.Empty), ",.+$", String.Empty), 
                                                                                        currentCertificate.Subject,
                                                                                        currentCertificate.Issuer,
                                                                                        currentCertificate.GetEffectiveDateString(),
                                                                                        currentCertificate.GetExpirationDateString(),
                                                                                        certificate.status,
                                                                                        currentCertificate.GetSerialNumberString(),
                                                                                        currentCertificate.GetPublicKeyString());
                    AddIssuedCertificates(certificatesWithStatus, currentCertificate, iter);
                }
            }
        }
        
        private void InitializeCertificatesTab(BEID.EidCard eidCard)
        { 
            try
            {
                ArrayList certificatesWithStatus = eidCard.Certificates;
                
                // Discover certificate tree by searching for relevant issuer-element patterns
                TreeIter iter;
                bool foundBelgiumRootCA = false;
                // Scans for the first self-signed certificate, one whose subject equals its
                // issuer, and makes it the only top node; later self-signed certificates and any
                // certificate not chained to it do not appear.
                for(int i = 0; i < certificatesWithStatus.Count; i++)
                {
                    // choose topnode subject
                    X509Certificate parentCertificate = ((BEID.CertificateWithStatus)certificatesWithStatus[i]).certificate;
                    if(parentCertificate.Subject == parentCertificate.Issuer)
                    {
                        // create topnode itersubject
                        iter = _treeStoreCertificates.AppendValues(_certificateIcon, Regex.Replace(Regex.Replace(parentCertificate.Subject, "^.*CN=", String.Empty), ",.+$", String.Empty), 
                                                                                     parentCertificate.Subject,
                                                                                     parentCertificate.Issuer,
                                                                                     parentCertificate.GetEffectiveDateString(),
                                                                                     parentCertificate.GetExpirationDateString(),
                                                                                     ((BEID.CertificateWithStatus)certificatesWithStatus[i]).status,
                                                                                     parentCertificate.GetSerialNumberString(),
                                                                                     parentCertificate.GetPublicKeyString());
                        AddIssuedCertificates(certificatesWithStatus, parentCertificate, iter);
                        // The break ends the scan at the first root, so at most one tree is built.
                        foundBelgiumRootCA = true;
                        break;
                    }
                }
                // When no self-signed certificate exists, the tree stays empty and only a debug
                // line is logged.
                if(!foundBelgiumRootCA)
                {
                    eIDConfig.Debug.LogDebugInfo("EidViewerWindow.InitializeCertificatesTab(): No Belgium Root CA certificate found.");
                }
            }
            catch(BEID.BEIDException exc)
            {
                System.Console.WriteLine(exc.Message + Environment.NewLine + exc.StackTrace);
            }
            // This call sits outside the try, so whatever part of the tree was added is still
            // expanded after a BEIDException.
            tvwCertificates.ExpandAll();
        }
        
        /// <summary>
        /// Each Toggled handler puts its checkbox back to the card value, so a click flips the box
        /// and the handler flips it straight back; the second Toggled that this causes finds the
        /// value already equal, and nothing changes.
        /// </summary>
        void On_ckbWhiteCane_Toggled(object o, EventArgs args)
        {
            ckbWhiteCane.Active = _whiteCane;
        }
        
        void On_ckbYellowCane_Toggled(object o, EventArgs args)
        {
            ckbYellowCane.Active = _yellowCane;
        }
        
        void On_ckbExtendedMinority_Toggled(object o, EventArgs args)
        {
            ckbExtendedMinority.Active = _extendedMinority;
        }

        /// <summary>
        /// Hides rather than destroys, so the window and its filled widgets can be shown again.
        /// </summary>
        private void DoClose()
        {
            this.Hide();
        }
        
        private void On_btnClose_Clicked(object o, EventArgs args)
        {
            DoClose();
        }
        
        private void On_Delete(object o, DeleteEventArgs e)
        {
            DoClose();
            // Setting RetVal to true marks the delete event as handled, which stops GTK's default
            // destroy.
            e.RetVal = true;
        }
        
        /// <summary>
        /// Puts a colon between each pair of hex characters: for 0A1B2C the loop appends 0A: and
        /// 1B:, stops at i = 4, and the last pair 2C is added after it, giving 0A:1B:2C. Expects an
        /// even length of at least two characters.
        /// </summary>
        private string FormatSerialNumber(string serialNumber)
        {
            string result = String.Empty;
            int i;
            for(i = 0; i < serialNumber.Length - 2; i += 2)
            {
                result += serialNumber.Substring(i, 2) + ":";
            }
            result += serialNumber.Substring(i, 2);
            return result;
        }
        
        /// <summary>
        /// Writes the hex string as space-separated pairs, 16 pairs (32 characters) per line: a
        /// newline goes before each pair whose offset is a nonzero multiple of 32. The last pair is
        /// added after the loop with the same newline check and no trailing space, so a
        /// 34-character key ends with its final pair alone on a second line.
        /// </summary>
        private string FormatPublicKey(string publicKey)
        {
            string result = String.Empty;
            int i;
            for(i = 0; i < publicKey.Length - 2; i += 2)
            {
                if(i != 0 && i % 32 == 0) result += Environment.NewLine;
                result += publicKey.Substring(i, 2) + " ";
            }
            if(i != 0 && i % 32 == 0) result += Environment.NewLine;
            result += publicKey.Substring(i, 2);
            return result;
        }
        
        private void On_CertificateTreeView_CursorChanged(object o, System.EventArgs e)
        {  
            TreeSelection selection = ((TreeView)o).Selection;
            TreeModel model;
            TreeIter iter;
            // GetSelected returns false when no row is selected, and the detail fields then keep
            // their previous text.
            if(selection.GetSelected(out model, out iter))
            {   
                // Owner and issuer are shown as full distinguished names, after ParseSubjectName
                // has rewritten their tags.
                entCertOwner.Text = ParseSubjectName((string)model.GetValue(iter, TREEMODEL_COL_OWNER));
                entCertIssuer.Text = ParseSubjectName((string)model.GetValue(iter, TREEMODEL_COL_ISSUER));
                entCertValidFrom.Text = (string)model.GetValue(iter, TREEMODEL_COL_VALIDFROM);
                entCertValidUntil.Text = (string)model.GetValue(iter, TREEMODEL_COL_VALIDUNTIL);
                entCertStatus.Text = (string)model.GetValue(iter, TREEMODEL_COL_STATUS);
                entCertSerialNumber.Text = FormatSerialNumber((string)model.GetValue(iter, TREEMODEL_COL_SERIALNUMBER));
                // The key length is estimated from the length of the hex public key string by
                // integer division: a 280-character string gives (280 / 16 - 1) * 64 = 16 * 64 =
                // 1024. Appending String.Empty turns the number into text.
                entCertKeyLength.Text = ((((string)model.GetValue(iter, TREEMODEL_COL_PUBLICKEY)).Length/16)-1) * 64 + String.Empty;
                _txtCertPublicKeyBuffer.Text = FormatPublicKey((string)model.GetValue(iter, TREEMODEL_COL_PUBLICKEY));
            }
        }
        
        /// <summary>
        /// Order matters here: if the steps ran the other way round, the SN= just produced from the
        /// OID would also be renamed to S=. E.g. SN=Doe, OID.2.5.4.5=123 becomes S=Doe, SN=123.
        /// </summary>
        private string ParseSubjectName(string subjectName)
        {
            // Turn invalid tags into valid ones
            subjectName = Regex.Replace(subjectName, TAG_SERIALNUMBER + "=", TAG_SURNAME + "=");
            subjectName = Regex.Replace(subjectName, @"OID\.2\.5\.4\.5=", TAG_SERIALNUMBER + "=");
            return subjectName;
        }
    }
}
