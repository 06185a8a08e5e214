/*
 * Declares the contracts between a data source, the web controls bound to it, page code and the
 * page designer; most members take a page and a table name. IDBDataSource is the runtime surface:
 * CustomersPage reads tables, row counts, column values, aggregates and error HTML through it and
 * registers its buttons with it. IPageStateManager takes a page's post and keeps its errors and
 * warnings. IDBDataSourceDesign serves the designer's list boxes and handles removed components.
 * IDBWebDataLink is what a bound control exposes, as DBWebControl does with two plain properties.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using WinForms = System.Windows.Forms;

namespace Elrevia.Data.Web
{
	/// <summary>
	/// What bound web controls and page code call on a data source: tables by name, their rows, the
	/// current row, aggregates, errors, and the registration of navigation controls.
	/// </summary>
	public interface IDBDataSource
	{
		int GetParentRow( Page page, string TableName );
		int GetFirstParentRow( Page page, string TableName );
		bool HasApplyEvent();
		bool ChangesCached { get; }
		/// <summary>
		/// CustomersPage calls this with a copy of Request.Form, and before SetChangedValues.
		/// ClassUtils.PostCollectionHasValue tests a post for a key of the form table + ":" +
		/// action.
		/// </summary>
		void SetNavigationControls( Page page, NameValueCollection postCollection );
		bool HasDelta( Page page, string TableName );
		/// <summary>
		/// ClassUtils.GenKeyForAggregate gives a separate key for each column, for each kind and
		/// for ignoring nulls or not. CustomersPage asks for Sum with nulls ignored.
		/// </summary>
		object GetAggregateValue( Page page, string TableName, string ColumnName, AggType aggType, bool ignoreNullValues );
		object GetColumnValue( Page page, string TableName, string ColumnName );
		object GetColumnValue( Page page, string TableName, string ColumnName, out Type DataType );
		int GetRowCount( Page page, string TableName );
		int GetDisplayRowCount( Page page, string TableName );
		/// <summary>
		/// CustomersPage adds 1 to this value to show a one-based row number.
		/// </summary>
		int GetCurrentRow( Page page, string TableName );
		int GetDisplayRow( Page page, string TableName );
		int GetLastRow( Page page, string TableName );
		bool IsDataBound( string TableName );
		object GetTableOrView( Page page, string TableName );
		void AddControl( WebControl control );
		void RemoveControl( WebControl control );
		string GetDataSourceName( Page page );
		object GetDataSource( Page page );
		ErrorHtmlOption ErrorOption { get; }
		string GetErrorHtml( Page page, string TableName );
		string GetWarningHtml( Page page, string TableName );
		/// <summary>
		/// These overloads carry the same values that a LocateObject holds.
		/// </summary>
		void RegisterLocateControl( string KeyFields, ArrayList KeyValueControls, WebControl SubmitControl, string TableName );
		void RegisterLocateControl( string KeyFields, ArrayList KeyValueControls, WebControl SubmitControl, string TableName, bool CaseInsensitive );
		void RegisterLocateControl( string KeyFields, ArrayList KeyValueControls, WebControl SubmitControl, string TableName, bool CaseInsensitive, bool PartialKey );
		void RegisterApplyControl( WebControl control, string tableName );
		void RegisterRefreshControl( WebControl control, string tableName );
		void RegisterNextControl( WebControl control, string tableName );
		void RegisterPreviousControl( WebControl control, string tableName );
		void RegisterFirstControl( WebControl control, string tableName );
		void RegisterLastControl( WebControl control, string tableName );
		void RegisterInsertControl( WebControl control, string tableName );
		void RegisterDeleteControl( WebControl control, string tableName );
		void RegisterUpdateControl( WebControl control, string tableName );
		void RegisterCancelControl( WebControl control, string tableName );
		void RegisterUndoControl( WebControl control, string tableName );
		void RegisterUndoAllControl( WebControl control, string tableName );
		void RegisterGoToControl( WebControl ValueControl, WebControl SubmitControl, string tableName );
		void DeleteUserXmlFile( Page page );
		bool HasDetailRecords( Page page, string TableName );
	}

	/// <summary>
	/// The part of a data source that applies a page's post and keeps its errors and warnings.
	/// </summary>
	public interface IPageStateManager
	{
		void DoOnError( Page page );
		ArrayList GetErrors( Page page );
		ArrayList GetWarnings( Page page );
		/// <summary>
		/// CustomersPage passes null for the control.
		/// </summary>
		bool SetChangedValues( Page page, NameValueCollection postCollection, WebControl control );
	}

	/// <summary>
	/// What the page designer calls on a data source.
	/// </summary>
	public interface IDBDataSourceDesign
	{
		/// <summary>
		/// eRemoveBindingType declares only the values 1 and 2, so a result of 0 matches neither
		/// member.
		/// </summary>
		eRemoveBindingType UpdateControlForRemoved( IDBWebDataLink webControl, ComponentEventArgs ce );
		bool UpdateParentControl( IDBWebDataLink webControl, ComponentChangedEventArgs ce );
		DataSet DataSetFromDataSource( object o );
		object GetDBObject( string DataMember );
		/// <summary>
		/// The ref index here differs from the out index of InitColumnList.
		/// </summary>
		bool InitDataMemberList( ITypeDescriptorContext context, WinForms.ListBox lb, string oldValue, ref int oldColumnIndex );
		bool InitColumnList( WinForms.ListBox lb, object ADBObject, ArrayList ExcludedTypes, ArrayList ValidTypes, string oldValue, out int oldColumnIndex, bool IsAggregateControl, AggType AggregateType );
		bool CheckColumnName( Page page, object ADBObject, string ColumnName );
		object CheckExpression( Page page, string Expression );
	}

	/// <summary>
	/// A web control bound to a data source: its table and its data source.
	/// </summary>
	public interface IDBWebDataLink
	{
		/// <summary>
		/// EcoHandleCollection resolves this name to a handle by the name that SetName gave it, or
		/// else by the handle's site name.
		/// </summary>
		string TableName { get; set; }
		object DBDataSource { get; set; }
	}
}
