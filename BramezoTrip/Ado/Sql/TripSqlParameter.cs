/*
 * Implements an ADO.NET DbParameter that keeps two descriptions of its type, a DbType and a
 * TripSqlType. Each constructor sets one of them and infers the other through _inferTripType or
 * _inferDbType. Setting Value re-infers both from the runtime type of the new value. The helpers
 * throw SystemException for types they have no case for, so an unsupported value fails at
 * assignment.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Bramezo.Trip.Ado.Sql
{
	public sealed class TripSqlParameter : DbParameter
	{
		/// <summary>
		/// Starts at its zero value, DbType.AnsiString, which _inferTripType would also map to
		/// VarChar, so the parameterless constructor leaves a matching pair.
		/// </summary>
		DbType m_dbType;
		object m_value;
		TripSqlType m_tripType = TripSqlType.VarChar;
		ParameterDirection m_direction = ParameterDirection.Input;
		bool m_fNullable = true;
		string m_strParamName = "";
		string m_strSourceColumn = "";
		DataRowVersion m_sourceVersion = DataRowVersion.Current;
		/// <summary>
		/// Size stays 255 unless a constructor argument or the Size setter supplies another value.
		/// </summary>
		int m_nSize = 255;
		byte m_precision = 20;
		byte m_scale = 2;
		public TripSqlParameter()
		{
		}

		public TripSqlParameter(string parameterName, DbType type)
		{
			m_strParamName = parameterName;
			m_dbType = type;
			// The DbType is boxed, so _inferTripType takes its DbType branch; for example,
			// DbType.Int16 yields TripSqlType.Int.
			m_tripType = _inferTripType(m_dbType);
		}

		public TripSqlParameter(string parameterName, object value)
		{
			m_strParamName = parameterName;
			// Goes through the Value setter, so both types come from the value; a string gives
			// DbType.String and TripSqlType.VarChar.
			Value = value;
		}

		public TripSqlParameter(string parameterName, TripSqlType tripType, int size)
		{
			m_strParamName = parameterName;
			m_tripType = tripType;
			// The TripSqlType is boxed into _inferDbType's enum branch: Float gives Double, while
			// VarChar, LongVarChar and Null all fall through to String.
			m_dbType = _inferDbType(m_tripType);
			m_nSize = size;
		}

		public TripSqlParameter(string parameterName, TripSqlType tripType, int size, string sourceColumn)
		{
			m_strParamName = parameterName;
			m_tripType = tripType;
			m_dbType = _inferDbType(m_tripType);
			m_nSize = size;
			m_strSourceColumn = sourceColumn;
		}

		public TripSqlParameter(string parameterName, TripSqlType tripType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
		{
			m_strParamName = parameterName;
			m_tripType = tripType;
			m_nSize = size;
			m_direction = direction;
			m_fNullable = isNullable;
			m_precision = precision;
			m_scale = scale;
			m_strSourceColumn = sourceColumn;
			m_sourceVersion = sourceVersion;
			m_value = value;
			// Unlike the other constructors, the DbType is inferred from the value and tripType is
			// kept as given, so the two can disagree; a null value yields DbType.String whatever
			// tripType was passed.
			m_dbType = _inferDbType(value);
		}

		public override DbType DbType
		{
			get { return m_dbType; }
			set { m_dbType = value; }
		}

		public override ParameterDirection Direction
		{
			get { return m_direction; }
			set { m_direction = value; }
		}

		public override bool IsNullable
		{
			get { return m_fNullable; }
			set { m_fNullable = value; }
		}

		public override string ParameterName
		{
			get { return m_strParamName; }
			set { m_strParamName = value; }
		}

		public override void ResetDbType()
		{
		}

		public override int Size
		{
			get { return m_nSize; }
			set { m_nSize = value; }
		}

		public override string SourceColumn
		{
			get { return m_strSourceColumn; }
			set { m_strSourceColumn = value; }
		}

		public override bool SourceColumnNullMapping
		{
			// Shares m_fNullable with IsNullable, so setting either property changes the other.
			get { return m_fNullable; }
			set { m_fNullable = value; }
		}

		public override DataRowVersion SourceVersion
		{
			get { return m_sourceVersion; }
			set { m_sourceVersion = value; }
		}

		public override object Value
		{
			get { return m_value; }
			set
			{
				// The value is stored before inference, so it stays stored even if an inference
				// below throws; _inferDbType runs first, so a char value fails there although
				// _inferTripType would accept it.
				m_value = value;
				m_dbType = _inferDbType(value);
				m_tripType = _inferTripType(value);
			}
		}

		/// <summary>
		/// Accepts a DbType or a plain value; a DbType outside the listed cases, or a value of an
		/// unlisted type such as UInt32, throws. Booleans count as Int.
		/// </summary>
		TripSqlType _inferTripType(object value)
		{
			if (value == null)
				return TripSqlType.Null;

			if (value is DbType)
			{
				DbType dbtype = (DbType)value;
				switch (dbtype)
				{
					case DbType.SByte:
					case DbType.Byte:
					case DbType.Int16:
					case DbType.UInt16:
					case DbType.Int32:
					case DbType.Int64:
					case DbType.Boolean:
						return TripSqlType.Int;

					case DbType.DateTime:
						return TripSqlType.DateTime;

					case DbType.Date:
						return TripSqlType.Date;

					case DbType.Binary:
						return TripSqlType.LongVarBinary;

					case DbType.Decimal:
					case DbType.Single:
					case DbType.Double:
						return TripSqlType.Float;

					case DbType.Time:
						return TripSqlType.Time;

					case DbType.String:
					case DbType.AnsiString:
					case DbType.StringFixedLength:
					case DbType.AnsiStringFixedLength:
					case DbType.Guid:
						return TripSqlType.VarChar;

					default:
						throw new SystemException("Value is of a data type unknown to TRIP.");
				}
			}

			// Checked before the type-code switch because Guid has TypeCode.Object, which would
			// otherwise map to LongVarBinary.
			if (value is System.Guid)
				return TripSqlType.VarChar;

			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.DateTime:
					return TripSqlType.DateTime;

				// Any other non-primitive value, byte[] included, is treated as LongVarBinary.
				case TypeCode.Object:
					return TripSqlType.LongVarBinary;

				case TypeCode.DBNull:
					return TripSqlType.Null;

				case TypeCode.Boolean:
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.Int64:
					return TripSqlType.Int;
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return TripSqlType.Float;

				case TypeCode.Char:
				case TypeCode.String:
					return TripSqlType.VarChar;

				default:
					throw new SystemException("Value is of a data type unknown to TRIP.");
			}
		}
		/// <summary>
		/// Works like _inferTripType in the other direction: a boxed TripSqlType is mapped enum to
		/// enum, and any other value is mapped from the type code of its runtime type.
		/// </summary>
		DbType _inferDbType(object value)
		{
			// Both null and DBNull end up as DbType.String.
			if (value == null)
				return DbType.String;

			if (value is TripSqlType)
			{
				TripSqlType type = (TripSqlType)value;
				switch (type)
				{
					case TripSqlType.Date:
						return DbType.Date;

					case TripSqlType.DateTime:
						return DbType.DateTime;

					case TripSqlType.Float:
						return DbType.Double;

					case TripSqlType.Int:
						return DbType.Int32;

					case TripSqlType.LongVarBinary:
						return DbType.Binary;

					case TripSqlType.Time:
						return DbType.Time;

					default:
						return DbType.String;
				}
			}

			// Guid and byte[] are tested first because both have TypeCode.Object, which the switch
			// maps to DbType.Object.
			if (value is System.Guid)
				return DbType.Guid;

			if (value is byte[])
				return DbType.Binary;

			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Empty:
					throw new System.SystemException("Invalid data type.");

				case TypeCode.Object:
					return DbType.Object;

				case TypeCode.DBNull:
					return DbType.String;

				// Char, SByte and UInt16 are rejected here even though _inferTripType accepts
				// them; UInt32 and UInt64 are rejected by both helpers.
				case TypeCode.Char:
				case TypeCode.SByte:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
					throw new System.SystemException("Invalid data type.");

				case TypeCode.Boolean:
					return DbType.Boolean;
				case TypeCode.Byte:
					return DbType.Byte;
				case TypeCode.Int16:
					return DbType.Int16;
				case TypeCode.Int32:
					return DbType.Int32;
				case TypeCode.Int64:
					return DbType.Int64;
				case TypeCode.Single:
					return DbType.Single;
				case TypeCode.Double:
					return DbType.Double;
				case TypeCode.Decimal:
					return DbType.Decimal;
				case TypeCode.DateTime:
					return DbType.DateTime;
				case TypeCode.String:
					return DbType.String;

				default:
					throw new System.SystemException("Value is of an unknown data type.");
			}
		}
	}
}
