using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using eIDConfig.PCSCLite;
using Mono.Unix;

namespace eIDConfig.BEID
{
	/// <summary>
	/// This class contains all the information on a Belgian eID card.
	/// ASSUMPTION: only one such a card is in the card reader at a time.
	/// All the properties defined on the class will read the data to be provided from this card.
	/// </summary>
	public class EidCard
	{
		#region Private Constants
		private const int   BEID_INTERFACE_VERSION = 2;
		private const int   BEID_INTERFACE_COMPAT_VERSION = 1;
		#endregion
		
		#region Private Members
		private BEID_ID_Data _IDData;
		private BEID_Address_Data _AddressData;
		private BEID_Bytes _PictureData;
		private byte[] _pictureBuffer;
		private BEID_Certif_Check _CertifCheck;
		#endregion
		
		#region Import Functions
		[DllImport("libbeid.so.2")]
		private static extern BEID_Status BEID_InitEx( string pszReaderName, int lOCSP, int lCRL,
		                                  out int plHandle, int   lInterfaceVersion, int   lInterfaceCompatVersion);
		[DllImport("libbeid.so.2")]
		private static extern BEID_Status BEID_Exit();

		[DllImport("libbeid.so.2")]
		private static extern BEID_Status BEID_GetID(out BEID_ID_Data IDData, out BEID_Certif_Check CertifCheck);
		[DllImport("libbeid.so.2")]
		private static extern BEID_Status BEID_GetAddress(out BEID_Address_Data AddressData, out BEID_Certif_Check CertifCheck);
		[DllImport("libbeid.so.2")]
		private static extern BEID_Status BEID_GetPicture(ref BEID_Bytes PictureData, out BEID_Certif_Check CertifCheck);
		
		[DllImport("libbeid.so.2")]
		private static extern BEID_Status BEID_GetCertificates(out BEID_Certif_Check CertifCheck);
		#endregion
		
		#region Public methods
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <returns>
		/// None
		/// </returns>
		public EidCard()
		{
			// Allocated once and reused by every Read(): the native picture call writes into this
			// buffer through a pinned pointer, so its size must stay in step with the 4096 given
			// to _PictureData.length in Read().
			_pictureBuffer = new byte[4096];
		}
		
		/// <summary>
		/// Initialize the communication with the eID card via the Card Reader.
		/// </summary>
		/// <returns>
		/// None
		/// </returns>
		public void Initialize()
		{
		        try
		        {
				Debug.LogDebugInfo("EidCard.Initialize(): calling BEID_InitEx()...");
				int handle;
				// An empty reader name and the two 1 flags are passed straight to the library. The
				// handle out-parameter is not kept by this class.
				BEID_Status returnCode = BEID_InitEx("",
		                      1,
		                      1,
		                      out handle,
		                      BEID_INTERFACE_VERSION,
		                      BEID_INTERFACE_COMPAT_VERSION);
				Debug.LogDebugInfo("EidCard.EidCard(): BEID_InitEx() returned " + Enum.GetName(typeof(EidErrorCode), returnCode.general));
				// Any nonzero general code is a failure. The name in the message comes from
				// EidErrorCode, which gives null for codes that enum does not define.
				if (returnCode.general != 0)
				{
		                        throw new BEIDException("ERROR - EidCard.Initialize(): BEID_InitEx() returned " + Enum.GetName(typeof(EidErrorCode), returnCode.general));
				}
		        }
		        catch (DllNotFoundException)
		        {
				Debug.LogDebugInfo("EidCard.Initialize(): BEID_InitEx() failed. Required eID library libbeid.so.2 is missing!");
				throw new BEIDNotFoundException("ERROR - EidCard.Initialize(): BEID_InitEx() failed. Required eID libraries are missing!");
		        }
		}
		
		/// <summary>
		/// Dispose of this instance.
		/// </summary>
		/// <returns>
		/// All eID resources will be released
		/// </returns>
		public void Dispose()
		{
		        // Ends the native session started by Initialize. This is a plain method, not
		        // IDisposable, so it must be called explicitly.
		        try
		        {
		                Debug.LogDebugInfo("EidCard.Dispose(): calling BEID_Exit()...");
		                BEID_Status returnCode = BEID_Exit();
		                Debug.LogDebugInfo("EidCard.Dispose(): BEID_Exit() returned " + Enum.GetName(typeof(EidErrorCode), returnCode.general));
		                if (returnCode.general != 0)
		                {
		                        throw new BEIDException("ERROR - EidCard.Dispose(): BEID_Exit() returned " + Enum.GetName(typeof(EidErrorCode), returnCode.general));
		                }
		        }
		        catch (DllNotFoundException)
		        {
				Debug.LogDebugInfo("EidCard.Dispose(): BEID_Exit() failed. Required eID library libbeid.so.2 is missing!");
		        }		
		}
		
		/// <summary>
		/// Retrieve all the information from an eID card.
		/// </summary>
		/// <returns>
		/// All eID information is cached in private class members
		/// </returns>
		public void Read()
		{
		        // The reads run in order: identity, address, photo, then certificates. The first
		        // nonzero status throws, and whatever data was read before it stays in the cached
		        // fields.
		        try
		        {
		                // Get Identity of the card holder
		                Debug.LogDebugInfo("EidCard.Read(): calling BEID_GetID()...");
		                BEID_Certif_Check certifCheck;
		                // certifCheck from the identity, address and photo calls is thrown away.
		                // Only the result of BEID_GetCertificates is kept for the Certificates
		                // property.
		                BEID_Status returnStatus = BEID_GetID(out _IDData, out certifCheck);
		                Debug.LogDebugInfo("EidCard.Read(): BEID_GetID() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                if (returnStatus.general != 0)
				{
		                        throw new BEIDException("ERROR - EidCard.Read(): BEID_GetID() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                }
			
		                // Get Address of the card holder
		                Debug.LogDebugInfo("EidCard.Read(): calling BEID_GetAddress()...");
		                returnStatus = BEID_GetAddress(out _AddressData, out certifCheck);
		                Debug.LogDebugInfo("EidCard.Read(): BEID_GetAddress() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                if (returnStatus.general != 0)
		                {
		                        throw new BEIDException("ERROR - EidCard.Read(): BEID_GetAddress() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                }
			
		                // Get picture of the card holder
		                _PictureData.length = 4096; 
		                unsafe
		                {
		                        // The buffer is pinned only inside this block, so the native call
		                        // must happen here. _PictureData.data keeps the raw address after
		                        // the block ends and must not be used by native code again until
		                        // it is re-pinned.
		                        fixed (byte* pData = _pictureBuffer)
		                        {
		                                _PictureData.data = pData;
		                                Debug.LogDebugInfo("EidCard.Read(): calling BEID_GetPicture()...");
		                                // The photo bytes land in _pictureBuffer. The length
		                                // passed in is the buffer capacity, and the buffer is
		                                // never cleared, so bytes beyond the photo keep whatever
		                                // an earlier read left there.
		                                returnStatus = BEID_GetPicture(ref _PictureData, out certifCheck);
		                        }
		                }
		                Debug.LogDebugInfo("EidCard.Read(): BEID_GetPicture() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                if (returnStatus.general != 0)
		                {
		                        throw new BEIDException("ERROR - EidCard.Read(): BEID_GetPicture() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                }
			
		                // Get the certificate info
		                Debug.LogDebugInfo("EidCard.Read(): calling BEID_GetCertificates()...");
		                // This fills _CertifCheck, which the Certificates property reads.
		                returnStatus = BEID_GetCertificates(out _CertifCheck);
		                Debug.LogDebugInfo("EidCard.Read(): BEID_GetCertificates() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                if (returnStatus.general != 0)
		                {
		                        throw new BEIDException("ERROR - EidCard.Read(): BEID_GetCertificates() returned " + Enum.GetName(typeof(EidErrorCode), returnStatus.general));
		                }
		        }
		        catch (DllNotFoundException)
		        {
		                Debug.LogDebugInfo("EidCard.Read(): Failed to read eID card. Required eID libraries are missing!");
				throw new BEIDNotFoundException("ERROR - EidCard.Read(): Failed to read eID card. Required eID libraries are missing!");
		        }
		}
		#endregion
		#region Public accessors defined as properties retrieve information from the card
		/// <summary>
		/// Card holder First name #1
		/// </summary>
		/// <returns>
		/// Card holder First name 1 as a string
		/// </returns>
		public string FirstName1 
		{ 
			// Like every accessor below, this reads data cached by Read() and does not touch the
			// card. Before Read() the cached structs are default values.
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.firstName1);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.FirstName1() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder First name #2
		/// </summary>
		/// <returns>
		/// Card holder First name 2 as a string
		/// </returns>
		public string FirstName2
		{ 
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.firstName2);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.FirstName2() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder First name #3
		/// </summary>
		/// <returns>
		/// Card holder First name 3 as a string
		/// </returns>
		public string FirstName3
		{ 
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.firstName3);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.FirstName3() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder First name
		/// </summary>
		/// <returns>
		/// Card holder First name as a string
		/// - This is using firstname1 and taking the first part of a space delimited string 
		/// </returns>
		public string FirstName
		{ 
			get {
		                try
		                {
		                        string firstname = UTF8ByteArrayToString(_IDData.firstName1);
		                        // Splits on single spaces only and keeps the first piece. For
		                        // example, "Jan Piet" gives "Jan". An empty name gives an empty
		                        // string.
		                        string[] split = firstname.Split(new Char[] {' '});
		                        return split[0];
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.FirstName() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder Last name
		/// </summary>
		/// <returns>
		/// Card holder Last name as a string
		/// </returns>
		public string LastName
		{
		 	get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.name);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Name() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder place of birth
		/// </summary>
		/// <returns>
		/// Card holder place of birth as a string
		/// </returns>
		public string PlaceOfBirth 
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.birthLocation);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.PlaceOfBirth() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
			
		/// <summary>
		/// Card holder date of birth
		/// </summary>
		/// <returns>
		/// Card holder date of birth as a string
		/// </returns>
		public string DateOfBirth
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.birthDate);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.DateOfBirth() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}

		/// <summary>
		/// Card holder's sex
		/// </summary>
		/// <returns>
		/// Card holder's sex as a string
		/// </returns>
		public string Sex
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.sex);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Sex() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}

		/// <summary>
		/// Card holder photo
		/// </summary>
		/// <returns>
		/// Card holder's photo as a byte array
		/// </returns>
		public byte[] Photo
		{
			get {
		                try
		                {
		                        // Returns the shared 4096-byte buffer itself, not a copy and not
		                        // trimmed to the photo length. A caller that changes it changes
		                        // what later callers see, and the next Read() overwrites it.
		                        return _pictureBuffer;
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Photo() failed: " + ex.Message);
		                        return null;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder title (to be displayed before the last name)
		/// </summary>
		/// <returns>
		/// Card holders's title as a string
		/// </returns>
		public string Title
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.nobleCondition);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Title() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}

		/// <summary>
		/// Card holder's nationality
		/// </summary>
		/// <returns>
		/// Card holder's nationality as a string
		/// </returns>
		public string Nationality
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.nationality);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Nationality() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// National number 
		/// </summary>
		/// <returns>
		/// Card holder's national number as a string
		/// </returns>
		public string NationalNumber
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.nationalNumber);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.NationalNumber() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Type of ID
		/// </summary>
		/// <returns>
		/// Card holder's type of ID as an integer
		/// </returns>
		public int DocumentType
		{
			get {
		                try
		                {
		                        // The raw document type code, returned unchanged as an integer.
		                        return (int)_IDData.documentType;
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.DocumentType() failed: " + ex.Message);
		                        return 0;
		                }
		        }
		}
		
		/// <summary>
		/// Card Id number
		/// </summary>
		/// <returns>
		/// Card Id number as a string
		/// </returns>
		public string CardNumber
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.cardNumber);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.CardNumber() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}

		/// <summary>
		/// Chip number
		/// </summary>
		/// <returns>
		/// Chip number as a string
		/// </returns>
		public string ChipNumber
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.chipNumber);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.ChipNumber() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Card validity starting date
		/// </summary>
		/// <returns>
		/// Card validity starting date as a string
		/// </returns>
		public string ValidFrom
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.validityDateBegin);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.ValidFrom() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}

		/// <summary>
		/// Card validity end date
		/// </summary>
		/// <returns>
		/// Card validity end date as a string
		/// </returns>
		public string ValidUntil
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.validityDateEnd);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.ValidUntil() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}
		
		/// <summary>
		/// Municipality where the card was issued 
		/// </summary>
		/// <returns>
		/// Municipality name as a string
		/// </returns>
		public string IssuingMunicipality
		{
			get {
		                try
		                {
		                        return UTF8ByteArrayToString(_IDData.municipality);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.IssuingMunicipality() failed: " + ex.Message);
		                        return String.Empty;
		                }
		        }
		}

		/// <summary>
		/// White cane for blind people
		/// </summary>
		/// <returns>
		/// True if person is blind and needs a white cane 
		/// </returns>
		public bool WhiteCane
		{
			get {
		                try
		                {
		                        // Any positive value counts as true. Zero or a negative value
		                        // counts as false.
		                        if (_IDData.whiteCane > 0)
		                                return true;
		                        else
		                                return false;
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.WhiteCane() failed: " + ex.Message);
		                        return false;
		                }
		        }
		}
		
		/// <summary>
		/// Yellow cane 
		/// </summary>
		/// <returns>
		/// True if person is partially-sighted or elderly and carries a yellow cane 
		/// </returns>
		public bool YellowCane
		{
			get {
		                try
		                {
		                        if (_IDData.yellowCane > 0)
		                                return true;
		                        else
		                                return false;
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.YellowCane() failed: " + ex.Message);
		                        return false;
		                }
		        }
		}
		
		/// <summary>
		/// Extended minority
		/// </summary>
		/// <returns>
		/// True if rights of card holder are extended to minors
		/// </returns>
		public bool ExtendedMinority
		{
			get {
		                try
		                {
		                        if (_IDData.extendedMinority > 0)
		                                return true;
		                        else
		                                return false;
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.ExtendedMinority() failed: " + ex.Message);
		                        return false;
		                }
		        }
		}
		
		/// <summary>
		/// Card holder Street
		/// </summary>
		/// <returns>
		/// Card holder street as a string
		/// </returns>
		public string Street 
		{
			get 
		        {
                                try
                                {
                                        return UTF8ByteArrayToString(_AddressData.street);
                                }
                                catch (Exception ex)
                                {
                                        Debug.LogDebugInfo("EidCard.Street() failed: " + ex.Message);
                                        return String.Empty;
                                }
			}
		}
		
		/// <summary>
		/// Card holder Street number
		/// </summary>
		/// <returns>
		/// Card holder street number as a string
		/// </returns>
		public string StreetNumber 
		{
			get 
		        {
                                try
                                {
                                        return UTF8ByteArrayToString(_AddressData.streetNumber);
                                }
                                catch (Exception ex)
                                {
                                        Debug.LogDebugInfo("EidCard.StreetNumber() failed: " + ex.Message);
                                        return String.Empty;
                                }
			}
		}

		/// <summary>
		/// Card holder Box Number
		/// </summary>
		/// <returns>
		/// Card holder Box number as a string
		/// </returns>
		public string BoxNumber
		{
			get 
		        {
                                try
                                {
                                        return UTF8ByteArrayToString(_AddressData.boxNumber);
                                }
                                catch (Exception ex)
                                {
                                        Debug.LogDebugInfo("EidCard.BoxNumber() failed: " + ex.Message);
                                        return String.Empty;
                                }
			}
		}
		
		/// <summary>
		/// Card holder Postal Code
		/// </summary>
		/// <returns>
		/// Card holder Postal Code as a string
		/// </returns>
		public string PostalCode
		{
			get 
		        {
                                try
                                {
                                        return UTF8ByteArrayToString(_AddressData.zip);
                                }
                                catch (Exception ex)
                                {
                                        Debug.LogDebugInfo("EidCard.PostalCode() failed: " + ex.Message);
                                        return String.Empty;
                                }
			}
		}

		/// <summary>
		/// Card holder Municipality
		/// </summary>
		/// <returns>
		/// Municipality of Card holder as a string
		/// </returns>
		public string Municipality
		{
			get 
		        {
                                try
                                {
                                        return UTF8ByteArrayToString(_AddressData.municipality);
                                }
                                catch (Exception ex)
                                {
                                        Debug.LogDebugInfo("EidCard.Municipality() failed: " + ex.Message);
                                        return String.Empty;
                                }
			}
		}
		
		/// <summary>
		/// Card holder Country
		/// </summary>
		/// <returns>
		/// Card holder Country as a string
		/// </returns>
		public string Country
		{
		        get
		        {
		                try
		                {
		                        return UTF8ByteArrayToString(_AddressData.country);
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Country() failed: " + ex.Message);
		                        return String.Empty;
		                }
			}
		}
		
		/// <summary>
		/// Certificates contained in the eID card filtered on non-empty certificates
		/// </summary>
		/// <returns>
		/// An ArrayList containing all returned Certificates 
		/// </returns>
		public ArrayList Certificates
		{
		        get
		        {
		                try
		                {
		                        ArrayList ret = new ArrayList();
		                        // Loops up to the count reported by the library, not up to the
		                        // array length. If the count is larger than the array, indexing
		                        // throws and the whole property returns null.
		                        for (int i = 0; i < _CertifCheck.certificatesLength; i++ )
		                        {
		                                // Slots with a zero length are empty certificate slots and
		                                // are skipped, so list positions do not match slot
		                                // indices.
		                                if (_CertifCheck.certificates[i].certifLength > 0)
		                                {
		                                        try
		                                        {
								CertificateWithStatus certWithStatus = new CertificateWithStatus();
								certWithStatus.certificate = new X509Certificate(_CertifCheck.certificates[i].certif);
								certWithStatus.status = CertStatusCodeToString((int)_CertifCheck.certificates[i].certifStatus);
								ret.Add(certWithStatus);
		                                        }
		                                        catch
		                                        {
		                                        }
		                                }
		                        }
		                        return ret;
		                }
		                catch (Exception ex)
		                {
		                        Debug.LogDebugInfo("EidCard.Certificates() failed: " + ex.Message);
		                        // Returns null rather than an empty list on failure, so callers
		                        // must check for both.
		                        return null;
		                }
		        }
		}
		#endregion
		#region Utility functions
		/// <summary>
		/// Mapping function between the certificate status code and a readable string
		/// </summary>
		/// <returns>
		/// Readable description corresponding to a certificate status code
		/// </returns>
		private string CertStatusCodeToString(int certificateStatus)
		{
			// Codes 0 to 34 each have their own text, and any other code falls back to "Unknown".
			// Each text goes through Catalog so it is shown translated.
			string Status  = Catalog.GetString("Unknown");
			switch (certificateStatus)
			{
		        	case 0:
		        		Status  = Catalog.GetString("Valid");
		        		break;
		        	case 1:
		        		Status  = Catalog.GetString("Not validated");
		        		break;
		        	case 2:
						Status  = Catalog.GetString("Unable to get issuer certificate");
		        		break;
		        	case 3:
						Status  = Catalog.GetString("Unable to get certificate CRL");
		        		break;
		       		case 4:
						Status  = Catalog.GetString("Unable to decrypt certificate's signature");
		        		break;
		        	case 5:
						Status  = Catalog.GetString("Unable to decrypt CRL's signature");
		        		break;
		        	case 6:
						Status  = Catalog.GetString("Unable to decode issuer public key");
		        		break;
		        	case 7:
						Status  = Catalog.GetString("Certificate signature failure");
		        		break;
		        	case 8:
						Status  = Catalog.GetString("CRL signature failure");
		        		break;
		        	case 9:
						Status  = Catalog.GetString("Certificate is not yet valid");
		        		break;
		        	// Cases 10 and 11 are listed out of order. Case order does not affect the
		        	// result.
		        	case 11:
						Status  = Catalog.GetString("CRL is not yet valid");
		        		break;
		        	case 10:
						Status  = Catalog.GetString("Certificate has expired");
		        		break;
		        	case 12:
						Status  = Catalog.GetString("CRL has expired");
		        		break;
		        	case 13:
						Status  = Catalog.GetString("Format error in certificate's notBefore field");
		        		break;
		        	case 14:
						Status  = Catalog.GetString("Format error in certificate's notAfter field");
		        		break;
		        	case 15:
						Status  = Catalog.GetString("Format error in CRL's lastUpdate field");
		        		break;
		        	case 16:
						Status  = Catalog.GetString("Format error in CRL's nextUpdate field");
		        		break;
		        	case 17:
						Status  = Catalog.GetString("Out of memory");
		        		break;
		        	case 18:
						Status  = Catalog.GetString("Self signed certificate");
		        		break;
		        	case 19:
						Status  = Catalog.GetString("Self signed certificate in certificate chain");
		        		break;
		        	case 20:
						Status  = Catalog.GetString("Unable to get local issuer certificate");
		        		break;
		        	case 21:
						Status  = Catalog.GetString("Unable to verify the first certificate");
		        		break;
		        	case 22:
						Status  = Catalog.GetString("Certificate chain too long");
		        		break;
		        	case 23:
						Status  = Catalog.GetString("Certificate revoked");
		        		break;
		        	case 24:
						Status  = Catalog.GetString("Invalid CA certificate");
		        		break;
		        	case 25:
						Status  = Catalog.GetString("Path length constraint exceeded");
		        		break;
		        	case 26:
						Status  = Catalog.GetString("Unsupported certificate purpose");
		        		break;
		        	case 27:
						Status  = Catalog.GetString("Certificate not trusted");
		        		break;
		        	case 28:
						Status  = Catalog.GetString("Certificate rejected");
		        		break;
		        	case 29:
						Status  = Catalog.GetString("Subject issuer mismatch");
		        		break;
		        	case 30:
						Status  = Catalog.GetString("Authority and subject key identifier mismatch");
		        		break;
		        	case 31:
						Status  = Catalog.GetString("Authority and issuer serial number mismatch");
		        		break;
		        	case 32:
						Status  = Catalog.GetString("Key usage does not include certificate signing");
		        		break;
		        	case 33:
						Status  = Catalog.GetString("Unable to get CRL issuer certificate");
		        		break;
		        	case 34:
						Status  = Catalog.GetString("Unhandled critical extension");
		        		break;
		        	default:
						Status  = Catalog.GetString("Unknown");
		        		break;
			}
			return Status;
		}
		
		/// <summary>
		/// Convert an UF8-encoded byte array into a CLI string
		/// </summary>
		/// <returns>
		/// UNICODE string up to the first null character
		/// </returns>
		private string UTF8ByteArrayToString(byte[] characters)
		{
			// Find the position of the first null character
		    int firstNullPos = 0;
		    // Scans up to the first zero byte. If the field has no zero terminator the index runs
		    // past the end and throws IndexOutOfRangeException, which each property catches and
		    // turns into an empty string.
		    for (; characters[firstNullPos] != 0; firstNullPos++);
		    
		    // Convert UTF8 byte [] to string (removing the null and all subsequent characters)
		    // Decodes only the bytes before the terminator. For example, bytes 'A','n',0,'x' give
		    // "An". A leading zero gives an empty string.
		    return System.Text.Encoding.UTF8.GetString(characters, 0, firstNullPos);
		}
		#endregion
	}
}
