using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Web.UI;

namespace Elrevia.Data.Web
{
	/// <summary>
	/// Reads and writes a public property of an object by its name.
	/// </summary>
	public static class DU
	{
		public static object GetPropertyValue( object o, string PropertyName ) {
			PropertyDescriptor pd = TypeDescriptor.GetProperties(o)[PropertyName];
			return pd == null ? null : pd.GetValue(o);
		}

		public static void SetPropertyValue( object o, string PropertyName, object value ) {
			PropertyDescriptor pd = TypeDescriptor.GetProperties(o)[PropertyName];
			if (pd != null)
				pd.SetValue(o, value);
		}
	}

	public static class ClassUtils
	{
		private const string DeltaPrefix = "DbxDelta";

		public static bool IsEmpty( string s ) {
			return s == null || s.Length == 0;
		}

		/// <summary>
		/// True for a whole number, the form a posted row number takes.
		/// </summary>
		public static bool IsNumber( string s ) {
			int i;
			return int.TryParse(s, out i);
		}

		/// <summary>
		/// True when there is no page, or the page is sited in a designer.
		/// </summary>
		public static bool IsDesignTime( Page page ) {
			return page == null || (page.Site != null && page.Site.DesignMode);
		}

		/// <summary>
		/// True when the post holds "DataMember:action", as SetNavigationControls writes it.
		/// </summary>
		public static bool PostCollectionHasValue( NameValueCollection postCollection, string DataMember, string action ) {
			return !IsEmpty(postCollection[DataMember + ":" + action]);
		}

		/// <summary>
		/// Posted text to a value of the type; empty text is null for any type but string.
		/// </summary>
		public static object ObjectFromString( Type type, string value ) {
			if (type == typeof(string) || type == typeof(object))
				return value;
			if (IsEmpty(value))
				return null;
			Type valueType = Nullable.GetUnderlyingType(type) ?? type;
			if (valueType.IsEnum)
				return Enum.Parse(valueType, value, true);
			return Convert.ChangeType(value, valueType);
		}

		/// <summary>
		/// Equal as values of the named type, null and empty alike. Values of a type that is not a simple
		/// value type are compared as text; text that is not a value of the type differs from any value.
		/// </summary>
		public static bool CompareObjects( object o1, object o2, string TypeName ) {
			string s1 = Convert.ToString(o1);
			string s2 = Convert.ToString(o2);
			if (IsEmpty(s1) || IsEmpty(s2))
				return IsEmpty(s1) && IsEmpty(s2);

			Type type = Type.GetType(TypeName);
			if (type != null && type != typeof(string) && typeof(IConvertible).IsAssignableFrom(Nullable.GetUnderlyingType(type) ?? type)) {
				try {
					return Equals(ObjectFromString(type, s1), ObjectFromString(type, s2));
				}
				catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) {
					return false;
				}
			}
			return s1 == s2;
		}

		/// <summary>
		/// The session key of a changed cell: Prefix + table + ":" + row + ":" + column. The original value
		/// and the current rows are what is kept under the key, not part of it.
		/// </summary>
		public static string GenKeyName( string Prefix, string TableName, int iRow, int iCol, string OrigValue, int[] CurrentRows ) {
			return Prefix + TableName + ":" + iRow + ":" + iCol;
		}

		/// <summary>
		/// Reads a key of the GenKeyName form back. A fourth part, such as the "dbxDelete" or "dbxInsert" of
		/// a row's key, is its type; a part that is missing or not a number gives -1.
		/// </summary>
		public static void GetRowColFromKey( string Key, out string TableName, out int iRow, out int iCol, out string KeyType ) {
			if (Key.StartsWith(DeltaPrefix))
				Key = Key.Substring(DeltaPrefix.Length);
			string[] parts = Key.Split(new char[] { ':' }, 4);
			TableName = parts[0];
			if (parts.Length < 2 || !int.TryParse(parts[1], out iRow))
				iRow = -1;
			if (parts.Length < 3 || !int.TryParse(parts[2], out iCol))
				iCol = -1;
			KeyType = parts.Length < 4 ? "" : parts[3];
		}

		/// <summary>
		/// The session key of a cached aggregate, one for each kind and for ignoring nulls or not.
		/// </summary>
		public static string GenKeyForAggregate( string DataMember, string ColumnName, bool ignoreNulls, string AggKind ) {
			return "_Aggs" + DataMember + ":" + ColumnName + ":" + AggKind + (ignoreNulls ? ":IgnoreNulls" : "");
		}
	}
}
