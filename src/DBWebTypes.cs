using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Web.UI.WebControls;

namespace Elrevia.Data.Web
{
	public enum AggType
	{
		Avg,
		Sum,
		Count,
		Min,
		Max
	}

	public enum ErrorHtmlOption
	{
		Display,
		Alert
	}

	/// <summary>
	/// What the designer does to a bound control when a component is removed; 0 leaves the binding alone.
	/// </summary>
	public enum eRemoveBindingType
	{
		eRemove_Binding = 1,
		eClear_Property_Value = 2
	}

	public delegate void WebControlEvent( object sender, WebControlEventArgs e );

	public delegate void PostCollectionEvent( object sender, PostCollectionEventArgs e, ref bool skip );

	public delegate void OnScrollEvent( object sender, OnScrollEventArgs e );

	public delegate void OnErrorEvent( object sender, OnErrorEventArgs e );

	public class WebControlEventArgs : EventArgs
	{
		private readonly WebControl FControl;

		public WebControlEventArgs( WebControl control ) {
			FControl = control;
		}

		public WebControl Control {
			get {
				return FControl;
			}
		}
	}

	public class PostCollectionEventArgs : EventArgs
	{
		private readonly NameValueCollection FPostCollection;

		public PostCollectionEventArgs( NameValueCollection postCollection ) {
			FPostCollection = postCollection;
		}

		public NameValueCollection PostCollection {
			get {
				return FPostCollection;
			}
		}
	}

	public class OnScrollEventArgs : EventArgs
	{
		private readonly string FTableName;
		private readonly int FCurrentRow;
		private readonly int FPriorRow;

		public OnScrollEventArgs( string tableName, int currentRow, int priorRow ) {
			FTableName = tableName;
			FCurrentRow = currentRow;
			FPriorRow = priorRow;
		}

		public string TableName {
			get {
				return FTableName;
			}
		}

		public int CurrentRow {
			get {
				return FCurrentRow;
			}
		}

		public int PriorRow {
			get {
				return FPriorRow;
			}
		}
	}

	public class OnErrorEventArgs : EventArgs
	{
		private readonly Exception FException;
		private readonly ArrayList FErrors;
		private readonly ArrayList FWarnings;

		public OnErrorEventArgs( Exception exception, ArrayList errors, ArrayList warnings ) {
			FException = exception;
			FErrors = errors;
			FWarnings = warnings;
		}

		public Exception Exception {
			get {
				return FException;
			}
		}

		public ArrayList Errors {
			get {
				return FErrors;
			}
		}

		public ArrayList Warnings {
			get {
				return FWarnings;
			}
		}
	}

	/// <summary>
	/// A registered locate request: the key fields, the controls that hold their values, and the control
	/// whose post asks for it.
	/// </summary>
	public class LocateObject
	{
		public readonly string KeyFields;
		public readonly ArrayList ValueControls;
		public readonly WebControl SubmitControl;
		public readonly string TableName;
		public readonly bool CaseInsensitive;
		public readonly bool PartialKey;

		public LocateObject( string KeyFields, ArrayList ValueControls, WebControl SubmitControl, string TableName, bool CaseInsensitive, bool PartialKey ) {
			this.KeyFields = KeyFields;
			this.ValueControls = ValueControls;
			this.SubmitControl = SubmitControl;
			this.TableName = TableName;
			this.CaseInsensitive = CaseInsensitive;
			this.PartialKey = PartialKey;
		}
	}

	/// <summary>
	/// The web controls bound to a data source.
	/// </summary>
	public class DBWebControlCollection : Collection<WebControl>
	{
	}

	/// <summary>
	/// A web control bound to a table of a data source.
	/// </summary>
	public class DBWebControl : WebControl, IDBWebDataLink
	{
		private string FTableName;
		private object FDBDataSource;

		public string TableName {
			get {
				return FTableName;
			}
			set {
				FTableName = value;
			}
		}

		public object DBDataSource {
			get {
				return FDBDataSource;
			}
			set {
				FDBDataSource = value;
			}
		}
	}

	/// <summary>
	/// A grid bound to a table of a data source; its columns are a DataGrid's.
	/// </summary>
	public class DBWebGrid : DataGrid
	{
	}
}
