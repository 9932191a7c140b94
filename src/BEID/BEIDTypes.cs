/*
 * Declares libbeid's numeric return codes and the sequential structures that P/Invoke copies to
 * and from libbeid, plus a holder that pairs a certificate with a status string. Every ByValArray
 * field is stored inline with exactly SizeConst bytes or elements, so each size fixes the offset
 * of every field after it. Changing, adding or reordering a field therefore shifts the native
 * layout that libbeid reads and writes. The `long` and `short` fields carry the C widths named in
 * the note above the structures.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace eIDConfig.BEID
{
	/// <summary>
	/// General return codes of libbeid, as found in BEID_Status.general.
	/// </summary>
	public enum EidErrorCode
	{
		/// <summary>
		/// OK is 0 and each later name is one more than the name before it, so E_SYSTEM is 1,
		/// E_PCSC is 2 and E_CARD is 3. The order of the names fixes the numbers, so inserting or
		/// moving a name changes the value of every name after it.
		/// </summary>
		OK = 0, E_SYSTEM, E_PCSC, E_CARD, E_BAD_PARAM, E_INTERNAL, E_INVALID_HANDLE,
		E_INSUFFICIENT_BUFFER, E_COMM_ERROR, E_TIMEOUT, E_UNKNOWN_CARD, E_KEYPAD_CANCELLED,
		E_KEYPAD_TIMEOUT, E_KEYPAD_PIN_MISMATCH, E_KEYPAD_MSG_TOO_LONG, E_INVALID_PIN_LENGTH,
		E_VERIFICATION, E_NOT_INITIALIZED, E_UNKNOWN, E_UNSUPPORTED_FUNCTION, E_INCORRECT_VERSION,
		E_INVALID_ROOT_CERT, E_VALIDATION
	}

	/// <summary>
	/// A certificate read from the card with its readable validation status.
	/// </summary>
	public class CertificateWithStatus
	{
		public X509Certificate certificate;
		public string status;
	}

	// The structures below follow libbeid's C layout (64-bit Linux: C long is 8 bytes, BOOL is a short).
	[StructLayout(LayoutKind.Sequential)]
	public struct BEID_Status
	{
		/// <summary>
		/// `general` holds an EidErrorCode value. `system` and `pcsc` hold the underlying error
		/// numbers.
		/// </summary>
		public long general;
		public long system;
		public long pcsc;
		/// <summary>
		/// Holds two status bytes of the card, stored inline in the structure.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] cardSW;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] rfu;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BEID_ID_Data
	{
		public short version;
		/// <summary>
		/// Each text field is a fixed inline byte buffer of SizeConst bytes. Its length is part of
		/// the layout, not a limit that the code checks.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] public byte[] cardNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] chipNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] public byte[] validityDateBegin;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] public byte[] validityDateEnd;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] public byte[] municipality;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public byte[] nationalNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 111)] public byte[] name;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)] public byte[] firstName1;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)] public byte[] firstName2;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] firstName3;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] nationality;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] public byte[] birthLocation;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] public byte[] birthDate;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] sex;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)] public byte[] nobleCondition;
		/// <summary>
		/// Sequential layout aligns this 8-byte field after the odd-sized byte buffers, so the
		/// marshaller inserts padding before it, as a C compiler does.
		/// </summary>
		public long documentType;
		public short whiteCane;
		public short yellowCane;
		public short extendedMinority;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] hashPhoto;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] rfu;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BEID_Address_Data
	{
		public short version;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)] public byte[] street;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] public byte[] streetNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public byte[] boxNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public byte[] zip;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)] public byte[] municipality;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public byte[] country;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] rfu;
	}

	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct BEID_Bytes
	{
		/// <summary>
		/// A raw pointer to native memory, with `length` counting its bytes. The pointer makes the
		/// struct unsafe, so code using it must be compiled with unsafe code allowed.
		/// </summary>
		public byte* data;
		public ulong length;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] rfu;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BEID_Certif
	{
		/// <summary>
		/// The certificate occupies a 2048-byte inline buffer. Only the first certifLength bytes of
		/// it hold data.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)] public byte[] certif;
		public long certifLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 257)] public byte[] certifLabel;
		public long certifStatus;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] rfu;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BEID_Certif_Check
	{
		public long usedPolicy;
		/// <summary>
		/// Ten BEID_Certif records are laid out inline, one after another. certificatesLength tells
		/// how many of them are filled.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public BEID_Certif[] certificates;
		public long certificatesLength;
		public long signatureCheck;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] rfu;
	}
}
