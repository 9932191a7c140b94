/*
 * Wraps pcsc-lite. Initialize opens one context and lists the readers. GetStatus polls a single
 * reader without waiting and classifies its card by ATR. A background thread on a second context
 * blocks in SCardGetStatusChange and raises statusChangedEvent when a card is inserted or removed,
 * or when the reader list changes. Only Initialize and ReadersPresent refresh `_readers`, so the
 * index given to GetStatus refers to the last list read. Monitoring starts only after a successful
 * Initialize. The event is raised on the monitor thread, not the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace eIDConfig.PCSCLite
{
	public enum CardReaderStatus
	{
		NoCardPresent,
		OtherCardPresent,
		EidCardPresent
	}

	/// <summary>
	/// The smart card readers seen through pcsc-lite, the card each one holds, and a background
	/// thread that reports insertions, removals and readers that come or go.
	/// </summary>
	public class CardReader
	{
		public delegate void StatusChangedEventHandler ();
		public event StatusChangedEventHandler statusChangedEvent;

		private const long SCARD_S_SUCCESS = 0;
		/// <summary>
		/// pcsc-lite's LONG is 64 bits here, so this code arrives as a positive value and compares
		/// equal as written.
		/// </summary>
		private const long SCARD_E_CANCELLED = 0x80100002;
		private const uint SCARD_SCOPE_SYSTEM = 2;
		private const ulong SCARD_STATE_UNAWARE = 0;
		private const ulong SCARD_STATE_EMPTY = 0x10;
		private const ulong SCARD_STATE_PRESENT = 0x20;
		private const ulong INFINITE = 0xFFFFFFFF;
		/// <summary>
		/// The C# escapes yield the pseudo reader name `\\?PnP?\Notification`. Waiting on this name
		/// lets pcsc-lite report readers being added or removed.
		/// </summary>
		private const string PNP_NOTIFICATION = "\\\\?PnP?\\Notification";
		// Belgian eID ATRs (pcsc-tools' list): the 3B 98 family and the version 1.8 card.
		private static readonly Regex EID_ATR = new Regex ("^(3B98..40........0101AD13..|3B7F96000080318065B085040120120FFF829000)$");

		/// <summary>
		/// Mirrors pcsc-lite's reader state record. `cbAtr` tells how many of the 33 inline
		/// `rgbAtr` bytes are valid.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct SCARD_READERSTATE
		{
			[MarshalAs(UnmanagedType.LPStr)] public string szReader;
			public IntPtr pvUserData;
			public ulong dwCurrentState;
			public ulong dwEventState;
			public ulong cbAtr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] rgbAtr;
		}

		/// <summary>
		/// The library is loaded on the first call, so a missing library surfaces as
		/// DllNotFoundException. Initialize catches that exception.
		/// </summary>
		[DllImport("libpcsclite.so.1")]
		private static extern long SCardEstablishContext (ulong dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
		[DllImport("libpcsclite.so.1")]
		private static extern long SCardReleaseContext (IntPtr hContext);
		[DllImport("libpcsclite.so.1")]
		private static extern long SCardCancel (IntPtr hContext);
		/// <summary>
		/// A null buffer asks only for the required length. ListReaders relies on this for its two
		/// calls.
		/// </summary>
		[DllImport("libpcsclite.so.1")]
		private static extern long SCardListReaders (IntPtr hContext, IntPtr mszGroups, byte[] mszReaders, ref ulong pcchReaders);
		[DllImport("libpcsclite.so.1")]
		private static extern long SCardGetStatusChange (IntPtr hContext, ulong dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, ulong cReaders);

		private IntPtr _context = IntPtr.Zero;
		/// <summary>
		/// The monitor thread uses only this context, except for SCardCancel from
		/// StopCheckingForStatusChanges. `_context` stays free for the caller's thread while the
		/// monitor blocks.
		/// </summary>
		private IntPtr _monitorContext = IntPtr.Zero;
		private string[] _readers = new string[0];
		private Thread _monitorThread;
		/// <summary>
		/// Volatile so the monitor loop sees the stop flag that another thread writes.
		/// </summary>
		private volatile bool _monitoring;

		/// <summary>
		/// Connects to the PC/SC service; throws CardReaderException when it cannot be reached.
		/// </summary>
		public void Initialize ()
		{
			try {
				long rv = SCardEstablishContext (SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _context);
				if (rv != SCARD_S_SUCCESS) {
					// Reset to zero so GetStatus and ListReaders treat the reader as unconnected.
					// In that state ReadersPresent returns false instead of throwing.
					_context = IntPtr.Zero;
					throw new CardReaderException ("SCardEstablishContext() failed: 0x" + rv.ToString ("X"));
				}
			} catch (DllNotFoundException ex) {
				throw new CardReaderException ("libpcsclite is not installed: " + ex.Message);
			}
			// A snapshot of the reader list at connect time. The list becomes stale until
			// ReadersPresent is called.
			_readers = ListReaders (_context);
		}

		public int NumCardReaders {
			get { return _readers.Length; }
		}

		public bool ReadersPresent ()
		{
			// Re-reads the list on every call. With no context, or on any pcsc failure, the list
			// comes back empty and the method returns false.
			_readers = ListReaders (_context);
			return NumCardReaders > 0;
		}

		public CardReaderStatus GetStatus (int reader)
		{
			// `reader` must be a valid index into the last list read. This indexing runs before
			// the context check.
			SCARD_READERSTATE[] states = NewStates (new string[] { _readers[reader] });
			// A zero timeout returns at once. Because the state starts as UNAWARE, the reply
			// carries the reader's current flags. A failed call or a missing PRESENT flag both
			// count as no card.
			if (_context == IntPtr.Zero || SCardGetStatusChange (_context, 0, states, 1) != SCARD_S_SUCCESS
			    || (states[0].dwEventState & SCARD_STATE_PRESENT) == 0) {
				return CardReaderStatus.NoCardPresent;
			}
			// Turns the `cbAtr` used ATR bytes into uppercase hex with the dashes removed, for
			// example { 0x3B, 0x98 } becomes "3B98". The regex then matches against this whole
			// string.
			string atr = BitConverter.ToString (states[0].rgbAtr, 0, (int) states[0].cbAtr).Replace ("-", string.Empty);
			return EID_ATR.IsMatch (atr) ? CardReaderStatus.EidCardPresent : CardReaderStatus.OtherCardPresent;
		}

		public void StartCheckingForStatusChanges ()
		{
			// Does nothing before a successful Initialize and does not start a second thread.
			if (_context == IntPtr.Zero || _monitoring) {
				return;
			}
			// A separate context is needed because the thread blocks on it with an INFINITE
			// timeout. If this call fails, the method returns without monitoring and raises no
			// error.
			if (SCardEstablishContext (SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _monitorContext) != SCARD_S_SUCCESS) {
				return;
			}
			_monitoring = true;
			_monitorThread = new Thread (CheckForStatusChanges);
			// A background thread does not keep the process alive if Stop is never called.
			_monitorThread.IsBackground = true;
			_monitorThread.Start ();
		}

		public void StopCheckingForStatusChanges ()
		{
			if (!_monitoring) {
				return;
			}
			// The flag is cleared first so the woken loop exits. SCardCancel then ends the
			// blocking wait, the join waits for the thread, and only after that is the context
			// released. Releasing it earlier would remove it from under a call still in progress.
			_monitoring = false;
			SCardCancel (_monitorContext);
			_monitorThread.Join ();
			SCardReleaseContext (_monitorContext);
		}

		private void CheckForStatusChanges ()
		{
			// Each pass waits on every reader and on the PnP pseudo reader, starting from what the
			// previous pass saw; a card inserted or removed, or a reader list change, raises the event.
			SCARD_READERSTATE[] states = null;
			while (_monitoring) {
				// Rebuilds the watch list from the current readers with the PnP entry appended
				// last. The zero-timeout call fills dwEventState, so the first blocking wait
				// starts from the present state instead of from UNAWARE, which would return at
				// once.
				if (states == null) {
					List<string> names = new List<string> (ListReaders (_monitorContext));
					names.Add (PNP_NOTIFICATION);
					states = NewStates (names.ToArray ());
					SCardGetStatusChange (_monitorContext, 0, states, (ulong) states.Length);
				}
				for (int i = 0; i < states.Length; i++) {
					// Copying the last seen state into dwCurrentState makes the next call block
					// until some state differs from it.
					states[i].dwCurrentState = states[i].dwEventState;
				}
				long rv = SCardGetStatusChange (_monitorContext, INFINITE, states, (ulong) states.Length);
				if (!_monitoring || rv == SCARD_E_CANCELLED) {
					break;
				}
				// Any other failure waits one second and rebuilds the list, which covers a reader
				// vanishing or the service restarting.
				if (rv != SCARD_S_SUCCESS) {
					Thread.Sleep (1000);
					states = null;
					continue;
				}
				// The PnP entry is last. Only the upper 16 bits of its state are compared, so a
				// change in its low flags alone does not count.
				bool changed = states[states.Length - 1].dwEventState >> 16 != states[states.Length - 1].dwCurrentState >> 16;
				for (int i = 0; i < states.Length - 1; i++) {
					// For real readers only the EMPTY and PRESENT flags count. For example,
					// current 0x10 and event 0x20 XOR to 0x30, which overlaps the mask, so the
					// change counts. A change in other flags alone is ignored.
					changed |= ((states[i].dwEventState ^ states[i].dwCurrentState) & (SCARD_STATE_EMPTY | SCARD_STATE_PRESENT)) != 0;
				}
				if (changed) {
					// The list is rebuilt on the next pass so that new readers and the new card
					// state become the baseline. The event runs on this thread.
					states = null;
					if (statusChangedEvent != null) {
						statusChangedEvent ();
					}
				}
			}
		}

		/// <summary>
		/// Uses two calls: the first gets the length, the second fills the buffer. The result is a
		/// multi-string of names ended by NULs, for example "A\0B\0\0", which splits to { "A", "B"
		/// }. A zero context or any failed call yields an empty array.
		/// </summary>
		private static string[] ListReaders (IntPtr context)
		{
			ulong length = 0;
			if (context == IntPtr.Zero || SCardListReaders (context, IntPtr.Zero, null, ref length) != SCARD_S_SUCCESS) {
				return new string[0];
			}
			byte[] buffer = new byte[length];
			if (SCardListReaders (context, IntPtr.Zero, buffer, ref length) != SCARD_S_SUCCESS) {
				return new string[0];
			}
			return Encoding.UTF8.GetString (buffer, 0, (int) length).Split (new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static SCARD_READERSTATE[] NewStates (string[] readers)
		{
			// Each state starts as UNAWARE so the first SCardGetStatusChange reports at once. A
			// 33-byte rgbAtr gives the marshaller a buffer of the size the native struct expects.
			SCARD_READERSTATE[] states = new SCARD_READERSTATE[readers.Length];
			for (int i = 0; i < readers.Length; i++) {
				states[i].szReader = readers[i];
				states[i].dwCurrentState = SCARD_STATE_UNAWARE;
				states[i].rgbAtr = new byte[33];
			}
			return states;
		}
	}
}
