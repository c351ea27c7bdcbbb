/*
 * Sends TRIP SQL requests through a Toolkit. Each request fills a FilterData with a filter name,
 * arguments and tdb_options 36, passes it to TdbExport, and wraps the same FilterData in a
 * TripSqlResult. FetchKey keeps the key of a delay-loaded value and, on demand, fetches it with
 * GetObject and decodes it by its TripSqlType.
 */
using System;
using System.Text;

using Bramezo.Trip.Net;
using Bramezo.Trip.Ado.Sql;
using Bramezo.Trip.Ado;

namespace Bramezo.Trip.Sqlengine.Api
{
	class TripSqlApi
	{
		Toolkit m_api; // Toolkit API object
		int m_blockSize; // The block size, i.e. max rows in fetch

		public TripSqlApi(TripSqlConnection conn, Toolkit api)
		{
			m_api = api;
			// The block size is read once here and later used as the default row limit for
			// ExecSQL.
			m_blockSize = conn.GetBlockSize();
		}

		public TripSqlResult ExecSQL(string strSql)
		{
			return ExecSQL(strSql, m_blockSize, 0);
		}

		public TripSqlResult ExecSQL(string strSql, int nMaxRows)
		{
			return ExecSQL(strSql, nMaxRows, 0);
		}

		public TripSqlResult ExecSQL(string strSql, int nMaxRows, int nBlockNo)
		{
			FilterData fd = new FilterData();
			fd.filter_arguments = strSql;
			// arg_length counts characters, not encoded bytes.
			fd.arg_length = fd.filter_arguments.Length;
			fd.filter_options = nMaxRows;
			// A negative block number is clamped, so -3 becomes 0.
			fd.blockno = nBlockNo > 0 ? nBlockNo : 0;
			fd.tdb_options = 36;
			fd.filter_name = "execsql";

			m_api.TdbExport(fd);

			return TripSqlResult.CreateInstance(m_api, fd);
		}
		public TripSqlResult GetObject(String strFetchKey)
		{
			char EOLChar = '\0';

			FilterData fd = new FilterData();
			// The argument ends with a newline and a NUL, and arg_length counts both; for key "K1"
			// the argument is "FETCHKEY=K1\n\0", which is 13 characters.
			fd.filter_arguments = "FETCHKEY=" + strFetchKey + "\n" + EOLChar;
			fd.arg_length = fd.filter_arguments.Length;
			fd.filter_name = "sqlgetobject";
			fd.tdb_options = 36;
			fd.filter_options = 1;

			m_api.TdbExport(fd);

			return TripSqlResult.CreateInstance(m_api, fd, true);
		}

		public TripSqlResult GetTableDescription(String strTable)
		{
			char EOLChar = '\0';

			FilterData fd = new FilterData();
			fd.filter_arguments = "TABLENAME=" + strTable + "\n" + EOLChar;
			fd.arg_length = fd.filter_arguments.Length;
			fd.tdb_options = 36;
			fd.filter_name = "sqlgettabledesc";

			m_api.TdbExport(fd);

			return TripSqlResult.CreateInstance(m_api, fd);
		}

		public String GetEncoding()
		{
			FilterData fdata = new FilterData();
			String enc;

			if (m_api.UseUnicode)
				enc = "UTF-8";
			else
				enc = "Windows-1252";

			fdata.tdb_options = 36;
			fdata.filter_name = "sqlgetencoding";

			int status = m_api.TdbExport(fdata);
			try
			{
				// Only an odd status replaces the default; for example, status 3 uses the returned
				// buffer, while status 2 keeps "UTF-8" or "Windows-1252".
				if ((status & 1) == 1)
				{
					enc = TripAdoConvert.ToString(m_api.GetEncoding(), fdata.buffer, 0, fdata.buffer_length);
				}
			}
			catch (Exception)
			{
				//Never mind an exception; the default encoding is used.
			}
			return enc;
		}
	}

	class FetchKey
	{
		String m_key;
		TripSqlType m_type;
		String m_encoding;

		internal FetchKey(String key, TripSqlType type, String enc)
		{
			m_key = key;
			m_type = type;
			// Null becomes "", so the m_encoding.Equals call in GetValue cannot fail on null.
			m_encoding = enc == null ? "" : enc;
		}

		public String Key { get { return m_key; } }
		public TripSqlType Type { get { return m_type; } }

		public Object GetValue(TripSqlConnection conn)
		{
			TripSqlApi api = conn.Api;
			TripSqlResult result = api.GetObject(Key);

			if (!result.Succeeded)
			{
				throw new TripAdoException("Unable to fetch object " + m_key + ". " + result.ReturnMsg);
			}
			else if (!result.IsDataObject)
			{
				throw new TripAdoException("Unexpected result from GETOBJECT request: not an object.");
			}
			else
			{
				if (m_type == TripSqlType.LongVarBinary)
				{
					Encoding enc = conn.GetEncoding();
					// The returned bytes are Base64 text, so they are decoded to characters with
					// the connection encoding and then Base64-decoded into the resulting byte[].
					var tmparr = enc.GetChars(result.DataObject);
					return Convert.FromBase64CharArray(tmparr, 0, tmparr.Length);
				}
				else if (m_type == TripSqlType.LongVarChar)
				{
					Encoding enc = conn.GetEncoding();
					// The comparison is case-sensitive; a Base64 payload is decoded twice, first
					// from Base64 and then from bytes to text with the same encoding.
					if (m_encoding.Equals("base64"))
					{
						var tmparr = enc.GetChars(result.DataObject);
						var tmpbuf = Convert.FromBase64CharArray(tmparr, 0, tmparr.Length);
						return new String(enc.GetChars(tmpbuf));
					}
					return new String(enc.GetChars(result.DataObject));
				}
				else
				{
					throw new TripAdoException("Unsupported type for delay-loaded objects (" + m_type.ToString() + ")");
				}
			}
		}
	}
}
