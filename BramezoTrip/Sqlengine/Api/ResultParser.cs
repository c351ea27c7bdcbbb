/*
 * Turns one TripSqlResult into one of several outcomes: a data-object marker, a fault, a success
 * message, a named property or a TripSqlResultSet. A constructor or Parse overload first resets
 * state with InitBlock and stores the input, then the parameterless Parse walks the XML payload
 * with XmlTextReader as a state machine. Start elements move the state deeper and read their
 * attributes, text nodes add to the current value, and end elements move the state back and set
 * ResultType. Metadata creates or reuses the result set, columns go in through FillColumn, cells
 * through FillCell, and each row is closed with FinishRow. The CommandBehavior can stop reading
 * early.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Xml;
using Bramezo.Trip.Ado;
using Bramezo.Trip.Ado.Sql;

namespace Bramezo.Trip.Sqlengine.Api {
	internal class ResultParser {
		/// <summary>
		/// m_type starts at RST_INVALID and changes only when Parse sees a data object, an empty
		/// response, the end of a top-level element, or an early stop.
		/// </summary>
		public enum EResultType { RST_INVALID = 0, RST_FAULT = 1, RST_SUCCESS = 2, RST_PROPERTY = 3, RST_RESULTSET = 4, RST_OBJECT = 5 }

		/// <summary>
		/// The states follow the XML nesting: ResultSet holds ResultSetMetaData (with
		/// ColumnMetaData) and ResultSetData (with Row, then Column, then P).
		/// </summary>
		private enum EParseState { FSM_NONE = 0, FSM_IN_SUCCESS, FSM_IN_FAULT, FSM_IN_PROPERTY, FSM_IN_RESULTSET, FSM_IN_RS_METADATA, FSM_IN_RS_METADATA_COLUMN, FSM_IN_RS_DATA, FSM_IN_RS_DATA_ROW, FSM_IN_RS_DATA_ROW_COLUMN, FSM_IN_RS_DATA_ROW_COLUMN_VALUE }

		/// <summary>
		/// Input for Parse; the two-argument Parse overloads set it, and the parameterless Parse
		/// throws while it is null.
		/// </summary>
		private TripSqlResult			m_sqlResult = null;
		private EResultType				m_type = EResultType.RST_INVALID;
		private string					m_sql = "";
		/// <summary>
		/// Set either for an empty response or at the end of a Fault element.
		/// </summary>
		private TripAdoException		m_fault = null;
		private string					m_strSuccessMsg = "";
		private TripSqlParameter		m_property = null;
		private	TripSqlResultSet		m_resultSet = null;
		/// <summary>
		/// Only SchemaOnly, KeyInfo and SingleRow change parsing; the third constructor leaves the
		/// Default from this initializer.
		/// </summary>
		private CommandBehavior	m_behavior = CommandBehavior.Default;
		/// <summary>
		/// Used only to turn base64-decoded bytes of LongVarChar cells back into text.
		/// </summary>
		private Encoding		m_enc;

		/// <summary>
		/// Parses at once, so any parse exception comes out of the constructor.
		/// </summary>
		public ResultParser(TripSqlConnection conn, string statement, TripSqlResult sqlResult, CommandBehavior behavior)
		{
			m_enc = conn.GetEncoding();
			m_behavior = behavior;
			Parse(statement, sqlResult);
		}

		/// <summary>
		/// The existing set is kept, so metadata later only updates its RowCount instead of
		/// building a new set.
		/// </summary>
		public ResultParser(TripSqlConnection conn, TripSqlResult sqlResult, TripSqlResultSet existingSet)
		{
			m_enc = conn.GetEncoding();
			m_behavior = CommandBehavior.Default;
			Parse(existingSet, sqlResult);
		}

		/// <summary>
		/// Creates an idle parser; a Parse overload that takes a TripSqlResult has to run before
		/// results mean anything.
		/// </summary>
		public ResultParser(TripSqlConnection conn)
		{
			m_enc = conn.GetEncoding();
			InitBlock();
		}

		/// <summary>
		/// Clears every outcome so one parser can be reused; m_behavior and m_enc are left as they
		/// are.
		/// </summary>
		private void InitBlock()
		{
			m_sqlResult = null;
			m_fault = null;
			m_sql = "";
			m_strSuccessMsg = "";
			m_resultSet = null;
			m_property = null;
			m_type = EResultType.RST_INVALID;
		}

		public EResultType ResultType { get { return m_type; } }

		public TripSqlResultSet ResultSet { get { return m_resultSet; } }

		public void Parse(TripSqlResultSet existingSet, TripSqlResult sqlResult)
		{
			InitBlock();
			m_sqlResult = sqlResult;
			m_sql = existingSet.Sql;
			// Assigned before parsing so the metadata branch sees a non-null set and reuses it.
			m_resultSet = existingSet;
			Parse();
		}

		public void Parse(string statement, TripSqlResult sqlResult)
		{
			InitBlock();
			m_sqlResult = sqlResult;
			m_sql = statement;
			Parse();
		}

		public void Parse()
		{
			if (m_sqlResult == null)
				throw new TripAdoException("No result data to parse.");

			// Data objects carry no XML to read, so only the type is recorded.
			if (m_sqlResult.IsDataObject) {
				m_type = EResultType.RST_OBJECT;
				return;
			}

			// A zero-size result is a fault; the engine's return message is used when there is
			// one, otherwise a generic text.
			if (m_sqlResult.Size == 0) {
				m_type = EResultType.RST_FAULT;

				if (m_sqlResult.ReturnMsg.Length > 0)
					m_fault = new TripAdoException("TRIPsql invocation error: " + m_sqlResult.ReturnMsg);
				else
					m_fault = new TripAdoException("Empty response from the TRIPsql Engine.");

				return;
			}

			MemoryStream	mstream = new MemoryStream(m_sqlResult.Xml);
			XmlTextReader	reader = new XmlTextReader(mstream);
			// With no resolver, external references in the XML are not fetched.
			reader.XmlResolver = null;

			// These locals carry attribute values from a start element to the later text and
			// end-element nodes that use them.
			EParseState		state = EParseState.FSM_NONE;
			string			attrVal = null;
			int				iFaultCode = 0;
			string			strFaultContext = "", strFaultSource = "", strFaultString = "";
			string			strPropName = "", strPropValue = "";
			string			colName = null, colLabel = null, tableName = null, encoding = null;
			string			strStmtType = "";
			int				rowCount = 0, columnCount = 0, dataSize = 0;
			int				curRowNum = 0;
			int				curCol = 0;
			bool			nullInd = false;
			bool			stop = false;
			int				effectiveColumnIndex = 0;

			// Ends at the end of the document, or at once when an early stop is set.
			while (!stop && reader.Read()) {
				switch (reader.NodeType) {
					case XmlNodeType.Element:
						// Top-level elements are recognised only in FSM_NONE; an empty element
						// produces no EndElement node, so the state moves only for elements with
						// content.
						if (state == EParseState.FSM_NONE && reader.Name.Equals("Success")) {
							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_SUCCESS;
						} else if (state == EParseState.FSM_NONE && reader.Name.Equals("Fault")) {
							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_FAULT;

							if (reader.HasAttributes) {
								if ((attrVal = reader.GetAttribute("faultCode")) != null) {
									// Int32.Parse throws on a faultCode that is not a whole
									// number.
									iFaultCode = Int32.Parse(attrVal);
								}
								if ((attrVal = reader.GetAttribute("faultSource")) != null) {
									strFaultSource = attrVal;
								}
								if ((attrVal = reader.GetAttribute("faultContext")) != null) {
									strFaultContext = attrVal;
								}
							}
						} else if (state == EParseState.FSM_NONE && reader.Name.Equals("property")) {
							// A property without a name attribute is skipped entirely.
							if ((strPropName = reader.GetAttribute("name")) != null) {
								if (!reader.IsEmptyElement)
									state = EParseState.FSM_IN_PROPERTY;
							}
						} else if (state == EParseState.FSM_NONE && reader.Name.Equals("ResultSet")) {
							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_RESULTSET;
						} else if (state == EParseState.FSM_IN_RESULTSET) {
							if (reader.Name.Equals("ResultSetMetaData")) {
								if (!reader.IsEmptyElement)
									state = EParseState.FSM_IN_RS_METADATA;

								if ((attrVal = reader.GetAttribute("statementType")) != null) {
									strStmtType = attrVal;
								}
								if ((attrVal = reader.GetAttribute("columnCount")) != null) {
									columnCount = Int32.Parse(attrVal);
								}
								if ((attrVal = reader.GetAttribute("rowCount")) != null) {
									rowCount = Int32.Parse(attrVal);
								}

								// A fresh set is built from statementType, the SQL text and the
								// two counts; a reused set only takes the new row count.
								if (m_resultSet == null) {
									m_resultSet = new TripSqlResultSet(m_sqlResult.Toolkit, strStmtType, m_sql, columnCount, rowCount);
								} else {
									m_resultSet.RowCount = rowCount;
								}
							}
							else if (reader.Name.Equals("ResultSetData")) {
								if (!reader.IsEmptyElement)
									state = EParseState.FSM_IN_RS_DATA;
							}
						} else if (state == EParseState.FSM_IN_RS_METADATA && reader.Name.Equals("ColumnMetaData")) {
							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_RS_METADATA_COLUMN;

							// XML IDs are 1-based, so ID="1" fills column 0; a missing ID makes
							// Int32.Parse throw.
							int i = Int32.Parse(reader.GetAttribute("ID")) - 1;
							colName = reader.GetAttribute("columnName");
							TripSqlType type = TripSqlType.Null;
							int maxLen = 255;
							bool nullable = true;
							bool primaryKey = false;
							colLabel = colName;
							tableName = "";

							if ((attrVal = reader.GetAttribute("columnLabel")) != null) {
								colLabel = attrVal;
							}
							// The match is exact and case-sensitive; a missing or unknown
							// columnType becomes VarChar, and NUMERIC maps to Float.
							if ((attrVal = reader.GetAttribute("columnType")) != null) {
								if (attrVal.Equals("INTEGER"))
									type = TripSqlType.Int;
								else if (attrVal.Equals("NUMERIC"))
									type = TripSqlType.Float;
								else if (attrVal.Equals("DATE"))
									type = TripSqlType.Date;
								else if (attrVal.Equals("TIME"))
									type = TripSqlType.Time;
								else if (attrVal.Equals("LONG VARCHAR"))
									type = TripSqlType.LongVarChar;
								else if (attrVal.Equals("LONG VARBINARY"))
									type = TripSqlType.LongVarBinary;
								else
									type = TripSqlType.VarChar;
							} else {
								type = TripSqlType.VarChar;
							}

							if ((attrVal = reader.GetAttribute("isNullable")) != null) {
								// Only the exact text "true" counts; "True" gives false.
								nullable = attrVal.Equals("true");
							} else {
								nullable = true;
							}

							if ((attrVal = reader.GetAttribute("maxLength")) != null) {
								maxLen = Int32.Parse(attrVal);
							}

							if ((attrVal = reader.GetAttribute("isPrimaryKey")) != null) {
								primaryKey = attrVal.Equals("true");
							} else {
								primaryKey = false;
							}

							if ((attrVal = reader.GetAttribute("tableName")) != null) {
								tableName = attrVal;
							}

							// Relies on ResultSetMetaData having been seen first, since that is
							// where m_resultSet is created.
							m_resultSet.FillColumn(i, tableName, colName, colLabel, type, maxLen, nullable, primaryKey);
						} else if (state == EParseState.FSM_IN_RS_DATA && reader.Name.Equals("Row")) {
							// rowNumber is 1-based and is reduced by one for every cell and
							// FinishRow call in this row.
							curRowNum = Int32.Parse(reader.GetAttribute("rowNumber"));

							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_RS_DATA_ROW;
						} else if (state == EParseState.FSM_IN_RS_DATA_ROW && reader.Name.Equals("Column")) {
							// Unlike the metadata flags, the null flag is trimmed and compared
							// ignoring case, and a datasize that fails to parse leaves 0.
							curCol = Int32.Parse(reader.GetAttribute("ID"));

							if ((attrVal = reader.GetAttribute("null")) != null) {
								nullInd = attrVal.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
							} else {
								nullInd = false;
							}

							dataSize = 0;
							if ((attrVal = reader.GetAttribute("datasize")) != null) {
								Int32.TryParse(attrVal, out dataSize);
							}

							string	attrFetchKey = reader.GetAttribute("fetchKey");

							encoding = reader.GetAttribute("encoding");

							// Counts P children of this column, so only the first one supplies the
							// value.
							effectiveColumnIndex = 0;

							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_RS_DATA_ROW_COLUMN;

							// Empty Column elements are filled here since no text will follow:
							// null gives DBNull, a fetchKey gives a FetchKey carrying the column
							// type and encoding, and anything else gives "". A null Column with
							// content still enters the column state, but its P text is skipped
							// below.
							if (nullInd) {
								// ColumnIndex is 0-based, ID in the XML is 1-based.
								m_resultSet.FillCell(curRowNum - 1, curCol - 1, DBNull.Value, dataSize, false);
							} else if (reader.IsEmptyElement && attrFetchKey != null) {
								FetchKey fk = new FetchKey(attrFetchKey, m_resultSet.GetColumnInfo(curCol-1).tripSqlType, encoding);
								m_resultSet.FillCell(curRowNum - 1, curCol - 1, fk, dataSize, false);
							} else if (reader.IsEmptyElement) {
								m_resultSet.FillCell(curRowNum - 1, curCol - 1, "", dataSize, false);
							}
						} else if (state == EParseState.FSM_IN_RS_DATA_ROW_COLUMN && reader.Name.Equals("P")) {
							// The state moves into the value only for a P with content.
							++effectiveColumnIndex;
							if (!reader.IsEmptyElement)
								state = EParseState.FSM_IN_RS_DATA_ROW_COLUMN_VALUE;
						}
						break;
					case XmlNodeType.EndElement:
						switch (state) {
							case EParseState.FSM_IN_FAULT:
								state = EParseState.FSM_NONE;
								m_type = EResultType.RST_FAULT;
								// Built from the fault attributes plus all text gathered inside
								// the Fault element.
								m_fault = new TripSqlException(iFaultCode, strFaultContext, strFaultSource, strFaultString);
								break;
							case EParseState.FSM_IN_SUCCESS:
								state = EParseState.FSM_NONE;
								m_type = EResultType.RST_SUCCESS;
								break;
							case EParseState.FSM_IN_PROPERTY:
								state = EParseState.FSM_NONE;
								m_type = EResultType.RST_PROPERTY;
								m_property = new TripSqlParameter(strPropName, strPropValue);
								break;
							case EParseState.FSM_IN_RESULTSET:
								state = EParseState.FSM_NONE;
								m_type = EResultType.RST_RESULTSET;
								break;
							case EParseState.FSM_IN_RS_METADATA_COLUMN:
								// Remain in the same state or back to the old one.
								if (reader.Name.Equals("ResultSetMetaData")) {
									state = EParseState.FSM_IN_RESULTSET;
								} else {
									state = EParseState.FSM_IN_RS_METADATA;
								}
								break;
							case EParseState.FSM_IN_RS_METADATA:
								// With SchemaOnly or KeyInfo, reading stops right after the
								// metadata, so no rows are filled.
								if (m_behavior == CommandBehavior.SchemaOnly || m_behavior == CommandBehavior.KeyInfo)
									stop = true;

								state = EParseState.FSM_IN_RESULTSET;
								break;
							case EParseState.FSM_IN_RS_DATA:
								state = EParseState.FSM_IN_RESULTSET;
								break;
							// The check is on rowNumber 1, not on how many rows were read, so
							// SingleRow stops after the row numbered 1.
							case EParseState.FSM_IN_RS_DATA_ROW:
								// Per-row cleanup.
								m_resultSet.FinishRow(curRowNum - 1);
								if (m_behavior == CommandBehavior.SingleRow && curRowNum == 1)
									stop = true;

								state = EParseState.FSM_IN_RS_DATA;
								break;
							// Runs at each Column end: a base64 string cell becomes a byte array
							// for LongVarBinary, or bytes decoded through m_enc for LongVarChar.
							// Other types are stored again unchanged, and the existing data size
							// is kept. Empty Column elements never reach this state, so they are
							// not decoded here.
							case EParseState.FSM_IN_RS_DATA_ROW_COLUMN:
								// Check if the previous column has to be decoded.
								if (encoding != null && encoding.Equals("base64")) {
									object	cell = m_resultSet[curRowNum - 1, curCol - 1];
									if (cell != null && cell is string) {
										switch (m_resultSet.GetColumnInfo(curCol - 1).tripSqlType) {
											case TripSqlType.LongVarBinary:
												cell = Convert.FromBase64String((string) cell);
												break;
											case TripSqlType.LongVarChar:
												byte[]	bin = Convert.FromBase64String((string) cell);
												cell = new string(m_enc.GetChars(bin));
												break;
										}
										m_resultSet.FillCell(curRowNum - 1, curCol - 1, cell, m_resultSet.GetDataSize(curRowNum -1, curCol - 1), false);
									}
								}

								if (reader.Name.Equals("Row"))
									state = EParseState.FSM_IN_RS_DATA;
								else
									state = EParseState.FSM_IN_RS_DATA_ROW;
								break;
							case EParseState.FSM_IN_RS_DATA_ROW_COLUMN_VALUE:
								state = EParseState.FSM_IN_RS_DATA_ROW_COLUMN;
								break;
						}
						break;
					// Text is appended, so a value split over several text nodes adds up.
					case XmlNodeType.Text:
						switch (state) {
							case EParseState.FSM_IN_FAULT:
								strFaultString += reader.Value;
								break;
							case EParseState.FSM_IN_SUCCESS:
								m_strSuccessMsg += reader.Value;
								break;
							case EParseState.FSM_IN_PROPERTY:
								strPropValue += reader.Value;
								break;
							case EParseState.FSM_IN_RS_DATA_ROW_COLUMN:
								// Whitespace-only text, such as indentation around P elements, is
								// ignored so it cannot overwrite a filled cell.
								if (reader.Value.Trim().Length > 0) {
									m_resultSet.FillCell(curRowNum - 1, curCol - 1, reader.Value, dataSize, true);
								}
								break;
							case EParseState.FSM_IN_RS_DATA_ROW_COLUMN_VALUE:
								// Writes only the first P's text, and nothing for a cell flagged
								// null.
								if (!nullInd && 1 == effectiveColumnIndex) {
									m_resultSet.FillCell(curRowNum - 1, curCol - 1, reader.Value, dataSize, true);
								}
								break;
						}
						break;
				}
			}

			// Reading stopped early (SchemaOnly, KeyInfo or SingleRow) inside the result set, whose
			// closing tag is then never reached.
			if (stop)
				m_type = EResultType.RST_RESULTSET;
		}
	}
}
