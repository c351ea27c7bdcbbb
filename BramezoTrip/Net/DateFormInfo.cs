using System;
using System.Globalization;

// TRIP Storage Manager Toolkit
namespace Bramezo.Trip.Net {
	// Holds the date form of the session, as reported by the TBAGENT process.
	internal class DateFormInfo
	{
		private TripDateForm m_formatter;

		// Asks the session for its date form.
		public void Reformat(Toolkit tk)
		{
			string dateForm;
			int numValue;

			if ((tk.TdbSessionInfo(ESessionInfoType.SESSIONINFO_DATEFORM, out dateForm, out numValue) & 1) == 1)
				m_formatter = new TripDateForm(dateForm);
		}

		public TripDateForm GetFormatter(Toolkit tk)
		{
			if (m_formatter == null)
				Reformat(tk);
			return m_formatter;
		}
	}

	// Turns DATE and TIME text of the session into DateTime values, and back.
	internal class TripDateForm
	{
		private string[] m_patterns;

		public TripDateForm(string dateForm)
		{
			m_patterns = new string[] { dateForm, dateForm + " HH:mm:ss", "HH:mm:ss", "HH:mm" };
		}

		public DateTime ToDateTime(string text)
		{
			return DateTime.ParseExact(text.Trim(), m_patterns, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault);
		}

		// The session's text of a value: pattern 0 is the date, 1 date and time, 2 the time.
		public string ToText(DateTime value, int pattern)
		{
			return value.ToString(m_patterns[pattern], CultureInfo.InvariantCulture);
		}
	}
}
