/*
 * Keeps TripSqlParameter objects in a list in the order they were added, and every
 * DbParameterCollection member maps straight onto that list. Adding or setting an object of
 * another type fails at the cast. Name lookups compare ParameterName by exact string equality and
 * take the first match, and indexes follow the list as items are inserted or removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// The parameters of a TripSqlCommand, in the order they are replaced.
	/// </summary>
	public sealed class TripSqlParameterCollection : DbParameterCollection
	{
		private List<TripSqlParameter> m_list = new List<TripSqlParameter>();

		public override int Count { get { return m_list.Count; } }
		public override bool IsFixedSize { get { return false; } }
		public override bool IsReadOnly { get { return false; } }
		public override bool IsSynchronized { get { return false; } }
		public override object SyncRoot { get { return ((ICollection)m_list).SyncRoot; } }

		public override int Add(object value)
		{
			// Returns the new item's index, which is the count before the add.
			m_list.Add((TripSqlParameter)value);
			return m_list.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
				Add(value);
		}

		public override void Clear()
		{
			m_list.Clear();
		}

		public override bool Contains(object value)
		{
			return IndexOf(value) >= 0;
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)m_list).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return m_list.GetEnumerator();
		}

		public override int IndexOf(object value)
		{
			// The as cast turns an object of another type into a lookup for null instead of
			// throwing.
			return m_list.IndexOf(value as TripSqlParameter);
		}

		public override int IndexOf(string parameterName)
		{
			// Exact, case-sensitive match on the whole name, so "@p1_" does not find "p1"; returns
			// -1 when absent.
			return m_list.FindIndex(p => p.ParameterName == parameterName);
		}

		public override void Insert(int index, object value)
		{
			m_list.Insert(index, (TripSqlParameter)value);
		}

		public override void Remove(object value)
		{
			m_list.Remove((TripSqlParameter)value);
		}

		public override void RemoveAt(int index)
		{
			m_list.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			// A missing name gives index -1, which List.RemoveAt rejects with
			// ArgumentOutOfRangeException.
			RemoveAt(IndexOf(parameterName));
		}

		protected override DbParameter GetParameter(int index)
		{
			return m_list[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			// A missing name gives index -1, and the list indexer throws for it.
			return m_list[IndexOf(parameterName)];
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			m_list[index] = (TripSqlParameter)value;
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			// A missing name gives index -1, so the value is not added.
			SetParameter(IndexOf(parameterName), value);
		}
	}
}
