using System;

// TRIP Storage Manager Toolkit
namespace Bramezo.Trip.Net {
	// Raised when the exchange with the TBAGENT process fails.
	public class TripNetException : Exception
	{
		public enum ExceptionType { PARSER_ERROR, COMMUNICATIONS_ERROR }

		public TripNetException(string message) : this(ExceptionType.COMMUNICATIONS_ERROR, message)
		{
		}

		public TripNetException(ExceptionType type, string message) : base(message)
		{
		}

		public TripNetException(ExceptionType type, string message, Exception inner) : base(message, inner)
		{
		}
	}
}
