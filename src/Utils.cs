using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common
{
	/// <summary>
	/// Useful utility functions used throughout Access
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// From what I can tell, this enumerable returns a list of tuples - the old and new value for updated properties only in objects of the same type.
		/// </summary>
		public static IEnumerable<Tuple<string, object, object>> GetUpdatedValues<T>(T old, T current, string[] excludeProps = null)
		{
			// Both objects must be non-null, and reflection runs over the runtime type of old, so
			// current must expose the same public members or GetValue throws.
			if (old == null || current == null)
			{
				throw new ArgumentNullException();
			}

			var updatedProperties = new List<Tuple<string, object, object>>();

			// Only public instance properties are compared. An indexed property would throw here,
			// because no index arguments are passed.
			PropertyInfo[] properties = old.GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				CheckProperty(p.Name, p.PropertyType,
					p.GetValue(old, null), p.GetValue(current, null),
					excludeProps, updatedProperties);
			}

			// Public fields are compared after properties. A name that appears in both lists is
			// reported twice.
			FieldInfo[] fields = old.GetType().GetFields();
			foreach (FieldInfo p in fields)
			{
				CheckProperty(p.Name, p.FieldType,
					p.GetValue(old), p.GetValue(current),
					excludeProps, updatedProperties);
			}

			return updatedProperties;
		}

		private static void CheckProperty(string propName, Type propType, object oldValue, object currentValue, string[] excludeProps, List<Tuple<string, object, object>> updatedProps)
		{
			if (excludeProps != null)
			{
				// Matching is by exact, case-sensitive member name.
				if (excludeProps.Any(p => propName == p))
				{
					return;
				}
			}

			// This uses Equals, so reference-type members without an override count as changed
			// whenever they are different instances, even with identical contents.
			if (!ValuesEqual(currentValue, oldValue))
			{
				updatedProps.Add(new Tuple<string, object, object>(propName, oldValue, currentValue));
			}
		}

		private static bool ValuesEqual(object xValue, object yValue)
		{
			//X null
			if (xValue == null)
			{
				//If X is null and Y is not return false 
				// If both X and Y is null return true
				return yValue == null;
			}

			//X and Y is not null so Equals method will work.
			return (xValue.Equals(yValue));
		}
	}

	/// <summary>
	/// Generic membership comparer
	/// </summary>
	public class MembersComparer<T> : IEqualityComparer<T>
	{
		public bool Equals(T x, T y)
		{
			// Every member is compared through reflection on each call. Two instances are equal
			// when no public property or field differs; null equals only null.
			if (x == null || y == null)
			{
				return x == null && y == null;
			}
			return Utils.GetUpdatedValues(x, y).Count() == 0;
		}

		public int GetHashCode(T obj)
		{
			int result = 0;

			PropertyInfo[] properties = obj.GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				var value = p.GetValue(obj, null);
				if (value != null)
				{
					// XOR makes the order of members irrelevant, but two equal member values
					// cancel out. For example, hashes 5 and 5 give 0. Null members add nothing.
					result ^= value.GetHashCode();
				}
			}

			FieldInfo[] fields = obj.GetType().GetFields();
			foreach (FieldInfo p in fields)
			{
				var value = p.GetValue(obj);
				if (value != null)
				{
					result ^= value.GetHashCode();
				}
			}

			return result;
		}
	}
}
