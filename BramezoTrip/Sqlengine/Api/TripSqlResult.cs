using Bramezo.Trip.Net;

namespace Bramezo.Trip.Sqlengine.Api
{
	/// <summary>
	/// The outcome of one TdbExport request to the TRIPsql engine: the status of the call and the
	/// returned buffer, which holds either the engine's XML reply or a fetched data object.
	/// </summary>
	class TripSqlResult
	{
		Toolkit m_api;
		FilterData m_fd;
		bool m_dataObject;
		int m_status;
		string m_returnMsg;

		private TripSqlResult(Toolkit api, FilterData fd, bool dataObject)
		{
			m_api = api;
			m_fd = fd;
			m_dataObject = dataObject;
			m_status = api.StatusCode;
			m_returnMsg = api.StatusText;
		}

		public static TripSqlResult CreateInstance(Toolkit api, FilterData fd)
		{
			return new TripSqlResult(api, fd, false);
		}

		public static TripSqlResult CreateInstance(Toolkit api, FilterData fd, bool dataObject)
		{
			return new TripSqlResult(api, fd, dataObject);
		}

		/// <summary>
		/// Odd status codes mean success.
		/// </summary>
		public bool Succeeded { get { return (m_status & 1) == 1; } }
		public string ReturnMsg { get { return m_returnMsg; } }
		public bool IsDataObject { get { return m_dataObject; } }
		public byte[] DataObject { get { return m_fd.buffer; } }
		public int Size { get { return m_fd.buffer_length; } }
		public byte[] Xml { get { return m_fd.buffer; } }
		public Toolkit Toolkit { get { return m_api; } }
	}
}
