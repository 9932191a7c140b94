using System;

// Allow us to execute commands to launch the Yelp Help browser
using System.Diagnostics;

// Regular expressions
using System.Text.RegularExpressions;

// IO Streams (for reading results from the eID script)
using System.IO;

// Handle threads (so that we can wait while keeping the UI alive)
using System.Threading;

// Collections (the eID script's output lines)
using System.Collections;

// Translations
using Mono.Unix;

// Gtk:
using Gtk;

// Glade bindings for Gtk:
using Glade;

namespace eIDConfig
{
	public partial class EidConfigWindow : Gtk.Window 
#pragma warning disable 169
	{	
		// ===================
		// = Class constants =
		// ===================
		private const string LOGO_EID = "eID-logo.png";
		private const string EID_SCRIPT = "/usr/lib64/eidconfig-belgium/eIDconfig-belgium.sh";

		private const uint NOTEBOOK_PAGE_EIDENABLE = 0;
		/// <summary>
		/// Page indexes follow the tab order in the Glade file: card information is 1 and change
		/// PIN is 2.
		/// </summary>
		private const uint NOTEBOOK_PAGE_CHANGEPIN = 2;
		private const uint NOTEBOOK_PAGE_CERTIFICATEVALIDATION = 3;
		private const uint NOTEBOOK_PAGE_CARDINFORMATION = 1;
		
		private const int REQUIRED_PIN_LENGTH = 4;
		private const string OPENOFFICE_REQUIRED_ENVVAR = "MOZILLA_CERTIFICATE_FOLDER";
		private const string OPENOFFICE_REQUIRED_ENVVAR_VALUE = ".ooo-2.0/user";
		
		// =========================
		// = Glade UI widget names =
		// =========================
		// Top level windows
		[Glade.WidgetAttribute] private Gtk.Window winEidConfig;
				
		// Common widgets
		[Glade.WidgetAttribute] private Gtk.Notebook ntbEidConfig;
		[Glade.WidgetAttribute] private Gtk.Button btnClose;
		[Glade.WidgetAttribute] private Gtk.Button btnHelp;
		
		// Page EIDAPPS
		[Glade.WidgetAttribute] private Gtk.Button btnCardDetails;
		[Glade.WidgetAttribute] private Gtk.CheckButton ckbEvolution;
		[Glade.WidgetAttribute] private Gtk.CheckButton ckbFirefox;
		[Glade.WidgetAttribute] private Gtk.CheckButton ckbOpenOffice;
		[Glade.WidgetAttribute] private Gtk.CheckButton ckbThunderbird;
		[Glade.WidgetAttribute] private Gtk.Label lblEnableStatus;
		[Glade.WidgetAttribute] private Gtk.Label lblCardStatusChangePin;
		[Glade.WidgetAttribute] private Gtk.Label lblCardStatusCardInformation;
		[Glade.WidgetAttribute] private Gtk.Image imgStatusIconChangePin;
		[Glade.WidgetAttribute] private Gtk.Image imgStatusIconCardInformation;
		[Glade.WidgetAttribute] private Gtk.Image imgEidLogoApplications;
		[Glade.WidgetAttribute] private Gtk.Image imgEidLogoChangePin;
		[Glade.WidgetAttribute] private Gtk.Image imgEidLogoCardInformation;
		// Page CHANGEPIN
		[Glade.WidgetAttribute] private Gtk.Label lblOldPin;
		[Glade.WidgetAttribute] private Gtk.Label lblNewPin;
		[Glade.WidgetAttribute] private Gtk.Label lblConfirmPin;
		[Glade.WidgetAttribute] private Gtk.Entry entOldPin;
		[Glade.WidgetAttribute] private Gtk.Entry entNewPin;
		[Glade.WidgetAttribute] private Gtk.Entry entConfirmPin;
		// Page CARDINFORMATION
		[Glade.WidgetAttribute] private Gtk.Label lblLastName;
		[Glade.WidgetAttribute] private Gtk.Label lblFirstName;
		[Glade.WidgetAttribute] private Gtk.Label lblDateOfBirth;
		[Glade.WidgetAttribute] private Gtk.Label lblNationalNumber;
		[Glade.WidgetAttribute] private Gtk.Entry entLastName;
		[Glade.WidgetAttribute] private Gtk.Entry entFirstName;
		[Glade.WidgetAttribute] private Gtk.Entry entDateOfBirth;
		[Glade.WidgetAttribute] private Gtk.Entry entNationalNumber;
		// Page CERTIFICATEVALIDATION
		[Glade.WidgetAttribute] private Gtk.Alignment algCardInformationStatus;
		
		// ========================
		// = Class member objects =
		// ========================
		private eIDConfig.PCSCLite.CardReader _cardReader;
		private eIDConfig.PCSCLite.CardReader.StatusChangedEventHandler _cardReaderStatusChangedEventHandler;
		private bool _cardReaderPresent;
		private bool _cardEidPresent;
		private bool _changePinModeOn;
		
		// Mutex for simultaneous access to enable/disable application for eID
		private bool _enableEidApplicationToggleAllowed;
		private System.Object _enableEidApplicationToggleAllowedLock;
		
		private EidViewerWindow _eIDViewerWindow;
		
		private int _algCardInformationStatusPaddingDifference;
		private bool _algCardInformationStatusPaddingActive;
		
		// ==============
		// = Main class =
		// ==============
		public EidConfigWindow (): base (Gtk.WindowType.Toplevel)
		{
			// ===================================
			// = Set up user interface from Glade =
			// ===================================
			// Get the UI from Glade
			Glade.XML gxml = new Glade.XML (null, "eidconfig-belgium.glade", "winEidConfig", "eidconfig-belgium");
            // Autoconnect signals to UI elements
			gxml.Autoconnect (this);
            // Shortcut to window
            this.Raw = this.winEidConfig.Handle;
            // Handle click on close button
            this.DeleteEvent += new DeleteEventHandler (On_Delete);
			
			// Set appropriate invisible character for PIN entry controls
			entOldPin.InvisibleChar = '●';
			entNewPin.InvisibleChar = '●';
			entConfirmPin.InvisibleChar = '●';
			// Handle change events to applicable text boxes (to see if all required PIN text boxes are filled out)
			entOldPin.Changed += new EventHandler (On_entAll_Changed);
			entNewPin.Changed += new EventHandler (On_entAll_Changed);
			entConfirmPin.Changed += new EventHandler (On_entAll_Changed);
			
			// =====================================
			// = Register handlers for user inputs =
			// =====================================
			// Only allow one toggle of a radio button at the same time
			_enableEidApplicationToggleAllowedLock = new System.Object ();
			_enableEidApplicationToggleAllowed = true;
			// Capture mouse button press event for enabling eID functionality for applications
			ckbEvolution.AddEvents ((int) Gdk.EventMask.ButtonPressMask);
			ckbEvolution.AddEvents ((int) Gdk.EventMask.KeyPressMask);
			ckbEvolution.ButtonPressEvent += new Gtk.ButtonPressEventHandler (On_EidApplication_ButtonPressed);
			ckbEvolution.KeyPressEvent += new Gtk.KeyPressEventHandler (On_EidApplication_KeyPressed);
			ckbFirefox.AddEvents ((int) Gdk.EventMask.ButtonPressMask);
			ckbFirefox.AddEvents ((int) Gdk.EventMask.KeyPressMask);
			ckbFirefox.ButtonPressEvent += new Gtk.ButtonPressEventHandler (On_EidApplication_ButtonPressed);
			ckbFirefox.KeyPressEvent += new Gtk.KeyPressEventHandler (On_EidApplication_KeyPressed);
			ckbOpenOffice.AddEvents ((int) Gdk.EventMask.ButtonPressMask);
			ckbOpenOffice.AddEvents ((int) Gdk.EventMask.KeyPressMask);
			ckbOpenOffice.ButtonPressEvent += new Gtk.ButtonPressEventHandler (On_EidApplication_ButtonPressed);
			ckbOpenOffice.KeyPressEvent += new Gtk.KeyPressEventHandler (On_EidApplication_KeyPressed);
			ckbThunderbird.AddEvents ((int) Gdk.EventMask.ButtonPressMask);
			ckbThunderbird.AddEvents ((int) Gdk.EventMask.KeyPressMask);
			ckbThunderbird.ButtonPressEvent += new Gtk.ButtonPressEventHandler (On_EidApplication_ButtonPressed);
			ckbThunderbird.KeyPressEvent += new Gtk.KeyPressEventHandler (On_EidApplication_KeyPressed);
			
			// Capture keypress event for global window
			this.AddEvents ((int) Gdk.EventMask.KeyPressMask);
			this.KeyPressEvent += new Gtk.KeyPressEventHandler (On_Window_KeyPressed);
			
			// Handle switching between notebook tabs
			ntbEidConfig.SwitchPage += new SwitchPageHandler (On_ntbEidConfig_SwitchPage);
			
			// Set up close button to close application initially
            SetCloseButtonToClose ();
			// Handle Close-button clicks
			btnClose.Clicked += new EventHandler (On_btnClose_Clicked);
			// Handle Help-button clicks
			btnHelp.Clicked += new EventHandler (On_btnHelp_Clicked);
			// Handle CardDetails-button clicks
			btnCardDetails.Clicked += new EventHandler (On_btnCardDetails_Clicked);
			
			// Initialize images
			imgEidLogoApplications.Pixbuf = new Gdk.Pixbuf (null, LOGO_EID);
			imgEidLogoChangePin.Pixbuf = new Gdk.Pixbuf (null, LOGO_EID);
			imgEidLogoCardInformation.Pixbuf = new Gdk.Pixbuf (null, LOGO_EID);
			
			// Set eID logo as icon for eIDConfig window
			this.Icon = new Gdk.Pixbuf (null, LOGO_EID);
			
			// Calculate padding for certificate validation status (to avoid the button panel from jumping up and down)
			int closeButtonRequiredHeight = btnClose.Allocation.Height + 2 * (int) btnCardDetails.BorderWidth;
			int cardInformationStatusVisibleByDefaultHeight = algCardInformationStatus.Allocation.Height;
			if (cardInformationStatusVisibleByDefaultHeight < closeButtonRequiredHeight) {
				_algCardInformationStatusPaddingDifference = (closeButtonRequiredHeight - cardInformationStatusVisibleByDefaultHeight);
			}
			else {
				_algCardInformationStatusPaddingDifference = 0;
			}
			// The card information starts out disabled, so the padding begins in place and
			// _algCardInformationStatusPaddingActive is set to match.
			algCardInformationStatus.TopPadding += ((uint) _algCardInformationStatusPaddingDifference); // when initially showing eidconfig-belgium utility
			_algCardInformationStatusPaddingActive = true; // only valid when not disabling page CERTIFICATEVALIDATION!
			
			_cardReaderPresent = false;
			_cardEidPresent = false;
			
			// ==============================================
			// = Initialize PCSCLite -> register for events =
			// ==============================================
			_cardReader = new eIDConfig.PCSCLite.CardReader ();
			
			try {
				_cardReader.Initialize ();
			}
			catch (Exception) { // happens for instance when pcscd is not up and running
				// Startup continues after this error. The refresh below then treats the reader
				// state as whatever the uninitialized reader reports.
				ShowMessageDialog (MessageType.Error, Catalog.GetString ("Cannot connect to the smart card interface.\nMake sure the pcscd daemon is running!"), true, "eidconfig-nopcscd");
			}
						
			// =================
			// = Refresh       =
			// ================= 
			// Refresh internal data	
			RefreshApplicationsEidStatus ();
			RefreshCardAndReaderStatus ();
			
			// EventHandler for cardReader.statusChangedEvent
			_cardReaderStatusChangedEventHandler = new eIDConfig.PCSCLite.CardReader.StatusChangedEventHandler (On_CardReaderStatus_Changed);
			// Subscribed after the first refresh so the initial status is drawn once before any
			// change events arrive.
			_cardReader.statusChangedEvent += _cardReaderStatusChangedEventHandler;
			// Start checking for card reader status changes (in separate thread)
			_cardReader.StartCheckingForStatusChanges ();
		}
		
	  	// =================================
		// = Functions related to refreshing the user interface =
      	// =================================
		private void RefreshApplicationsEidStatus ()
		{
			ActivateBusyCursor ();
			// Update text in the applications-tab to suggest a possible update is in progress
           	lblEnableStatus.Markup = "<i>" + Catalog.GetString ("Reading current application statuses...") + "</i>";
			RedrawWindow ();
			// Read current applications' eID status and toggle button state
			GetApplicationsEidStatus();
			// Restore text in the applications-tab
			lblEnableStatus.Markup = "<i>" + Catalog.GetString ("Select the applications you want to eID enable.") + "</i>";
			ActivateDefaultCursor ();
			RedrawWindow ();
		}
		
		private void ShowMessageDialog (MessageType messageType, string message, bool helpButton, string helpURI)
		{
            // Create message dialog
            Gtk.MessageDialog md = new Gtk.MessageDialog (this, DialogFlags.Modal, messageType, ButtonsType.None, message);
            // Add help button, if requested
            if (helpButton == true) {
                md.AddButton (Gtk.Stock.Help, (int) Gtk.ResponseType.Help);
            	}
            // Add close button
			md.AddButton (Gtk.Stock.Close, (int) Gtk.ResponseType.Close);
            // Set close button as default and render the dialog
            md.DefaultResponse = ResponseType.Close; // this is why the button stock label is important
            ResponseType theResponse;
            bool destroyDialog = false;
            // Help keeps the dialog open: the loop runs the dialog again after launching help.
            // Every other response, including closing the window, destroys it.
            do {
                theResponse = (Gtk.ResponseType) md.Run ();
                switch (theResponse) {
                case Gtk.ResponseType.Help:
                    // Show help
                    DoHelp (helpURI); 
                    break;
               	default:
                    // Close dialog
                    md.Destroy ();
                    destroyDialog = true;
                    break;
                }
            } while (destroyDialog == false);
		}

		private void ShowInformationDialog (string message)
		{
            // Create message dialog
            Gtk.MessageDialog md = new Gtk.MessageDialog (this, DialogFlags.Modal, MessageType.Info, ButtonsType.Close, message);
            // Render the dialog
            md.Run ();
            md.Destroy ();
		}
    	
		// =============================
		// = Generic button handlers   =
		// =============================
		private void DoQuit ()
        {
			// The status-checking thread is stopped before leaving the GTK main loop so no refresh
			// runs after quitting.
			_cardReader.StopCheckingForStatusChanges ();
			Gtk.Application.Quit ();
		}
		
		private void DoChangePin ()
		{
			// Check new pins are identical
			if (entNewPin.Text != entConfirmPin.Text) { // identical pins are hard enforced in the UI
				ShowMessageDialog (MessageType.Warning, Catalog.GetString ("You typed two different values for the new PIN!\n\nPlease try again."), true, "eidconfig-changingpin");
				// Keep change-mode on "Change"
				return;
			}
			
			// Only digits are passed on to the eID script
			if (!Regex.IsMatch (entOldPin.Text, "^[0-9]+$") || !Regex.IsMatch (entNewPin.Text, "^[0-9]+$")) {
				ShowMessageDialog (MessageType.Warning, Catalog.GetString ("A PIN may only contain digits!\n\nPlease try again."), true, "eidconfig-changingpin");
				return;
			}
		   				
			ActivateBusyCursor ();
			RedrawWindow ();
			
			// Run eid script for changing PIN; the PINs go on its standard input, out of the process list
			ArrayList lines;
			int exitStatus = RunEidScript ("-p", out lines, entOldPin.Text + "\n" + entNewPin.Text + "\n");
			// Clear PIN entries
			entOldPin.Text = string.Empty;
			entNewPin.Text = string.Empty;
			entConfirmPin.Text = string.Empty;
			// Switch _changePinModeOn off "Close"
			SetCloseButtonToClose ();
			
			ActivateDefaultCursor ();
			RedrawWindow ();
			
			if (exitStatus == 0) {
				ShowInformationDialog (Catalog.GetString ("Your PIN was successfully changed."));
				btnClose.HasFocus = true;
			}
			else {
				ShowMessageDialog (MessageType.Warning, Catalog.GetString ("Your PIN could not be changed.\n\nMake sure you specify the correct old PIN\nand the card is not locked."), true, "eidconfig-changingpin");
			}
		}
	
		// ---------------------------
		// - btnClose_Clicked        -
		// ---------------------------
		private void On_btnClose_Clicked (object o, EventArgs args)
		{
			if (_changePinModeOn == true) {
				// Change PIN
				DoChangePin ();
			}
			else {
				// Close eidconfig-belgium
				DoQuit (); 
			}
		}
				
		/* Here as a placeholder only: we want Yelp UI */
		private void OutputDataHandler (object process, DataReceivedEventArgs outputLine)
		{
		}
		
		// ---------------------------
		// - btnHelp_Clicked        -
		// ---------------------------
		private void DoHelp (string helpURI)
        	{
			ProcessStartInfo psi = new ProcessStartInfo();
			psi.FileName = "yelp";
			psi.Arguments = "ghelp:" + "/usr/share/gnome/help/eIDconfig-belgium/C" + System.IO.Path.DirectorySeparatorChar + "eIDconfig-belgium.xml";
			// With no section, the help file opens at its start; otherwise the section is appended
			// after "?".
			if (helpURI != string.Empty) {
			   // Append the URI to a specific section in the help file
			   psi.Arguments = psi.Arguments + "?" + helpURI;
			}
            // Output is redirected and drained asynchronously so the help browser never blocks on
            // a full pipe.
            psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			Process p = new Process ();
			p.StartInfo = psi;
			// Output/error data handlers / Place holders for debugging until we have a good UI
			p.OutputDataReceived += new DataReceivedEventHandler (OutputDataHandler);
			p.ErrorDataReceived += new DataReceivedEventHandler (OutputDataHandler);
			try {
				p.Start ();
				p.BeginOutputReadLine ();
				p.BeginErrorReadLine ();
			}
			catch (Exception) {
				ShowMessageDialog (MessageType.Warning, Catalog.GetString ("Could not display help!"), false, string.Empty);
               }
		}
		
		private void On_btnHelp_Clicked (object o, EventArgs args)
		{
			DoHelp (string.Empty);
		}	
		
		// ---------------------------
		// - btnCardDetails_Clicked  -
		// ---------------------------
		
		private void DoShowEidViewer ()
		{
			_eIDViewerWindow.Show ();
		}
		
		private void On_btnCardDetails_Clicked (object o, EventArgs args)
		{
			DoShowEidViewer ();
		}	
	
		// ------------------------
		// - On_EidConfig_Destroy -
		// ------------------------
        private void On_Delete(object o, DeleteEventArgs e)
        {
            DoQuit ();
        }
        
      	// ========================
		// = Functional functions =
      	// ========================
		private void RedrawWindow ()
        	{
            		// Processes all pending GTK events so labels and cursors update while long
            		// work runs on this thread.
            		while (Application.EventsPending ()) {
               		Application.RunIteration ();
            		}
        	}
		
		private bool AllPinEntriesFilledIn ()
		{
			bool allPinEntriesFilledIn = false;
			// Only exact lengths count: three or five digits keep the button on Close.
			if ((entOldPin.Text.Length == REQUIRED_PIN_LENGTH) && (entNewPin.Text.Length == REQUIRED_PIN_LENGTH) && (entConfirmPin.Text.Length == REQUIRED_PIN_LENGTH)) {
				allPinEntriesFilledIn = true;
			}
				
			return allPinEntriesFilledIn;
		}
		
		private bool IsEidCardInserted () 
		{
			int i = 0;
			bool eidCardFound = false;
			while (!eidCardFound && i < _cardReader.NumCardReaders) {
				Debug.LogDebugInfo ("EidConfigWindow.IsEidCardInserted(): Checking for eID card in reader " + i);
				Debug.LogDebugInfo ("EidConfigWindow.IsEidCardInserted(): Status reader " + i + ": " + _cardReader.GetStatus (i));
				if (_cardReader.GetStatus (i) == eIDConfig.PCSCLite.CardReaderStatus.EidCardPresent) {
					eidCardFound = true;
				}
				i++;
			}
			return eidCardFound;
		}
	
		private bool IsAnyCardInserted ()
		{
			int i = 0;
			bool cardFound = false;
			while (!cardFound && i < _cardReader.NumCardReaders) {
				Debug.LogDebugInfo ("EidConfigWindow.IsAnyCardInserted(): Checking for any card in reader " + i);
				Debug.LogDebugInfo ("EidConfigWindow.IsAnyCardInserted(): Status reader " + i + ": " + _cardReader.GetStatus (i));
				if (_cardReader.GetStatus (i) == eIDConfig.PCSCLite.CardReaderStatus.EidCardPresent || _cardReader.GetStatus (i) == eIDConfig.PCSCLite.CardReaderStatus.OtherCardPresent) {
					cardFound = true;
				}
				i++;
			}
			return cardFound;
		}
		
		public delegate void EidCardInitializeAsyncMethodCaller();
		public delegate void EidCardReadAsyncMethodCaller();

		private void RefreshCardAndReaderStatus ()
		{
			Debug.LogDebugInfo ("ENTER EidConfigWindow.RefreshCardAndReaderStatus()");
			// Disable eID data entry boxes
			Application.Invoke (delegate {
				DisablePINEntry ();
				DisableCardInformation ();
			});
			
			RedrawWindow ();
		
			// The presence flags are read before the branches below, which use them to pick the
			// status message.
			_cardReaderPresent = _cardReader.ReadersPresent ();
			_cardEidPresent = IsEidCardInserted ();
			
			bool cardPresent = IsAnyCardInserted ();
			if (cardPresent) {
				if (_cardEidPresent) {
					BEID.EidCard eidCard = new BEID.EidCard ();
					
					string enableStatusBackup = string.Empty;
					
					try {
						// Update UI
						Application.Invoke (delegate {
							ActivateBusyCursor ();
							
							// Saved inside the queued delegate, so the finally block restores the
							// label only after this delegate has run.
							enableStatusBackup = lblEnableStatus.Text;
							lblEnableStatus.Markup = "<i>" + Catalog.GetString ("Reading eID card...") + "</i>";
							// Change PIN
							imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogInfo, IconSize.Dialog);
							lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("Reading eID card...") + "</i>";
							// Card Information
							imgStatusIconCardInformation.Visible = true;
							imgStatusIconCardInformation.SetFromStock (Gtk.Stock.DialogInfo, IconSize.Dialog);
							lblCardStatusCardInformation.Markup = "<i>" + Catalog.GetString ("Reading eID card...") + "</i>";
						});
						
						RedrawWindow ();
						
						// Calling a method asynchronously to keep UI alive (eID card reading can take longer than 2s)
						//   Initialize
						EidCardInitializeAsyncMethodCaller eidCardInitializeMethodCaller = new EidCardInitializeAsyncMethodCaller (eidCard.Initialize);
						
						// Initialize and Read run on pool threads. This thread waits in 100 ms
						// steps and pumps events, since a card read can take several seconds.
						IAsyncResult resultEidCardInitialize = eidCardInitializeMethodCaller.BeginInvoke (null, null);
						
						// Update UI
						while (!resultEidCardInitialize.IsCompleted) {
							// Wait 100ms (while keeping UI alive)
							Thread.Sleep (100);
							RedrawWindow ();
						}
						
						// Call end invoke at end of method processing
						eidCardInitializeMethodCaller.EndInvoke (resultEidCardInitialize);
						
						// Method eidCard.Initialize finished
						
						// Asynchronously continue with reading eID data
						//   Read
						EidCardReadAsyncMethodCaller eidCardReadMethodCaller = new EidCardReadAsyncMethodCaller (eidCard.Read);
						
						IAsyncResult resultEidCardRead = eidCardReadMethodCaller.BeginInvoke (null, null);
						
						// Update UI
						while (!resultEidCardRead.IsCompleted) {
							// Wait 100ms (while keeping UI alive)
							Thread.Sleep (100);
							RedrawWindow ();
						}
						
						// Call end invoke at end of method processing
						eidCardReadMethodCaller.EndInvoke (resultEidCardRead);
						
						// Method eidCard.Read finished
						
						Application.Invoke (delegate {
							// Change PIN
							imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogInfo, IconSize.Dialog);
							lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("Found eID card for ") + eidCard.FirstName + " " + eidCard.LastName + ".</i>";
							// PIN entries
							lblOldPin.Sensitive = true;
							lblNewPin.Sensitive = true;
							lblConfirmPin.Sensitive = true;
							entOldPin.Sensitive = true;
							entNewPin.Sensitive = true;
							entConfirmPin.Sensitive = true;
							if (ntbEidConfig.CurrentPage == NOTEBOOK_PAGE_CHANGEPIN && AllPinEntriesFilledIn ()) {
								SetCloseButtonToChange ();
							}
							// Card Information status
							imgStatusIconCardInformation.Visible = false;
							lblCardStatusCardInformation.Markup = string.Empty;
							// Card Information tab
							// Card Information entries
							lblLastName.Sensitive = true;
							lblFirstName.Sensitive = true;
							lblDateOfBirth.Sensitive = true;
							lblNationalNumber.Sensitive = true;
							entLastName.Text = eidCard.LastName;
							entFirstName.Text = eidCard.FirstName;
							// DateOfBirth is taken as yyyymmdd and shown as dd/mm/yyyy, e.g.
							// "19750321" becomes "21/03/1975". A shorter string makes Substring
							// throw.
							entDateOfBirth.Text = eidCard.DateOfBirth.Substring (6, 2) + "/" + eidCard.DateOfBirth.Substring (4, 2) + "/" + eidCard.DateOfBirth.Substring (0, 4);
							// NationalNumber must hold at least 11 characters. They are grouped
							// 2.2.2-3.2, e.g. "75032112345" becomes "75.03.21-123.45".
							entNationalNumber.Text = eidCard.NationalNumber.Substring (0, 2) + "." + eidCard.NationalNumber.Substring (2, 2) + "." + eidCard.NationalNumber.Substring (4, 2) + "-" + eidCard.NationalNumber.Substring (6, 3) + "." + eidCard.NationalNumber.Substring (9, 2);
							entLastName.CanFocus = true;
							entFirstName.CanFocus = true;
							entDateOfBirth.CanFocus = true;
							entNationalNumber.CanFocus = true;
							
							// Alignment padding
							algCardInformationStatus.TopPadding -= ((uint) _algCardInformationStatusPaddingDifference);
							_algCardInformationStatusPaddingActive = false;
							
							// Show "See card details" button
							btnCardDetails.ShowAll ();
																					
							// Open separate eID viewer window
							_eIDViewerWindow = new EidViewerWindow (eidCard);							
						});
	
						RedrawWindow ();
					}
					// Handle any failures to read from card:
					catch (BEID.BEIDException) // smart card failures
					{
						// Fatal read error (card unreadable at hardware level)
						Debug.LogDebugInfo ("EidConfigWindow.Refresh_CardAndReaderStatus(): Could not read from card!");
						
						Application.Invoke (delegate {
							// Change PIN
							DisablePINEntry ();
							imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
							lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>";
							// Card Information tab
							DisableCardInformation ();
							imgStatusIconCardInformation.Visible = true;
							imgStatusIconCardInformation.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
							lblCardStatusCardInformation.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>"; 
						});
					}
					catch (BEID.BEIDNotFoundException) // BEIDlib not installed
					{   
						// BEID libraries not installed
						Application.Invoke (delegate {
							DisablePINEntry ();
							imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
							lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>";
							// Card Information
							DisableCardInformation ();
							imgStatusIconCardInformation.Visible = true;
							imgStatusIconCardInformation.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
							lblCardStatusCardInformation.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>"; 
						
							// Shown from the queued delegate, so the modal dialog runs on the GTK
							// thread.
							ShowMessageDialog(MessageType.Error, Catalog.GetString ("The required eID libraries are not installed!"), true, "eidconfig-reqlibsnotinstalled");
						});
					}
					// Cleanup:
					finally
					{
						// The card is disposed on every path, both after a successful read and
						// after a BEID failure.
						eidCard.Dispose ();
						
						Application.Invoke (delegate {
							ActivateDefaultCursor ();
							lblEnableStatus.Markup = "<i>" + enableStatusBackup + "</i>";
						});
						
						RedrawWindow ();
					}
				}
				else {
					// No eID card present, but other smart cards are
					Application.Invoke (delegate {
						DisablePINEntry ();
						// Change PIN
						imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
						lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>";
						// Card Information
						DisableCardInformation ();
						imgStatusIconCardInformation.Visible = true;
						imgStatusIconCardInformation.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
						lblCardStatusCardInformation.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>";
					});
				}
			}
			else {
				// Either no card readers are detected or no cards are present
				Application.Invoke (delegate {
					DisablePINEntry ();
					DisableCardInformation ();
					if (_cardReaderPresent) {
						// No cards are inserted
						// Change PIN
						imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
						lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>";
						// Card Information
						imgStatusIconCardInformation.Visible = true;
						imgStatusIconCardInformation.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
						lblCardStatusCardInformation.Markup = "<i>" + Catalog.GetString ("Found smart card reader, but no eID card!") + "</i>";
					}
					else {
						// No card readers are detected
						// Change PIN
						imgStatusIconChangePin.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
						lblCardStatusChangePin.Markup = "<i>" + Catalog.GetString ("No smart card readers found!") + "</i>";
						// Card Information
						imgStatusIconCardInformation.Visible = true;
						imgStatusIconCardInformation.SetFromStock (Gtk.Stock.DialogWarning, IconSize.Dialog);
						lblCardStatusCardInformation.Markup = "<i>" + Catalog.GetString ("No smart card readers found!") + "</i>";
					}
				});
				RedrawWindow ();
			}
		}
		
		private void DisablePINEntry ()
		{
			lblOldPin.Sensitive = false;
			lblNewPin.Sensitive = false;
			lblConfirmPin.Sensitive = false;
			entOldPin.Text = string.Empty;
			entNewPin.Text = string.Empty;
			entConfirmPin.Text = string.Empty;
			entOldPin.Sensitive = false;
			entNewPin.Sensitive = false;
			entConfirmPin.Sensitive = false;
			// Clearing the entries also leaves change mode, so a stale Change button cannot submit
			// empty PINs.
			SetCloseButtonToClose ();
		}
			
		private void DisableCardInformation ()
		{
			lblLastName.Sensitive = false;
			lblFirstName.Sensitive = false;
			lblDateOfBirth.Sensitive = false;
			lblNationalNumber.Sensitive = false;
			entLastName.Text = string.Empty;
			entFirstName.Text = string.Empty;
			entDateOfBirth.Text = string.Empty;
			entNationalNumber.Text = string.Empty;
			entLastName.CanFocus = false;
			entFirstName.CanFocus = false;
			entDateOfBirth.CanFocus = false;
			entNationalNumber.CanFocus = false;
		
			// Alignment padding
			if (_algCardInformationStatusPaddingActive == false) {
			  algCardInformationStatus.TopPadding += ((uint) _algCardInformationStatusPaddingDifference);
			  _algCardInformationStatusPaddingActive = true;
			}
			
			// Hide "See card details" button
			btnCardDetails.Hide ();
		}
		
		private void SetCloseButtonToChange  ()
		{
			_changePinModeOn = true;
			btnClose.Label = Catalog.GetString ("_Change");
			btnClose.UseUnderline = true;
			btnClose.Image = new Gtk.Image (Gtk.Stock.Apply, Gtk.IconSize.Button);
		}
		
      	private void SetCloseButtonToClose ()
        {
			_changePinModeOn = false;
            // The button uses stock items (see the Glade file), so the stock id shows the stock
            // Close label with its mnemonic.
			btnClose.Label = Gtk.Stock.Close;
			btnClose.UseUnderline = true;
			btnClose.Image = new Gtk.Image(Gtk.Stock.Close, Gtk.IconSize.Button);
        }
		
		private void On_CardReaderStatus_Changed ()
		{
			// Raised on the card reader's checking thread: refresh cardreader and card status on the GTK thread
			Application.Invoke (delegate { RefreshCardAndReaderStatus (); });
		}
		
		// ==========================
		// = Keypress event handler =
		// ==========================
		[GLib.ConnectBefore]
		private void On_Window_KeyPressed (object obj, KeyPressEventArgs args)
		{
			// Handle keypress (only in applications tab)
			if (ntbEidConfig.CurrentPage == NOTEBOOK_PAGE_EIDENABLE) {
				// Check which modifier keys are pressed
				if ((args.Event.State & Gdk.ModifierType.Mod1Mask) != 0) { // Alt key for Windows, Option key for Mac OS X
					// Alt key
					switch (args.Event.Key.ToString ()) {
						case "e": case "E":
						// Only handle this keypress event if 'eID enabling changes' are allowed
						lock (_enableEidApplicationToggleAllowedLock) {
							if (_enableEidApplicationToggleAllowed == true) {
								// Give UI focus ot the associated control, so that the keypress is not 'intercepted' by the check box
								ckbEvolution.GrabFocus ();
							}
						}
						// The toggle runs even when focus was not granted; the handler checks the
						// same flag itself and does nothing while busy.
						On_EidApplicationCheckButton_Toggled (ckbEvolution);
						args.RetVal = true;
						break;
						case "f": case "F":
						// Only handle this keypress event if 'eID enabling changes' are allowed
						lock (_enableEidApplicationToggleAllowedLock) {
							if (_enableEidApplicationToggleAllowed == true) {
								// Give UI focus ot the associated control, so that the keypress is not 'intercepted' by the check box
								ckbFirefox.GrabFocus ();
							}
						}
						On_EidApplicationCheckButton_Toggled (ckbFirefox);
						args.RetVal = true;
						break;
						case "o": case "O":
						// Only handle this keypress event if 'eID enabling changes' are allowed
						lock (_enableEidApplicationToggleAllowedLock) {
							if (_enableEidApplicationToggleAllowed == true) {
								// Give UI focus ot the associated control, so that the keypress is not 'intercepted' by the check box
								ckbOpenOffice.GrabFocus ();
							}
						}
						On_EidApplicationCheckButton_Toggled (ckbOpenOffice);
						args.RetVal = true;
						break;
						case "t": case "T":
						// Only handle this keypress event if 'eID enabling changes' are allowed
						lock (_enableEidApplicationToggleAllowedLock) {
							if (_enableEidApplicationToggleAllowed == true) {
								// Give UI focus ot the associated control, so that the keypress is not 'intercepted' by the check box
								ckbThunderbird.GrabFocus ();
							}
						}
						On_EidApplicationCheckButton_Toggled (ckbThunderbird);
						args.RetVal = true;
						break;
						default:
						// Unhandled keys must return false so normal keyboard handling still
						// reaches the widgets.
						args.RetVal = false;
						break;
					}
				}
				else {
					// Handle internally in toggle button / Mac OS X: GTK keeps calling this Callback, must set retVal to False for everything except the above (added keyboard controls)
					args.RetVal = false;
				}
			}
			else {
				// Handle internally in toggle button / Mac OS X: GTK keeps calling this Callback, must set retVal to False for everything except the above (added keyboard controls)
				args.RetVal = false;
			}
		}
		
		[GLib.ConnectBefore]
		private void On_EidApplication_KeyPressed (object obj, KeyPressEventArgs args)
		{
			switch (args.Event.Key) {
				case Gdk.Key.space:
				// Handle spacebar keypress for on/off toggle button
				On_EidApplicationCheckButton_Toggled (obj);
				// Space is consumed for the same reason: the displayed state must come from the
				// script and not from GTK's default toggle.
				args.RetVal = true;
				break;
				default:
				args.RetVal = false;
				break;
			}
		}
		
  		// ==========================
		// = Buttonpress event handler =
		// ==========================
		[GLib.ConnectBefore]
		private void On_EidApplication_ButtonPressed (object obj, ButtonPressEventArgs args)
		{
			// Mouse left click
			if (args.Event.Button == 1) {
				// Only handle this keypress event if 'eID enabling changes' are allowed
				lock (_enableEidApplicationToggleAllowedLock) {
					if (_enableEidApplicationToggleAllowed == true) {
						// Give UI focus ot the associated control, so that the keypress is not 'intercepted' by the check box
						((CheckButton) obj).GrabFocus ();
					}
				}
				// Handle this button press event
				On_EidApplicationCheckButton_Toggled (obj);
				// Returning true stops GTK's own toggle, so the check box state changes only
				// through the script result.
				args.RetVal = true;
			}
			else {
				// Handle internally in toggle button / Mac OS X: GTK keeps calling this Callback, must set retVal to False for everything except the above (added keyboard controls)
				args.RetVal = false;
			}
		}
		
		// ===================================================
		// = Handlers for enabling/disabling rsa eID support =
		// ===================================================
		private void On_EidApplicationCheckButton_Toggled (object obj)
		{
			// Only handle this keypress event if 'eID enabling changes' are allowed
			lock (_enableEidApplicationToggleAllowedLock) {
				// This flag is cleared by ActivateBusyCursor. RedrawWindow pumps events, so
				// without the flag a click arriving during a running script would start a second
				// toggle.
				if (_enableEidApplicationToggleAllowed == true) {
					ActivateBusyCursor ();
					RedrawWindow ();
					
					if (obj.Equals (ckbEvolution)) {
						// Active means the application is currently enabled, so a press requests
						// disabling. The check box itself is not flipped here; its state comes
						// back from GetApplicationsEidStatus.
						if (ckbEvolution.Active) {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbEvolution_Toggled(): Evolution = OFF.");
							ToggleApplication ("Evolution", false);
						}
						else {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbEvolution_Toggled(): Evolution = ON.");
							ToggleApplication ("Evolution", true);
						}
					 }
					 else if (obj.Equals (ckbFirefox)) {
						// An inconsistent (partly enabled) state is resolved by disabling.
						if (ckbFirefox.Inconsistent) {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbFirefox_Toggled(): Firefox = OFF.");
							ToggleApplication ("Firefox", false);
						}
						else if (ckbFirefox.Active) {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbFirefox_Toggled(): Firefox = OFF.");
							ToggleApplication ("Firefox", false);
						}
						else {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbFirefox_Toggled(): Firefox = ON.");
							ToggleApplication ("Firefox", true);
						}
					 }
					 else if (obj.Equals (ckbThunderbird)) {
						if (ckbThunderbird.Inconsistent) {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbThunderbird_Toggled(): Thunderbird = OFF.");
							ToggleApplication ("Thunderbird", false);
						}
						else if (ckbThunderbird.Active) {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbThunderbird_Toggled(): Thunderbird = OFF.");
							ToggleApplication ("Thunderbird", false);
						}
						else {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbThunderbird_Toggled(): Thunderbird = ON.");
							ToggleApplication ("Thunderbird", true);
						}
					 }
					 else if (obj.Equals (ckbOpenOffice)) { 
						if (ckbOpenOffice.Active) {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbOpenOffice_Toggled(): OpenOffice = OFF.");
							ToggleApplication ("OpenOffice", false);
						}
						else {
							Debug.LogDebugInfo ("EidConfigWindow.On_ckbOpenOffice_Toggled(): OpenOffice = ON.");
							int exitStatus = ToggleApplication ("OpenOffice", true);
							if (exitStatus == 0) {
								// Notification message might be required (if %HOME%\DOCUME~1\<username>\APPLIC~1\OpenOffice.org\user\ folder would change)
								string mozillaCertificateFolder = string.Empty;
								try {
									mozillaCertificateFolder = Environment.GetEnvironmentVariable (OPENOFFICE_REQUIRED_ENVVAR);
									if (mozillaCertificateFolder == null) {
										mozillaCertificateFolder = string.Empty;
									}
								}
								catch (Exception) {
									mozillaCertificateFolder = string.Empty;
								}
								// The cursor is restored before the dialog so the modal dialog is
								// not shown under a busy cursor. The flag is reset again at the
								// end anyway.
								ActivateDefaultCursor ();
								RedrawWindow ();
								
								Debug.LogDebugInfo ("EidConfigWindow.On_ckbOpenOffice_Toggled(): [" + OPENOFFICE_REQUIRED_ENVVAR + "] = [" + mozillaCertificateFolder + "].");
								// A log-off notice is needed only when the variable does not yet
								// end with the OpenOffice user folder. An unset or unreadable
								// variable counts as empty, so the notice is shown.
								if (!mozillaCertificateFolder.EndsWith (OPENOFFICE_REQUIRED_ENVVAR_VALUE)) {
									// Notify the user of this fact
									string informationMessage = Catalog.GetString ("OpenOffice.org is now enabled for eID.\n\nBefore you can start using eID cards with\nOpenOffice.org you need to log off and log on.");
									ShowInformationDialog (informationMessage);
								}
							}
						}
					 }
					 else {
						 ActivateDefaultCursor ();
						 RedrawWindow ();
						 return;
					 }
					ActivateDefaultCursor ();
					RedrawWindow ();
				}
				else {
					// Can't change anything, but GTK must be informed this callback is completely handled
					return;
				}
			}
		}
		
		private void ActivateBusyCursor ()
		{
			// Setting the busy cursor also blocks application toggles until ActivateDefaultCursor
			// runs.
			lock (_enableEidApplicationToggleAllowedLock) {
				_enableEidApplicationToggleAllowed = false;
			}
			this.GdkWindow.Cursor = new Gdk.Cursor (Gdk.CursorType.Watch);
		}
		
		private void ActivateDefaultCursor ()
		{
			lock (_enableEidApplicationToggleAllowedLock) {
				_enableEidApplicationToggleAllowed = true;
			}
			this.GdkWindow.Cursor = new Gdk.Cursor (Gdk.CursorType.LeftPtr);
		}
		
		private int RunEidScript (string args, out ArrayList outputLines, string input = "")
		{
			string command = EID_SCRIPT;
			// The PINs go to the script as input, not in args. Any "-p " or "-n " in args is still
			// logged with the four characters after it masked, e.g. "-p 1234" as "-p xxxx".
			string safeArgs = Regex.Replace (args, "-p ....", "-p xxxx");
			safeArgs = Regex.Replace (safeArgs, "-n ....", "-n xxxx");
			Debug.LogDebugInfo ("EidConfigWindow.RunEidScript(): Executing " + command + " " + safeArgs);
			ProcessStartInfo psi = new ProcessStartInfo();
			psi.FileName = command;
			// The real, unmasked arguments go to the process; only safeArgs may be logged.
			psi.Arguments = args;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardInput = true;
			// Stays -1 when the process cannot be started, so callers treat a launch failure like
			// a non-zero script exit.
			int exitStatus = -1;
			outputLines = new ArrayList ();
			try {
				Process p = Process.Start (psi);
				p.StandardInput.Write (input);
				p.StandardInput.Close ();
				StreamReader sr1 = p.StandardOutput;
				// Polls with a zero timeout and pumps GTK events between sleeps so the window
				// keeps repainting while the script runs.
				while (!p.WaitForExit (0)) {
				    // Wait a while for exit
				    Thread.Sleep (100);
				    RedrawWindow ();
				}
				string line = string.Empty;
				// Output is read only after the process has exited, and reading stops at the first
				// Peek that returns 0 or less.
				while (sr1.Peek () > 0) {
					line = sr1.ReadLine ();
					Debug.LogDebugInfo ("EidConfigWindow.RunEidScript(): " + line);
					outputLines.Add (line);
				}
				exitStatus = p.ExitCode;
			}
			catch (Exception ex) {
				Debug.LogDebugInfo ("EidConfigWindow.RunEidScript(): Command: " + command + " " + safeArgs + " failed: " + ex.Message);
			}
			command = string.Empty;
			args = string.Empty;
			return exitStatus;
		}
		
		private int ToggleApplication (string application, bool enable)
		{
			Debug.LogDebugInfo ("ENTER EidConfigWindow.ToggleApplication()");
			// Both the change and the status reread are attempted. A failure in either gives -1,
			// and a failed change still refreshes the check boxes.
			int exitStatus = 0;
			try {
				ChangeApplicationEidStatus (application, enable);
			} catch (EidConfigWindowException ex) {
				ShowMessageDialog (MessageType.Warning, ex.Message, true, "eidconfig-configuringapps");
				exitStatus = -1;
			}
			try {
				GetApplicationsEidStatus();
			}
			catch (EidConfigWindowException ex) {
				ShowMessageDialog (MessageType.Warning, ex.Message, true, "eidconfig-configuringapps");
				exitStatus = -1;
			}
			Debug.LogDebugInfo ("LEAVE EidConfigWindow.ToggleApplication()");
			return exitStatus;
		}
		
		private void ChangeApplicationEidStatus (string application, bool enable)
		{
			ArrayList lines;
			int exitStatus = RunEidScript ((enable ? "-e " : "-d ") + application, out lines);
			// Any non-zero exit, including -1 for a launch failure, becomes an exception that
			// ToggleApplication shows to the user.
			if (exitStatus != 0) {
				Debug.LogDebugInfo ("EidConfigWindow.ChangeApplicationEidStatus: Command " + EID_SCRIPT + " " + (enable ? "-e" : "-d") + " " + application + " failed!");
				throw new EidConfigWindowException (application + " " + (enable ? Catalog.GetString ("could not be activated!") : Catalog.GetString ("could not be deactivated!")));
			}
		}
		
		private void On_ntbEidConfig_SwitchPage (object obj, SwitchPageArgs args)
		{
			// Offer changing the PIN when switching to the Change PIN tab with an eID card present and all PIN entries filled in
			if (args.PageNum == NOTEBOOK_PAGE_CHANGEPIN && _cardEidPresent && AllPinEntriesFilledIn ()) {
				SetCloseButtonToChange ();
			}
			else {
				SetCloseButtonToClose ();
			}
		}
		
		private void On_entAll_Changed (object obj, EventArgs args)
		{
			// Handle Change-PIN text input requests
			if (ntbEidConfig.CurrentPage == NOTEBOOK_PAGE_CHANGEPIN && _cardEidPresent && AllPinEntriesFilledIn ()) {
				SetCloseButtonToChange ();
			}
			else {
				SetCloseButtonToClose ();
			}
		}
	}
#pragma warning restore 169
}
