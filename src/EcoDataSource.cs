/*
 * Binds ASP.NET data controls to a collection of element handles and serves their rows, columns,
 * current positions and edits through the IDBDataSource, IDBDataSourceDesign and page-state
 * interfaces. Each page gets its own EcoPageStateManager, created lazily by GetPageStateManager,
 * which holds current rows, row counts, errors and warnings. Handles are resolved by name in
 * GetHandleForDataMember, which activates the EcoSpace and places a detail cursor on its master's
 * current row. On postback, SetNavigationControls turns registered control IDs into "table:Action"
 * entries in the post collection, and SetChangedValues re-aligns current rows before the manager
 * applies the posted values. SetColumnValue, InsertRow and DeleteRow either save the dirty objects
 * at once when AutoUpdate is true or start an undo block instead.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using Elrevia.Eco.Handles;
using Elrevia.Eco.Services;
using Elrevia.Eco.ObjectRepresentation;
using WinForms = System.Windows.Forms;
namespace Elrevia.Data.Web.Eco
{
	[
	ToolboxItemFilter("System.Web.UI"),
	ToolboxBitmap(typeof(EcoDataSource), "Elrevia.Data.Web.Eco.EcoDataSource.bmp"),
	Designer("Elrevia.Data.Web.DBWebDataSourceDesigner"),
	]
	public partial class EcoDataSource : MarshalByValueComponent, IDBDataSource, IDBDataSourceDesign, ISerializable, ISupportInitialize, IListSource, IPageStateManager, IEcoPageStateManager
	{
		/// <summary>
		/// Holds the last value given to SetEcoSpaceActive; lookups check it before activating the
		/// EcoSpace, and Dispose checks it before deactivating.
		/// </summary>
		private bool FEcoSpaceActive;
		/// <summary>
		/// When true, each write saves all dirty objects at once; when false, writes are kept under
		/// undo blocks, and HasDelta and ChangesCached report them.
		/// </summary>
		private bool FAutoUpdate = true;
		private string FAspGridId;
		private string FName;
		private string FDataSourceName; // Need for HasDetailRecords - not needed for ADO, was used for inet
		private ErrorHtmlOption FErrorOption = ErrorHtmlOption.Display;

		/// <summary>
		/// Maps a control ID, or "valueID:submitID" for a go-to pair, to the "table:Action" key
		/// added to the post collection when that control posts. NameValueCollection joins the
		/// values with a comma when the same ID is registered twice.
		/// </summary>
		private NameValueCollection FNavigationControls;
		/// <summary>
		/// List boxes that serve as both value and submit control of a go-to; SetGoToControl finds
		/// them by ID so it can turn the posted item text into an item index.
		/// </summary>
		private ArrayList FGoToListboxes;
		/// <summary>
		/// LocateObject entries in registration order; SetNavigationControls checks them before any
		/// other navigation control.
		/// </summary>
		private ArrayList FLocateControlList;

		/// <summary>
		/// Web controls attached through AddControl, each held once.
		/// </summary>
		protected DBWebControlCollection controls;
		/// <summary>
		/// One EcoPageStateManager per page, added by GetPageStateManager when a page is first
		/// seen.
		/// </summary>
		protected EcoPageStateManagerCollection pageStateManagerCollection;
		private EcoHandleCollection FEcoHandles;

		// Used for ErrorDialog
		protected Color FErrorDlgBorderColor;
		protected Color FErrorDlgForeColor;
		protected Color FErrorDlgBackColor;
		protected Unit FErrorDlgBorderWidth;
		protected WebControl FRowStateManager;
		private WebControlEvent FApplyChangesRequest;
		private WebControlEvent FRefreshRequest;
		private PostCollectionEvent FGetPostCollection;
		private OnScrollEvent FScroll;
		private OnErrorEvent FError;

		/// <summary>
		/// All collections are created here, so the registration and lookup methods never see a
		/// null collection.
		/// </summary>
		public EcoDataSource() {
			FEcoHandles = new EcoHandleCollection();
			FNavigationControls = new NameValueCollection();
			FGoToListboxes = new ArrayList();
			FLocateControlList = new ArrayList();
			controls = new DBWebControlCollection();
			pageStateManagerCollection = new EcoPageStateManagerCollection();
			// What a grid's posted cell keys carry between the grid's id and the cell number.
			FAspGridId = ":_ctl";
		}

		/// <summary>
		/// Deactivates the EcoSpace only when this component recorded it as active and AutoUpdate
		/// is on. The null page is enough, because GetEcoSpace(page) reads the first handle's root
		/// and does not use the page.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && FEcoSpaceActive && FAutoUpdate)
				this.SetEcoSpaceActive(null, false);
			base.Dispose(disposing);
		}

		[
		LocalizableCategoryAttribute("ErrorDlg")
		]
		public Color ErrorDlgBorderColor {
			get {
				return FErrorDlgBorderColor;
			}
			set {
				FErrorDlgBorderColor = value;
			}
		}

		[
		DefaultValue(ErrorHtmlOption.Display),
		LocalizableCategoryAttribute("ErrorDlg")
		]
		public ErrorHtmlOption ErrorOption {
			get {
				return FErrorOption;
			}
			set {
				FErrorOption = value;
			}
		}

		[
		LocalizableCategoryAttribute("ErrorDlg")
		]
		public Unit ErrorDlgBorderWidth {
			get {
				return FErrorDlgBorderWidth;
			}
			set {
				FErrorDlgBorderWidth = value;
			}
		}

		[
		LocalizableCategoryAttribute("ErrorDlg")
		]
		public Color ErrorDlgBackColor {
			get {
				return FErrorDlgBackColor;
			}
			set {
				FErrorDlgBackColor = value;
			}
		}

		[
		LocalizableCategoryAttribute("ErrorDlg")
		]
		public Color ErrorDlgForeColor {
			get {
				return FErrorDlgForeColor;
			}
			set {
				FErrorDlgForeColor = value;
			}
		}

		//ISupportInitialize
		void ISupportInitialize.BeginInit() {}

		void ISupportInitialize.EndInit() {}

		//ISerializable
		void ISerializable.GetObjectData( SerializationInfo info, StreamingContext context ) {}

		//IListSource
		IList IListSource.GetList() {
			// Reports no list and no list collection through IListSource.
			return null;
		}

		bool IListSource.ContainsListCollection {
			get {
				return false;
			}
		}

		//IDBDataSourceDesign
		eRemoveBindingType IDBDataSourceDesign.UpdateControlForRemoved( IDBWebDataLink webControl, System.ComponentModel.Design.ComponentEventArgs ce ) {
			// Decides how a bound control reacts when a component is removed at design time.
			// Removing this data source removes the binding. Removing the handle named by the
			// control's TableName clears that property, and so does removing any handle on that
			// handle's root chain. Any other removal gives 0, which means no change.
			eRemoveBindingType result = 0;

			if (webControl != null) {
				if (ce.Component == this) {
					result = eRemoveBindingType.eRemove_Binding;
				}
				else if (ce.Component is ElementHandle) {
					// The control's TableName holds the name of the handle it is bound to.
					string DataMember = Convert.ToString(DU.GetPropertyValue(webControl, "TableName"));
					int i = this.EcoHandles.IndexOf(DataMember);

					if (i >= 0) {
						if (this.EcoHandles.IndexOf(ce.Component) == i) {
							DU.SetPropertyValue(webControl, "TableName", null);
							result = eRemoveBindingType.eClear_Property_Value;
						}
						else {
							//check root
							ElementHandle aHandle = EcoWebUtils.GetRootHandle(this.EcoHandles[i]);
							// Walks up the root chain. With a control bound to C, C rooted on B
							// and B rooted on A, removing B or A clears the control's TableName.
							while (aHandle != null) {
								if (aHandle == ce.Component) {
									result = eRemoveBindingType.eClear_Property_Value;
									break;
								}
								aHandle = EcoWebUtils.GetRootHandle(aHandle);
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns whether the changed component concerns this data source. On a rename of this
		/// component, DBDataSource is assigned again, and TableName is read before and written back
		/// after so the binding keeps its table. On a rename of a handle in this collection, the
		/// stored name is updated from its Site.Name.
		/// </summary>
		bool IDBDataSourceDesign.UpdateParentControl( IDBWebDataLink webControl, System.ComponentModel.Design.ComponentChangedEventArgs ce ) {
			if (ce.Component == null || ce.Member == null || ClassUtils.IsEmpty(ce.Member.Name))
				return false;

			string PropertyName = ce.Member.Name;

			if (ce.Component == this || ce.Component == this.DataSource) {
				if (PropertyName == "Name") {
					object value = DU.GetPropertyValue(webControl, "TableName");
					DU.SetPropertyValue(webControl, "DBDataSource", ce.Component);
					if (value != null)
						DU.SetPropertyValue(webControl, "TableName", value);
				}
				return true;
			}
			else if (ce.Component is ElementHandle) {
				int i = this.EcoHandles.IndexOf(ce.Component);
				if (PropertyName == "Name" && i >= 0) {
					string aName = (ce.Component as System.ComponentModel.Component).Site.Name;
					if (aName != null) {
						EcoHandles.SetName(i, aName);
					}
				}
				return i >= 0;
			}

			return false;
		}

		DataSet IDBDataSourceDesign.DataSetFromDataSource( object o ) {
			return null;
		}

		/// <summary>
		/// Resolves the member with a null page, through the same lookup that places detail
		/// cursors.
		/// </summary>
		object IDBDataSourceDesign.GetDBObject( string DataMember ) {
			return ((IDBDataSource)this).GetTableOrView(null, DataMember);
		}

		/// <summary>
		/// Sets Active only when it differs from the wanted value. The flag is recorded even when
		/// no EcoSpace is found, so later lookups do not try to activate it again.
		/// </summary>
		protected void SetEcoSpaceActive( Page page, bool value ) {
			EcoSpace ecoSpace = GetEcoSpace(page);
			if (ecoSpace != null) {
				if (ecoSpace.Active != value)
					ecoSpace.Active = value;
			}
			FEcoSpaceActive = value;
		}

		/// <summary>
		/// Reads the item from the array when the handle's element is an array, and otherwise from
		/// the element's collection. An index at or past the count gives null.
		/// </summary>
		protected object GetEcoObject( ElementHandle handle, int index ) {
			if (handle != null) {
				if (handle.Element != null && handle.Element.AsObject is Array) {
					Array arrayObj = handle.Element.AsObject as Array;
					if (arrayObj != null && arrayObj.Length > index) {
						return arrayObj.GetValue(index);
					}
				}
				else if (((ICollection)handle).Count >= 0 && ((ICollection)handle).Count > index)
					return handle.Element.GetAsCollection()[index];
			}
			return null;
		}

		/// <summary>
		/// Lists the names of all handles. The `!found` check inside the loop selects item 0 until
		/// a name equals oldValue, and after that leaves that match selected. Returns false when
		/// there are no handles.
		/// </summary>
		bool IDBDataSourceDesign.InitDataMemberList( System.ComponentModel.ITypeDescriptorContext context, WinForms.ListBox lb, string oldValue, ref int oldColumnIndex ) {
			bool found = false;
			lb.Items.Clear();
			oldColumnIndex = -1;

			for (int i = 0; i < FEcoHandles.Count; i++) {
				string aName = FEcoHandles[i].Site.Name;
				lb.Items.Add(aName);
				if (oldValue != null && aName == oldValue) {
					lb.SelectedIndex = lb.Items.Count - 1;
					oldColumnIndex = lb.SelectedIndex;
					found = true;
				}
				if (!found)
					lb.SelectedIndex = 0;
			}

			return lb.Items.Count > 0;
		}

		/// <summary>
		/// Activates the EcoSpace so the handle can report its columns, then lists the property
		/// descriptor names and selects the one equal to oldValue, or else the first. An object
		/// that is not an ElementHandle gives no descriptors, so the list stays empty and the
		/// result is false.
		/// </summary>
		bool IDBDataSourceDesign.InitColumnList( WinForms.ListBox lb, object ADBObject, ArrayList ExcludedTypes, ArrayList ValidTypes, string oldValue, out int oldColumnIndex, bool IsAggregateControl, AggType AggregateType ) {
			bool found = false;
			lb.Items.Clear();
			oldColumnIndex = -1;

			ElementHandle handle = ADBObject as ElementHandle;
			if (!this.FEcoSpaceActive)
				SetEcoSpaceActive(null, true);

			PropertyDescriptorCollection propDescs = ((IEcoPageStateManager)this).GetPropertyDescriptors(handle);
			if (propDescs != null) {
				for (int col = 0; col < propDescs.Count; col++) {
					lb.Items.Add(propDescs[col].Name);
					if (propDescs[col].Name == oldValue) {
						lb.SelectedIndex = lb.Items.Count - 1;
						oldColumnIndex = lb.SelectedIndex;
						found = true;
					}
				}
			}

			if (!found && lb.Items.Count > 0)
				lb.SelectedIndex = 0;

			return lb.Items.Count > 0;
		}

		/// <summary>
		/// Accepts every column name.
		/// </summary>
		bool IDBDataSourceDesign.CheckColumnName( Page page, object ADBObject, string ColumnName ) {
			return true;
		}

		/// <summary>
		/// Treats the expression as a handle name. Returns the handle at the index that
		/// IndexOfEcoDataMember resolves, or null.
		/// </summary>
		object IDBDataSourceDesign.CheckExpression( Page page, string Expression ) {
			int i = IndexOfEcoDataMember(page, Expression);
			if (i >= 0)
				return FEcoHandles[i];
			return null;
		}

		/// <summary>
		/// Linear search by ID that returns the first match.
		/// </summary>
		private ListBox GetGoToListBox( string ID ) {
			for (int i = 0; i < FGoToListboxes.Count; i++) {
				if ((FGoToListboxes[i] as ListBox).ID == ID)
					return FGoToListboxes[i] as ListBox;
			}
			return null;
		}

		private bool SetGoToControl(
		NameValueCollection postCollection,
		string Key, string Value ) {
			//Value needs to be lookuped up
			// "ctrl:ctrl"
			int i = Key.IndexOf(":");
			// Splits at the first colon: the key "txtRow:btnGo" gives controlID "txtRow" and key
			// "btnGo". Callers only pass keys whose colon is past the first character.
			string controlID = Key.Substring(0, i);
			string key = Key.Substring(i + 1);

			// Only acts when the submit control itself posted.
			if (postCollection[key] != null) {
				// When both IDs are the same, the control is a list box posting the text of its
				// selected item. Its index becomes the row: with items "A", "B", "C" and "B"
				// posted, Value gets "1".
				if (controlID == key) {
					//ListBox
					ListBox lb = GetGoToListBox(controlID);

					if (lb != null) {
						//find Key Index
						for (int j = 0; j < lb.Items.Count; j++) {
							ListItem li = lb.Items[j];
							if (li.ToString() == postCollection[controlID]) {
								postCollection.Add(Value, Convert.ToString(j));
								return true;
							}
						}
					}
				}
				// Otherwise, a numeric posted value is taken as the row number as it stands. This
				// also applies to a list box whose text matched no item.
				if (ClassUtils.IsNumber(postCollection[controlID])) {
					postCollection.Add(Value, postCollection[controlID]);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Handles the first locate entry whose submit control posted. The values of its value
		/// controls are collected in registration order and searched with Locate, and a hit adds
		/// "table:_SetCurrentRow" with the row. Returns true even when no row is found, so
		/// SetNavigationControls skips the other navigation controls.
		/// </summary>
		private bool SetLocateControls( Page page, NameValueCollection postCollection ) {
			for (int i = 0; i < FLocateControlList.Count; i++) {
				LocateObject lo = FLocateControlList[i] as LocateObject;
				if (postCollection[lo.SubmitControl.ID] != null) {
					ArrayList newKeyValues = new ArrayList();
					for (int j = 0; j < lo.ValueControls.Count; j++)
						newKeyValues.Add(postCollection[(lo.ValueControls[j] as WebControl).ID]);

					int row = Locate(page, lo.TableName, lo.KeyFields, newKeyValues,
					lo.CaseInsensitive, lo.PartialKey);
					if (row >= 0)
						postCollection.Add(lo.TableName + ":_SetCurrentRow", Convert.ToString(row));

					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gives the current row of the master handle on this page, or -1 when the handle's root is
		/// not a cursor.
		/// </summary>
		int IDBDataSource.GetParentRow( Page page, string TableName ) {
			ElementHandle ParentHandle = this.ParentHandleForChild(TableName);

			if (ParentHandle == null)
				return -1;

			return GetPageStateManager(page).getCurrentRow(FEcoHandles.GetName(ParentHandle));
		}

		/// <summary>
		/// Climbs the parent chain to the topmost handle and returns that handle's current row. A
		/// top-level TableName gives its own current row.
		/// </summary>
		int IDBDataSource.GetFirstParentRow( Page page, string TableName )
		{
			ElementHandle h = FEcoHandles.GetHandleByName(TableName);
			ElementHandle ParentHandle = this.ParentHandleForChild(h);
			while (ParentHandle != null) {
				h = ParentHandle;
				ParentHandle = this.ParentHandleForChild(h);
			}

			return GetPageStateManager(page).getCurrentRow(FEcoHandles.GetName(h));
		}

		bool IDBDataSource.HasApplyEvent() {
			return FApplyChangesRequest != null;
		}

		/// <summary>
		/// Edits are cached exactly when they are not saved at once.
		/// </summary>
		bool IDBDataSource.ChangesCached {
			get {
				return !FAutoUpdate;
			}
		}

		/// <summary>
		/// Only one navigation action is added per post. A posted locate control wins first; after
		/// that, the first registered control whose ID was posted adds its action with "true". For
		/// example, after RegisterNextControl(btnNext, "Orders"), a posted btnNext adds
		/// "Orders:Next" = "true". Keys with a colon are go-to pairs and are checked only when the
		/// key itself was not posted.
		/// </summary>
		void IDBDataSource.SetNavigationControls( Page page, NameValueCollection postCollection ) {
			if (SetLocateControls(page, postCollection))
				return;

			for (int i = 0; i < FNavigationControls.Count; i++) {
				string key = FNavigationControls.GetKey(i);

				if (postCollection[key] != null) {
					string value = FNavigationControls[i];
					postCollection.Add(value, "true");
					return;
				}
				else if (key.IndexOf(":") > 0) {
					if (SetGoToControl(postCollection, key, FNavigationControls[i]))
						return;
				}

			}
		}

		/// <summary>
		/// Always false at design time or with AutoUpdate on. Otherwise true when the undo service
		/// from the handle's provider holds any undo entries.
		/// </summary>
		bool IDBDataSource.HasDelta( Page page, string TableName ) {
			if (ClassUtils.IsDesignTime(page) || FAutoUpdate) {
				return false;
			}

			ElementHandle dtHandle = GetHandleForDataMember(page, TableName, true, false, true) as ElementHandle;

			if (dtHandle == null) {
				return false;
			}
			IEcoServiceProvider serviceProvider = dtHandle as IEcoServiceProvider;
			IUndoService undoService = serviceProvider.GetEcoService(typeof(IUndoService)) as IUndoService;
			return undoService.UndoList.Count > 0;
		}

		object IDBDataSource.GetAggregateValue(Page page, string TableName, string ColumnName, AggType aggType, bool ignoreNullValues) {
			return GetPageStateManager(page).GetAggregateValue(TableName, ColumnName, aggType, ignoreNullValues);
		}

		object IDBDataSource.GetColumnValue( Page page, string TableName, string ColumnName ) {
			Type DataType;

			return ((IDBDataSource)this).GetColumnValue(page, TableName, ColumnName, out DataType);
		}

		/// <summary>
		/// Returns null with DataType null when the table has no rows; otherwise returns the value
		/// at the manager's current row.
		/// </summary>
		object IDBDataSource.GetColumnValue( Page page, string TableName, string ColumnName, out Type DataType ) {
			DataType = null;
			int iRowCount = GetPageStateManager(page).GetRowCount(TableName);
			if (iRowCount <= 0)
				return null;

			int anIndex = GetPageStateManager(page).getCurrentRow(TableName);
			return ((IEcoPageStateManager)this).GetColumnValue(page, TableName, ColumnName, anIndex, out DataType);
		}

		int IDBDataSource.GetRowCount( Page page, string TableName ) {
			return GetPageStateManager(page).GetRowCount(TableName);
		}

		/// <summary>
		/// The display row count is the same as the row count.
		/// </summary>
		int IDBDataSource.GetDisplayRowCount( Page page, string TableName ) {
			return GetPageStateManager(page).GetRowCount(TableName);
		}

		int IDBDataSource.GetCurrentRow( Page page, string TableName ) {
			return GetPageStateManager(page).getCurrentRow(TableName);
		}

		/// <summary>
		/// The display row is the same as the current row.
		/// </summary>
		int IDBDataSource.GetDisplayRow( Page page, string TableName ) {
			return GetPageStateManager(page).getCurrentRow(TableName);
		}

		int IDBDataSource.GetLastRow( Page page, string TableName ) {
			return GetPageStateManager(page).getLastRow(TableName);
		}

		/// <summary>
		/// Ignores TableName and is true whenever any handle is configured.
		/// </summary>
		bool IDBDataSource.IsDataBound( string TableName ) {
			return this.FEcoHandles.Count > 0;
		}

		/// <summary>
		/// Uses the lookup that places a detail cursor on its master's current row.
		/// </summary>
		object IDBDataSource.GetTableOrView( Page page, string TableName ) {
			return GetHandleForDataMember(page, TableName, true, false, true);
		}

		/// <summary>
		/// Adds a control once. For a grid at run time, the column count is also stored in Session
		/// under "&lt;ID&gt;_GridColumnCount".
		/// </summary>
		void IDBDataSource.AddControl( WebControl control ) {
			if (this.controls.IndexOf(control) < 0) {
				this.controls.Add(control);
				if (control is DBWebGrid) {
					DBWebGrid grid = control as DBWebGrid;
					if (!ClassUtils.IsDesignTime(control.Page) && grid.Columns != null) {
						control.Page.Session[control.ID + "_GridColumnCount"] = grid.Columns.Count;
					}
				}
			}
		}

		void IDBDataSource.RemoveControl( WebControl control ) {
			if (controls.IndexOf(control) >= 0)
				controls.Remove(control);
		}

		/// <summary>
		/// Resolved on first use and cached. While no name is found it stays null, so the lookup
		/// runs again on the next call.
		/// </summary>
		string IDBDataSource.GetDataSourceName( Page page ) {
			if (FDataSourceName == null)
				this.SetDataSourceName(page);
			return FDataSourceName;
		}

		/// <summary>
		/// The data source handed to controls is the handle collection itself.
		/// </summary>
		object IDBDataSource.GetDataSource( Page page ) {
			return this.FEcoHandles;
		}

		ErrorHtmlOption IDBDataSource.ErrorOption {
			get {
				return FErrorOption;
			}
		}

		/// <summary>
		/// Returns null at design time or for an empty table name; otherwise returns the page
		/// manager's error HTML for that table.
		/// </summary>
		string IDBDataSource.GetErrorHtml( Page page, string TableName ) {
			if (ClassUtils.IsDesignTime(page) || TableName == null || TableName == "")
				return null;

			return GetPageStateManager(page).ErrorHtml(TableName);
		}

		string IDBDataSource.GetWarningHtml( Page page, string TableName ) {
			if (ClassUtils.IsDesignTime(page) || TableName == null || TableName == "")
				return null;
			return GetPageStateManager(page).WarningsHtml(TableName);
		}

		void IDBDataSource.RegisterLocateControl( string KeyFields, ArrayList KeyValueControls, WebControl SubmitControl, string TableName ) {
			((IDBDataSource)this).RegisterLocateControl(KeyFields, KeyValueControls, SubmitControl, TableName, false, false);
		}

		void IDBDataSource.RegisterLocateControl( string KeyFields, ArrayList KeyValueControls, WebControl SubmitControl, string TableName, bool CaseInsensitive ) {
			((IDBDataSource)this).RegisterLocateControl(KeyFields, KeyValueControls, SubmitControl, TableName, CaseInsensitive, false);
		}

		/// <summary>
		/// Each call appends an entry without checking for duplicates. Because SetLocateControls
		/// takes the first posted entry, registration order decides which one wins.
		/// </summary>
		void IDBDataSource.RegisterLocateControl( string KeyFields, ArrayList KeyValueControls, WebControl SubmitControl, string TableName, bool CaseInsensitive, bool PartialKey ) {
			LocateObject lObj = new LocateObject(KeyFields, KeyValueControls, SubmitControl, TableName, CaseInsensitive, PartialKey);
			FLocateControlList.Add(lObj);
		}

		/// <summary>
		/// Each Register*Control method maps the control ID to "table:Action"; here a posted
		/// control adds "table:ApplyToServer".
		/// </summary>
		void IDBDataSource.RegisterApplyControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":ApplyToServer");
		}

		void IDBDataSource.RegisterRefreshControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":RefreshData");
		}

		void IDBDataSource.RegisterNextControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":Next");
		}

		void IDBDataSource.RegisterPreviousControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":Prev");
		}

		void IDBDataSource.RegisterFirstControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":First");
		}

		void IDBDataSource.RegisterLastControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":Last");
		}

		void IDBDataSource.RegisterInsertControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":Insert");
		}

		void IDBDataSource.RegisterDeleteControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":Delete");
		}

		/// <summary>
		/// Update controls are not registered, so they add no navigation action.
		/// </summary>
		void IDBDataSource.RegisterUpdateControl( WebControl control, string tableName ) {}

		void IDBDataSource.RegisterCancelControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":_CancelChange");
		}

		void IDBDataSource.RegisterUndoControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":Undo");
		}

		void IDBDataSource.RegisterUndoAllControl( WebControl control, string tableName ) {
			FNavigationControls.Add(control.ID, tableName + ":UndoAll");
		}

		/// <summary>
		/// For ValueControl "txtRow", SubmitControl "btnGo" and table "Orders", the key
		/// "txtRow:btnGo" maps to "Orders:_SetCurrentRow". A list box used as both controls is also
		/// remembered, so its posted text can be looked up.
		/// </summary>
		void IDBDataSource.RegisterGoToControl( WebControl ValueControl, WebControl SubmitControl, string tableName ) {
			FNavigationControls.Add(ValueControl.ID + ":" + SubmitControl.ID, tableName + ":_SetCurrentRow");
			if (ValueControl.ID == SubmitControl.ID && ValueControl is ListBox) {
				FGoToListboxes.Add(ValueControl);
			}
			return;
		}

		void IDBDataSource.DeleteUserXmlFile( Page page ) {}

		/// <summary>
		/// True when a detail handle rooted on a cursor over TableName's handle has rows for
		/// TableName's current row; the cursor is moved onto that row.
		/// </summary>
		bool IDBDataSource.HasDetailRecords( Page page, string TableName ) {
			ElementHandle handle = GetHandleForDataMember(page, TableName, true, false, true) as ElementHandle;
			for (int i = 0; handle != null && i < FEcoHandles.Count; i++) {
				// The loop ends at once when TableName has no handle. The first detail with rows
				// ends the search, so any later details are not positioned.
				if (this.ParentHandleForChild(FEcoHandles[i]) == handle) {
					ElementHandle detail = GetHandleForDataMember(page, FEcoHandles.GetName(i), true, false, true) as ElementHandle;
					if (((IEcoPageStateManager)this).GetPhysicalRowCount(page, detail) > 0)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Finds the manager for this page or creates one that carries the grid key marker. At
		/// design time the new manager is also given to the handle collection.
		/// </summary>
		protected EcoPageStateManager GetPageStateManager( Page page ) {
			EcoPageStateManager manager = this.pageStateManagerCollection.FindPageStateManager(page);
			if (manager == null) {
				manager = new EcoPageStateManager(page, this, FAspGridId);
				pageStateManagerCollection.Add(manager);
				if (ClassUtils.IsDesignTime(page)) {
					this.EcoHandles.PageStateManager = manager;
				}
			}
			return manager;
		}

		protected ElementHandle ParentHandleForChild( string childHandle ) {
			ElementHandle aHandle = FEcoHandles.GetHandleByName(childHandle);
			return this.ParentHandleForChild(aHandle);
		}

		/// <summary>
		/// The master is the RootHandle of the cursor that roots the handle. For detail D rooted on
		/// cursor C whose RootHandle is M, the result is M. A handle not rooted on a cursor has no
		/// master.
		/// </summary>
		protected ElementHandle ParentHandleForChild( ElementHandle handle ) {
			if (handle != null) {
				CursorHandle cursHandle = EcoWebUtils.GetRootHandle(handle) as CursorHandle;
				if (cursHandle != null)
					return cursHandle.RootHandle;
			}
			return null;
		}

		/// <summary>
		/// The handle is used as the service provider for the undo service; with AutoUpdate on,
		/// nothing is done.
		/// </summary>
		void IEcoPageStateManager.StartUndoBlock( ElementHandle handle ) {
			if (!FAutoUpdate) {
				IEcoServiceProvider serviceProvider = handle;
				IUndoService undoService = serviceProvider.GetEcoService(typeof(IUndoService)) as IUndoService;
				undoService.StartUndoBlock();
			}
		}

		void IEcoPageStateManager.UndoLatestChange( Page page, ElementHandle handle ) {
			if (!FAutoUpdate) {
				IEcoServiceProvider serviceProvider = handle;
				IUndoService undoService = serviceProvider.GetEcoService(typeof(IUndoService)) as IUndoService;
				undoService.UndoLatest();
			}
		}

		/// <summary>
		/// Undoes entries until the list is empty, then opens a new block so that later edits are
		/// recorded apart from the undone ones.
		/// </summary>
		void IEcoPageStateManager.UndoAllChanges( Page page, ElementHandle handle ) {
			if (!FAutoUpdate) {
				IEcoServiceProvider serviceProvider = handle;
				IUndoService undoService = serviceProvider.GetEcoService(typeof(IUndoService)) as IUndoService;
				while (undoService.UndoList.Count > 0) {
					undoService.UndoLatest();
				}
				undoService.StartUndoBlock();
			}
		}

		void IEcoPageStateManager.SetColumnValue( Page page, ElementHandle handle, int iRow, PropertyDescriptor pd, string value ) {
			this.SetColumnValue(page, handle, iRow, pd, value);
		}

		/// <summary>
		/// Ignored once this component has recorded the EcoSpace as active.
		/// </summary>
		void IEcoPageStateManager.SetEcoSpaceActive( Page page, bool value ) {
			if (!FEcoSpaceActive)
				SetEcoSpaceActive(page, value);
		}

		/// <summary>
		/// Moves the detail's cursor to the master row, recounts the detail rows and resets the
		/// detail's current row. With parent row 3 and 5 child rows, the cursor goes to 3, the
		/// count becomes 5 and the current row becomes 0. Returns the cursor's previous position,
		/// or -1 when the handle is not rooted on a cursor.
		/// </summary>
		int IEcoPageStateManager.CheckParentRow( EcoPageStateManager manager, ElementHandle handle, string DataMember, int iParentRow ) {
			int result = -1;

			CursorHandle cHandle = EcoWebUtils.GetRootHandle(handle) as CursorHandle;
			if (cHandle != null) {
				result = cHandle.Position;
				cHandle.Position = iParentRow;
				manager.SetRowCount(DataMember, ((IEcoPageStateManager)this).GetPhysicalRowCount(manager.GetPage(), handle));
				// An empty child list has no current row.
				if (manager.GetRowCount(DataMember) > 0) {
					manager.setCurrentRow(DataMember, 0);
				}
				else {
					manager.setCurrentRow(DataMember, -1);
				}
			}

			return result;
		}

		/// <summary>
		/// True when the handle's root is a cursor whose own root passes
		/// EcoHandleCollection.IsValidHandleType. With Reset, a cursor with a negative position is
		/// moved to 0 first.
		/// </summary>
		bool IEcoPageStateManager.IsDetailObject( ElementHandle handle, bool Reset ) {
			bool result = false;
			CursorHandle cHandle = EcoWebUtils.GetRootHandle(handle) as CursorHandle;

			if (cHandle != null) {
				if (Reset && cHandle.Position < 0)
					cHandle.Position = 0;	// force to 0 such that First works
				ElementHandle oHandle = EcoWebUtils.GetRootHandle(cHandle);
				result = EcoHandleCollection.IsValidHandleType(oHandle);
			}
			return result;
		}

		/// <summary>
		/// The count comes from the array length or list count of the element, or from the handle's
		/// own count when it has no element. An element that is neither an array nor a list, and a
		/// null handle, both give 0.
		/// </summary>
		int IEcoPageStateManager.GetPhysicalRowCount( Page page, ElementHandle handle ) {
			if (handle != null) {
				if (handle.Element != null) {
					object anObject = handle.Element.AsObject;
					if (anObject is Array)
						return (anObject as Array).Length;
					else if (anObject is IList)
						return (anObject as IList).Count;
				}
				else
					return ((ICollection)handle).Count;
			}
			return 0;
		}

		object IEcoPageStateManager.GetEcoObject( ElementHandle handle, int index ) {
			return this.GetEcoObject(handle, index);
		}

		void IEcoPageStateManager.UpdateDatabase( Page page ) {
			this.UpdateDatabase(page);
		}

		object IEcoPageStateManager.GetColumnValue( Page page, string TableName, string ColumnName, int iRow, out Type DataType ) {
			ElementHandle handle = ((IDBDataSource)this).GetTableOrView(page, TableName) as ElementHandle;

			return ((IEcoPageStateManager)this).GetColumnValue(page, handle, ColumnName, iRow, out DataType);
		}

		/// <summary>
		/// Returns null when the handle is null, exposes no descriptors, or the row is out of
		/// range. Otherwise the row object is read from the element collection and rendered through
		/// the handle, and the descriptor reads the value from that.
		/// </summary>
		object IEcoPageStateManager.GetColumnValue( Page page, ElementHandle handle, string ColumnName, int iRow, out Type DataType ) {
			DataType = null;
			if (handle == null)
				return null;

			IList aList = handle;
			PropertyDescriptorCollection pds = ((IEcoPageStateManager)this).GetPropertyDescriptors(handle);
			if (pds == null || iRow < 0 || iRow >= aList.Count)
				return null;

			PropertyDescriptor pd = pds[ColumnName];
			DataType = pd.PropertyType;
			IObject anObject = handle.Element.GetAsCollection()[iRow] as IObject;
			return pd.GetValue(handle.RenderElement(anObject));
		}

		/// <summary>
		/// Only ITypedList sources expose columns; every other object gives null.
		/// </summary>
		PropertyDescriptorCollection IEcoPageStateManager.GetPropertyDescriptors( object o ) {
			ITypedList stl;
			if ((stl = o as ITypedList) != null) {
				return stl.GetItemProperties(null);
			}
			return null;
		}

		EcoSpace IEcoPageStateManager.GetEcoSpace( Page page ) {
			return this.GetEcoSpace(page);
		}

		object IEcoPageStateManager.GetTableOrView( Page page, string TableName, bool bLimitChildRows, bool DontUseCache, bool ForeignKeyCheck ) {
			return this.GetHandleForDataMember(page, TableName, bLimitChildRows, DontUseCache, ForeignKeyCheck);
		}

		/// <summary>
		/// Undoing only the last change is not handled at this level.
		/// </summary>
		void IEcoPageStateManager.RemoveLastChange( Page page ) {}

		/// <summary>
		/// Both counts come from GetDeleteOrInsertCountFromSession, which returns 0.
		/// </summary>
		int IEcoPageStateManager.GetDeleteCountFromSession( Page page, string TableName, int iToRow ) {
			return GetDeleteOrInsertCountFromSession(page, TableName, iToRow, "dbxDelete");
		}

		int IEcoPageStateManager.GetInsertCountFromSession( Page page, string TableName, int iToRow ) {
			return GetDeleteOrInsertCountFromSession(page, TableName, iToRow, "dbxInsert");
		}

		/// <summary>
		/// At design time the site name is used. At run time the page's instance fields are scanned
		/// by reflection for the one that references this component. GetFields does not return
		/// private fields declared in base classes of the page type.
		/// </summary>
		protected void SetDataSourceName( Page page ) {
			if (ClassUtils.IsDesignTime(page)) {
				this.FDataSourceName = this.Site.Name;
				return;
			}
			Type pageClass = page.GetType();

			FieldInfo[] fields = pageClass.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			if (fields != null) {
				foreach (FieldInfo aField in fields) {

					Object aValue = aField.GetValue(page);

					if (aValue != null) {
						// Fields holding data controls are skipped before the comparison.
						if (!(aValue is DBWebControl)) {
							if (aValue == this) {
								this.FDataSourceName = aField.Name;
								return;
							}
						}
						else
							continue;
					}
				}
			}
		}

		void IEcoPageStateManager.DoOnApplyChanges( Page page ) {
			this.DoOnApplyChanges(page, FApplyChangesRequest);
		}

		void IEcoPageStateManager.DoOnRefresh( Page page ) {
			this.DoOnRefresh(page);
		}

		void IPageStateManager.DoOnError( Page page ) {
			this.DoOnError(page);
		}

		void IEcoPageStateManager.DoOnScroll( string TableName, int currentRow, int priorRow ) {
			this.DoOnScroll(TableName, currentRow, priorRow);
		}

		ArrayList IPageStateManager.GetErrors( Page page ) {
			return GetPageStateManager(page).Errors;
		}

		ArrayList IPageStateManager.GetWarnings( Page page ) {
			return GetPageStateManager(page).Warnings;
		}

		/// <summary>
		/// The result is true while the manager has not written the page fields, and it does not
		/// show whether values were applied. Posted values are applied once per page. Current rows
		/// are re-aligned before the handler runs, and a handler that sets skip stops the apply.
		/// Otherwise handle names are refreshed from the page fields, rows are checked again, and
		/// the manager applies the values.
		/// </summary>
		bool IPageStateManager.SetChangedValues( Page page, NameValueCollection postCollection, WebControl control ) {
			EcoPageStateManager manager = GetPageStateManager(page);
			bool result = !manager.GetPageFieldsWritten();

			if (postCollection.Count > 0) {
				if (result && !manager.GetPostCollectionValuesSet()) {
					CheckCurrentRows(page);

					if (!this.DoOnGetPostCollection(postCollection)) {
						SetHandleNames(page);
						CheckCurrentRows(page);
						manager.SetChangedValues(postCollection);
					}
				}
			}

			return result;
		}

		int IEcoPageStateManager.IndexOfEcoDataMember( Page page, string DataMember ) {
			return this.IndexOfEcoDataMember(page, DataMember);
		}

		/// <summary>
		/// This data source never reports an automatic apply event.
		/// </summary>
		bool IEcoPageStateManager.HasAutoApplyEvent() {
			return false;
		}

		[
		DefaultValue(null),
		LocalizableCategoryAttribute("DBDataSource"),
		Editor(
		typeof(Elrevia.Data.Web.DataSourceEditor),
		typeof(System.Drawing.Design.UITypeEditor))
		]
		public object DataSource {
			// A read-only property that exposes the handle collection, and the editor attribute
			// offers it in the designer.
			get {
				return this.FEcoHandles;
			}
		}

		/// <summary>
		/// Scans every Session key starting with "DbxDelta" + TableName + ":", skipping keys that
		/// contain "dbxInsert". It parses table, row and column from each key and returns the first
		/// value whose parsed row and column equal iRow and iCol. Returns null when none matches.
		/// </summary>
		protected object GetKeyValueFromSession( Page page, string TableName, int iRow, int iCol ) {
			string t;
			int row;
			int col;
			string dbxType;
			row = -1;
			col = -1;
			for (int i = 0; i < page.Session.Count; i++) {
				if (page.Session.Keys[i].StartsWith("DbxDelta" + TableName + ":")) {
					if (page.Session.Keys[i].IndexOf("dbxInsert") < 0) {
						ClassUtils.GetRowColFromKey(page.Session.Keys[i], out t, out row, out col, out dbxType);
						if (t == TableName) {
							if (row == iRow) {
								if (col == iCol) {
									return page.Session[i];
								}
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns 0 for every table, row and key type.
		/// </summary>
		protected int GetDeleteOrInsertCountFromSession( Page page, string TableName, int iToRow, string KeyType ) {
			return 0;
		}

		/// <summary>
		/// Looks the name up first. When it is not found and is not null, the result of
		/// FEcoHandles.SetName(page, DataMember) is used as the index.
		/// </summary>
		public int IndexOfEcoDataMember( Page page, string DataMember ) {
			int result = FEcoHandles.IndexOf(DataMember);
			if (result < 0 && DataMember != null) {
				return this.FEcoHandles.SetName(page, DataMember);
			}
			return result;
		}

		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		LocalizableCategoryAttribute("Data"),
		Editor(typeof(EcoHandlesEditor), typeof(System.Drawing.Design.UITypeEditor))
		]
		public EcoHandleCollection EcoHandles {
			get {
				return FEcoHandles;
			}
		}

		[
		DefaultValue(true),
		LocalizableCategoryAttribute("Data")
		]
		public bool AutoUpdate {
			get {
				return this.FAutoUpdate;
			}
			set {
				FAutoUpdate = value;
			}
		}

		/// <summary>
		/// The ReferenceHandle at the top of the handle's root chain, or null.
		/// </summary>
		public ReferenceHandle GetRoot( ElementHandle handle ) {
			// A handle without a root is its own top; if it is not a ReferenceHandle, the result
			// is null.
			ElementHandle root;
			while ((root = EcoWebUtils.GetRootHandle(handle)) != null)
				handle = root;
			return handle as ReferenceHandle;
		}

		/// <summary>
		/// When the root handle has no EcoSpace, one is created from its EcoSpaceType and stored on
		/// the root, so later calls reuse it. Without a type, the result is null. The page is not
		/// used.
		/// </summary>
		public EcoSpace GetEcoSpace( Page page, ElementHandle handle ) {
			ReferenceHandle rootHandle = GetRoot(handle);
			if (rootHandle != null) {
				if (rootHandle.EcoSpace == null) {
					if (rootHandle.EcoSpaceType != null)
						rootHandle.EcoSpace = Activator.CreateInstance(rootHandle.EcoSpaceType) as EcoSpace;
					return rootHandle.EcoSpace;
				}
				else {
					return rootHandle.EcoSpace;
				}
			}
			return null;
		}

		/// <summary>
		/// The first handle's root decides the EcoSpace for the whole component; with no handles,
		/// the result is null.
		/// </summary>
		protected EcoSpace GetEcoSpace( Page page ) {
			if (this.FEcoHandles.Count <= 0) {
				return null;
			}
			return this.GetEcoSpace(page, FEcoHandles[0]);
		}

		/// <summary>
		/// Gives a member with no current row the row 0 and its row count, but only when its list
		/// is not empty.
		/// </summary>
		protected void CheckRowState( Page page, ElementHandle h, string DataMember ) {
			EcoPageStateManager manager = this.GetPageStateManager(page);
			if (manager.getCurrentRow(DataMember) < 0) {
				IList anIList = h;
				int count = anIList.Count;
				if (count > 0) {
					manager.setCurrentRow(DataMember, 0);
					manager.SetRowCount(DataMember, count);
				}
			}
		}

		/// <summary>
		/// A page field holding a handle of this collection gives that handle the field's name; for
		/// example, field "ordersHandle" holding the handle at index 2 names it "ordersHandle". A
		/// field holding this component sets FName.
		/// </summary>
		protected void SetHandleNames( Page page ) {
			Type pageClass = page.GetType();

			FieldInfo[] fields = pageClass.GetFields(
			System.Reflection.BindingFlags.Public |
			System.Reflection.BindingFlags.NonPublic |
			System.Reflection.BindingFlags.Instance);

			if (fields != null) {
				for (int i = 0; i < fields.Length; i++) {
					FieldInfo aField;

					aField = fields[i];

					if (aField != null) {
						Object aValue = aField.GetValue(page);
						if (aValue is ElementHandle) {
							int index = this.FEcoHandles.IndexOf(aValue);
							if (index >= 0)
								this.FEcoHandles.SetName(index, aField.Name);
						}
						else if (aValue == this)
							FName = aField.Name;
					}
				}
			}
		}

		/// <summary>
		/// Moves each top-level handle's current row back onto the object that was current before,
		/// and sets its row count from its list, in case the list changed between requests.
		/// Handles whose root is a cursor are skipped because their row follows the parent row.
		/// </summary>
		protected void CheckCurrentRows( Page page )
		{
			// Any exception ends the alignment silently, leaving the remaining handles unchecked.
			try {
				for (int i = 0; i < this.FEcoHandles.Count; i++) {
					if (!((IEcoPageStateManager)this).IsDetailObject(this.FEcoHandles[i], false)) {
						string DataMember = this.EcoHandles.GetName(FEcoHandles[i]);
						int currRow = GetPageStateManager(page).getCurrentRow(DataMember);
						// The values the manager recorded for the previously current object, in
						// column order, compared by CheckCurrentRow.
						ArrayList lastRow = GetPageStateManager(page).GetCurrentObject(DataMember) as ArrayList;
						GetPageStateManager(page).SetRowCount(DataMember, ((IEcoPageStateManager)this).GetPhysicalRowCount(page, this.FEcoHandles[i]));
						// The same row index is tried first, and all rows are scanned only when
						// its values differ.
						if (currRow >= 0) {
							if (!CheckCurrentRow(page, lastRow, this.FEcoHandles[i], DataMember, currRow)) {
								FindCurrentObject(page, lastRow, this.FEcoHandles[i], DataMember);
							}
						}
					}
				}
			}
			catch {
				return;
			}
		}

		/// <summary>
		/// Resets the last row, then makes the first row whose values match the current row. With
		/// no match, row 0 becomes current, or -1 when the list is empty. A null expected object
		/// matches at once, so row 0 is chosen.
		/// </summary>
		protected void FindCurrentObject( Page page, ArrayList expectedObject, ElementHandle handle, string DataMember ) {
			bool found = false;
			EcoPageStateManager manager = GetPageStateManager(page);
			manager.setLastRow(DataMember, -1);
			IList listData = handle;
			for (int i = 0; i < listData.Count; i++) {
				if (CheckCurrentRow(page, expectedObject, handle, DataMember, i)) {
					manager.setCurrentRow(DataMember, i);
					found = true;
					break;
				}
			}

			if (!found) {
				if (listData.Count > 0)
					manager.setCurrentRow(DataMember, 0);
				else
					manager.setCurrentRow(DataMember, -1);
			}
		}

		/// <summary>
		/// Compares each column value with lastRow at the same position, using the column's type
		/// name. Byte and char array columns are skipped. A null lastRow counts as a match. For
		/// example, lastRow [7, "Smith"] matches a row with Id 7 and Name "Smith".
		/// </summary>
		protected bool CheckCurrentRow( Page page, ArrayList lastRow, ElementHandle handle, string DataMember, int iRow ) {
			object currentVal;
			object expectedVal;
			if (lastRow == null)
				return true;

			PropertyDescriptorCollection pds = ((IEcoPageStateManager)this).GetPropertyDescriptors(handle);

			for (int col = 0; col < pds.Count; col++) {
				Type DataType;
				PropertyDescriptor pd = pds[col];

				if (pd.PropertyType == System.Type.GetType("System.Byte[]"))
					continue;

				if (pd.PropertyType == Type.GetType("System.Char[]"))
					continue;

				currentVal = ((IEcoPageStateManager)this).GetColumnValue(page, handle, pd.Name, iRow, out DataType);
				expectedVal = lastRow[col];

				if (!ClassUtils.CompareObjects(currentVal, expectedVal, pd.PropertyType.ToString()))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Activates the EcoSpace on first access. A handle with no root gives null. With
		/// bLimitChildRows, a cursor over another handle of this data source is placed on that
		/// handle's current row. The cache parameters are not used here.
		/// </summary>
		protected object GetHandleForDataMember( Page page, string DataMember, bool bLimitChildRows, bool bDontUseCache, bool bSetForeignKeys ) {
			int index = this.IndexOfEcoDataMember(page, DataMember);
			if (index >= 0) {
				if (!this.FEcoSpaceActive)
					SetEcoSpaceActive(page, true);

				if (EcoWebUtils.GetRootHandle(FEcoHandles[index]) == null)
					return null;

				CursorHandle cursor = EcoWebUtils.GetRootHandle(FEcoHandles[index]) as CursorHandle;
				// Only a cursor whose own root is in this collection is placed. If master "Orders"
				// has current row 2, the cursor's Position becomes 2, and the detail then lists
				// that object's children.
				if (bLimitChildRows && cursor != null && FEcoHandles.IndexOf(cursor.RootHandle) >= 0)
					cursor.Position = GetPageStateManager(page).getCurrentRow(FEcoHandles.GetName(cursor.RootHandle));

				return FEcoHandles[index];
			}
			return null;
		}

		public void SetKeyFieldsReadOnly( string TableName, object ATableOrView, bool SetChild, bool bReadOnlyValue ) {
		}

		private bool KeyMatch( DataRow row, ArrayList keyValues, DataColumn[] columns ) {
			for (int i = 0; i < columns.Length; i ++) {
				string rowString = row[columns[i].ColumnName].ToString();
				string newString = keyValues[i].ToString();
				if (rowString != newString) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Zero columns give false, so a row is never judged the same without a key.
		/// </summary>
		private bool SameRow( DataRow targetRow, DataRow sourceRow, DataColumn[] columns ) {
			for (int i = 0; i < columns.Length; i ++) {
				string colNm = columns[i].ColumnName;
				if (sourceRow[colNm].ToString() != targetRow[colNm].ToString()) {
					return false;
				}
			}
			return columns.Length > 0;
		}

		/// <summary>
		/// Returns the first row whose key columns, named in KeyFields and separated by ';', match
		/// KeyValues in order by their text, or -1 when none does.
		/// </summary>
		protected int Locate( Page page, string TableName, string KeyFields, ArrayList KeyValues, bool CaseInsensitive, bool PartialKey ) {
			ElementHandle handle = GetHandleForDataMember(page, TableName, true, false, false) as ElementHandle;
			if (handle == null)
				return -1;

			// "Country; City" splits into "Country" and " City", and each name is trimmed before
			// lookup. KeyValues must hold one value per key name.
			string[] keyNames = KeyFields.Split(';');
			StringComparison comparison = CaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			IList listData = handle;
			for (int i = 0; i < listData.Count; i++) {
				int col = 0;
				for (; col < keyNames.Length; col++) {
					Type DataType;
					string rowString = Convert.ToString(((IEcoPageStateManager)this).GetColumnValue(page, handle, keyNames[col].Trim(), i, out DataType));
					string keyString = Convert.ToString(KeyValues[col]);
					// With PartialKey, a prefix is enough, so "Ber" matches "Berlin".
					// Convert.ToString turns null into an empty string, so a null cell matches an
					// empty key exactly.
					if (PartialKey ? !rowString.StartsWith(keyString, comparison) : !String.Equals(rowString, keyString, comparison))
						break;
				}
				if (col == keyNames.Length)
					return i;
			}
			return -1;
		}

		protected IPersistenceService GetPersistenceService( EcoSpace ecoSpace ) {
			return ecoSpace.GetEcoService(typeof(IPersistenceService)) as IPersistenceService;
		}

		protected IDirtyListService GetDirtyListService( EcoSpace ecoSpace ) {
			return ecoSpace.GetEcoService(typeof(IDirtyListService)) as IDirtyListService;
		}

		/// <summary>
		/// Saves every object in the dirty list in one call; nothing is saved when either service
		/// is missing.
		/// </summary>
		protected void UpdateDatabase( Page page ) {
			EcoSpace ecoSpace = GetEcoSpace(page);
			IPersistenceService persistenceService = GetPersistenceService(ecoSpace);
			IDirtyListService dirtyListService = GetDirtyListService(ecoSpace);

			//dirtyListService.AllDirtyObjects returns all the objectes in the DirtyList
			if (persistenceService != null && dirtyListService != null) {
				persistenceService.UpdateDatabaseWithList(dirtyListService.AllDirtyObjects());
			}
		}

		/// <summary>
		/// Maps a column index to its descriptor. With no descriptors or a negative row, it returns
		/// without writing.
		/// </summary>
		protected void SetColumnValue( Page page, ElementHandle handle, int iRow, int iCol, string value ) {
			PropertyDescriptorCollection pds = ((IEcoPageStateManager)this).GetPropertyDescriptors(handle);

			if (pds == null || iRow < 0)
				return;

			PropertyDescriptor pd = pds[iCol];
			this.SetColumnValue(page, handle, iRow, pd, value);
		}

		/// <summary>
		/// Rows outside the list are ignored. The text is converted to the property type and
		/// written through the rendered row object, then the binding list is refreshed. After that,
		/// the change is saved at once, or a new undo block is started after the change.
		/// </summary>
		protected void SetColumnValue( Page page, ElementHandle handle, int iRow, PropertyDescriptor pd, string value ) {
			IList aList = handle;
			if (aList == null || iRow < 0 || iRow >= aList.Count)
				return;

			object anObject = ClassUtils.ObjectFromString(pd.PropertyType, value);

			// zero based value like dataTable
			IObject rowObject = handle.Element.GetAsCollection()[iRow] as IObject;
			pd.SetValue(handle.RenderElement(rowObject), anObject);
			handle.EnsureBindingList();

			if (this.FAutoUpdate) {
				this.UpdateDatabase(page);
				return;
			}
			else {
				((IEcoPageStateManager)this).StartUndoBlock(handle);
			}
		}

		/// <summary>
		/// Returns the static UML type's object type, or its element type for arrays. Returns null
		/// when the handle has no static type.
		/// </summary>
		protected Type GetObjectType( ElementHandle h ) {
			Type result = null;
			IStaticContext context;

			if ((context = h as IStaticContext) != null && context.StaticUmlType != null) {
				result = context.StaticUmlType.ObjectType;
				if (result.IsArray) {
					result = result.GetElementType();
				}
			}
			return result;
		}

		/// <summary>
		/// A new row is added only when the collection supports AddNew. The binding list is
		/// refreshed, and the save or undo block step runs in either case.
		/// </summary>
		protected void InsertRow( Page page, ElementHandle handle ) {
			IElementCollection col = handle.Element as IElementCollection;
			if (col != null && col.SupportsAddNew)
				col.AddNew();

			handle.EnsureBindingList();

			if (this.FAutoUpdate) {
				this.UpdateDatabase(page);
			}
			else {
				((IEcoPageStateManager)this).StartUndoBlock(handle);
			}
		}

		public void InsertRow( Page page, string DataMember ) {
			ElementHandle handle = ((IDBDataSource)this).GetTableOrView(page, DataMember) as ElementHandle;
			this.InsertRow(page, handle);
		}

		public void DeleteRow( Page page, string DataMember, int iRow ) {
			ElementHandle handle = ((IDBDataSource)this).GetTableOrView(page, DataMember) as ElementHandle;
			this.DeleteRow(page, handle, iRow);
		}

		/// <summary>
		/// Removes through the handle's IList, then saves or starts an undo block as the other
		/// writes do.
		/// </summary>
		protected void DeleteRow( Page page, ElementHandle handle, int iRow ) {
			((IList)handle).RemoveAt(iRow);
			handle.EnsureBindingList();

			if (this.FAutoUpdate) {
				this.UpdateDatabase(page);
			}
			else {
				((IEcoPageStateManager)this).StartUndoBlock(handle);
			}
		}

		/// <summary>
		/// The add and remove accessors are synchronized, so concurrent subscriptions cannot lose a
		/// delegate.
		/// </summary>
		public event WebControlEvent OnApplyChangesRequest {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				FApplyChangesRequest = (WebControlEvent)Delegate.Combine(FApplyChangesRequest, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				FApplyChangesRequest = (WebControlEvent)Delegate.Remove(FApplyChangesRequest, value);
			}
		}
		public event WebControlEvent OnRefreshRequest {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				FRefreshRequest = (WebControlEvent)Delegate.Combine(FRefreshRequest, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				FRefreshRequest = (WebControlEvent)Delegate.Remove(FRefreshRequest, value);
			}
		}
		public event PostCollectionEvent OnGetPostCollection {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				FGetPostCollection = (PostCollectionEvent)Delegate.Combine(FGetPostCollection, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				FGetPostCollection = (PostCollectionEvent)Delegate.Remove(FGetPostCollection, value);
			}
		}
		public event OnScrollEvent OnScroll {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				FScroll = (OnScrollEvent)Delegate.Combine(FScroll, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				FScroll = (OnScrollEvent)Delegate.Remove(FScroll, value);
			}
		}
		public event OnErrorEvent OnError {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				FError = (OnErrorEvent)Delegate.Combine(FError, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				FError = (OnErrorEvent)Delegate.Remove(FError, value);
			}
		}
		protected virtual void DoOnScroll( string TableName, int currentRow, int priorRow ) {
			if (FScroll != null) {
				OnScrollEventArgs e = new OnScrollEventArgs(TableName, currentRow, priorRow);
				FScroll(this, e);
			}
		}
		/// <summary>
		/// Errors and warnings are cleared after the handler runs, and also when there is no
		/// handler, so each entry is reported only once.
		/// </summary>
		protected virtual void DoOnError( Page page ) {
			EcoPageStateManager manager = this.GetPageStateManager(page);
			if (FError != null) {
				OnErrorEventArgs e = new OnErrorEventArgs(null, manager.Errors, manager.Warnings);
				FError(this, e);
			}
			manager.Errors.Clear();
			manager.Warnings.Clear();
		}
		/// <summary>
		/// A handler that sets skip stops the posted values from being applied in SetChangedValues.
		/// </summary>
		protected virtual bool DoOnGetPostCollection( NameValueCollection postCollection ) {
			bool skip = false;
			if (FGetPostCollection != null) {
				PostCollectionEventArgs e = new PostCollectionEventArgs(postCollection);
				FGetPostCollection(this, e, ref skip);
				return skip;
			}
			return false;
		}
		/// <summary>
		/// After the apply handler runs, all undo entries on the first handle's service are
		/// discarded without undoing them, so what the handler saved stays as it is. Changes that
		/// the handler did not save stay in the objects and can no longer be undone.
		/// </summary>
		protected virtual void DoOnApplyChanges( Page page, WebControlEvent ApplyEvent ) {
			if (FApplyChangesRequest != null) {
				WebControlEventArgs e = new WebControlEventArgs(null);
				FApplyChangesRequest(this, e);
				if (this.FEcoHandles.Count > 0 && !FAutoUpdate)
					((IUndoService)FEcoHandles[0].GetEcoService(typeof(IUndoService))).ClearAllUndoBlocks();

			}
		}
		/// <summary>
		/// Raises the refresh event with empty arguments; with no subscriber, nothing happens.
		/// </summary>
		protected virtual void DoOnRefresh( Page page ) {
			if (FRefreshRequest != null) {
				WebControlEventArgs e = new WebControlEventArgs(null);
				FRefreshRequest(this, e);
			}
		}
	}
}
