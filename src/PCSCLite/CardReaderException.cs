using System;

namespace eIDConfig.PCSCLite
{
	/// <summary>
	/// Description of CardReaderException.
	/// </summary>
	public class CardReaderException : ApplicationException
	{
		/// <summary>
		/// Carries only a message. No error code or inner exception is kept.
		/// </summary>
		public CardReaderException(string message) : base(message)
		{
		}
	}
}
