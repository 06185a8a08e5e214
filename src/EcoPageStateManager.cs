using System;
using System.Web;
using System.ComponentModel;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Elrevia.Eco.Handles;

namespace Elrevia.Data.Web.Eco
{
	/// <summary>
	/// Keeps track of the page state.  One EcoPageStateManager is created for each 
	/// EcoDataSource, so there is a unique set of fields for any given data source.
	/// </summary>
	public class EcoPageStateManager 
	{
		private Page page;
		private EcoDataSource dataSource;	// source of data 
		private IDBDataSource iDataSource;  
    
		private IEcoPageStateManager dataSourceAccess; 

		// These are all per table (ecoHandle)
		private int[] FLastRow;   // last row in object that was trying to be set
		private int[] FRowCount;  // current logical rowCount (i.e. rows deleted)
		private int[] FCurrentRow;// current logical avtive row (i.e. can't be on deleted row).  If < 0, cursor not yet positioned


		private int FCurrentRowHolder;  // a way to save & preserve the current row

		// List of errors we're tracking in state manager.
		private ArrayList FErrors;       // List of errors we're tracking in state manager.
		private ArrayList FWarnings;     // List of warnings we're tracking in state manager.
		private ArrayList FDuplicateColumns;   // list of columns that show up more than
											   //  once on page
		private const string AtSysError = " at System.";

		private NameValueCollection postCollectionValues; // save the initial posted values
		private NameValueCollection tableChanges;     // keep track of the tables in current request
		public ClientAction clientAction;			 // clientAction being processed
		private int FRowChangeController; // which EcoHandle currently initiated a client action.
		private bool FHiddenRowsSet;  // Flag used in stateless decision.
		private bool FPostCollectionValuesSet; // Flag used in LoadPost to indicate values set

		private string FAspGridId; // Id for DBWeb Grid control, if any is present

		/// <summary>
		/// Create new instance of state manager for DataSet.  We need to keep track of
		/// all the relevant information gleaned from session variables or other external
		/// places.  
		/// </summary>
		public EcoPageStateManager(Page p, EcoDataSource ds, string gridIdentifier)
		{
			page = p;
			dataSource = ds;
			dataSourceAccess = ds;
			iDataSource = ds;

			FCurrentRow = null;
			clientAction = ClientAction.None;

			postCollectionValues = new NameValueCollection();
			tableChanges = new NameValueCollection();

			// keep track of current row in Processing
			FCurrentRowHolder = 0;
		
			// init EventHandler Lists
			FErrors = new ArrayList();
			FWarnings = new ArrayList();
			FDuplicateColumns = new ArrayList();

			// keep the data source in the session, but not at design time

			if (!ClassUtils.IsDesignTime(page) && !ds.AutoUpdate && page.Session[iDataSource.GetDataSourceName(page) + 
			    "DBWebControlDataSource"] == null && ds.DataSource != null)
			{
				page.Session[iDataSource.GetDataSourceName(page) + "DBWebControlDataSource"] = ds.DataSource;
			}

			FAspGridId = gridIdentifier;

		}

		public void SetTableOrView(String DataMember, Object o)
		{
		
		}

		public ElementHandle EcoHandle(string DataMember)
		{
			return iDataSource.GetTableOrView(page, DataMember) as ElementHandle;
		}

		
		protected void SetInsertState(string DataMember, InsertState value)
		{
			page.Session[DataMember + "_InsertingRow"] = value;
		}

		protected InsertState GetInsertState(string DataMember)
		{
			Object o = page.Session[DataMember + "_InsertingRow"];
			if (o == null)
				return InsertState.NotInserting;
			// Values are compared as ints so that the boxed enum read back from the session is
			// matched by its value.
			if (Convert.ToInt32(o) == Convert.ToInt32(InsertState.Initializing))
				return InsertState.Initializing;
			if (Convert.ToInt32(o) == Convert.ToInt32(InsertState.Initialized))
				return InsertState.Initialized;
			return InsertState.NotInserting;
		}

		/// <summary>
		/// A way for a datagrid to find out if new row is being inserted 
		/// so that bordercolor can be set desirably.
		/// </summary>
		public bool IsInsertingRow()
		{
			return false;
		}

		/// <summary>
		/// A way for a datagrid to find out if new row is being inserted 
		/// so that bordercolor can be set desirably.
		/// </summary>
		public bool IsInsertingRow(string DataMember)
		{
			if (ClassUtils.IsDesignTime(page))
				return false;

			Object o = page.Session[DataMember + "_InsertingRow"];
			if (o == null)
				return false;
			return Convert.ToInt32(o) == Convert.ToInt32(InsertState.Initializing);
		}

		/// <summary>
		/// A way for a datagrid to find out if new row is being inserted 
		/// so that bordercolor can be set desirably.
		/// </summary>
		public bool IsInsertingRow(object ATableOrView)
		{
			string DataMember;
			if (ATableOrView is System.Data.DataView)
				DataMember = (ATableOrView as System.Data.DataView).Table.TableName;
			else
				DataMember = (ATableOrView as System.Data.DataTable).TableName;

			return IsInsertingRow(DataMember);
		}

		public Page GetPage()
		{
			return page;
		}

		public bool CheckPage(Page p)
		{
			return (page == p);
		}


		/// <summary>
		/// Gets list of errors just to check length.
		/// </summary>
		public ArrayList Errors
		{
			get { return FErrors; }
		}

		/// <summary>
		/// Gets list of warnings just to check length.
		/// </summary>
		public ArrayList Warnings
		{
			get { return FWarnings; }
		}

		/// <summary>
		///  count inserted and delete rows to get appropriate count
		///  for display
		/// </summary>
		protected int ChangedRowCount(string DataMember, int iToRow)
		{
			// Result is inserts minus deletes up to iToRow, which can be negative.
			return (GetInsertCount(DataMember, iToRow) - GetDeleteCount(DataMember, iToRow)); 
		}

		/// <summary>
		///  get all insert rows for the current table
		/// </summary>
		public int GetInsertCount(string DataMember, int iToRow)
		{
			return 0;
		}

		/// <summary>
		/// Returns the previous flag and then sets it, so only the first call in a request sees
		/// false.
		/// </summary>
		public bool GetPageFieldsWritten()
		{
			bool retVal = FHiddenRowsSet;
			FHiddenRowsSet = true;
			return retVal;
		}

			/// <summary>
		/// return list of values posted for page.
		/// </summary>
		public NameValueCollection PostCollectionValues
		{
			get{return postCollectionValues;}
		}

		/// <summary>
		/// The same one-shot pattern: the first call returns false and later calls return true.
		/// </summary>
		public bool GetPostCollectionValuesSet()
		{
			bool retVal = FPostCollectionValuesSet;
			FPostCollectionValuesSet = true;
			return retVal;
		}

		//
		// Given the current rowcount, up to iToRow, 
		// we need to find out how many deleted rows
		// there were when acquiring this right number
		//
		protected int AddDeletedToRowCount(string DataMember, int iToRow)
		{
			int iRowCountToUse = 0;  // will hold new row
			int iRowCounter = iToRow; 

			int iTableRowCount = GetRowCount(DataMember);
			for (int iRow = 0; iRow < iTableRowCount; iRow++)
			{
				bool bThisIsNotDeleted = ! IsRowDeleted(DataMember, iRow); 
				if (bThisIsNotDeleted)
					iRowCountToUse++;
				else
				{
					iRowCounter++;
				}

				// if row is current row, for instance
				if (iRowCountToUse > iToRow)
					break;
			}
			return iRowCounter;  
		}
		
		/// <summary>
		/// return count of delete objects registered by DbxUpdate object.
		/// </summary>
		public int GetDeleteCount(string DataMember, int iToRow)
		{
			return dataSourceAccess.GetDeleteCountFromSession(page, DataMember, iToRow);
		}

		/// <summary>
		/// Get All rows for a given ecoObject.
		/// </summary>
		protected ArrayList GetRows(ElementHandle handle, int iRow)
		{
			PropertyDescriptorCollection pdc = dataSourceAccess.GetPropertyDescriptors(handle);

			ArrayList returnArray = new ArrayList();

			for (int i = 0; i < pdc.Count; i++)
			{
				// Byte and char arrays are kept as null, so the list positions match the
				// descriptor positions.
				if ((pdc[i].PropertyType != System.Type.GetType("System.Byte[]")) &&
					pdc[i].PropertyType != System.Type.GetType("System.Char[]"))
				{
					System.Type t;
					returnArray.Add(dataSourceAccess.GetColumnValue(page, handle, pdc[i].Name, iRow, out t));
				}
				else
					returnArray.Add(null);
			}
			

			return returnArray;
		}

		/// <summary>
		/// Stores the values of the current row for a given data member in the session.
		/// </summary>
		protected void SetCurrentObject(ElementHandle handle, string DataMember)
		{
			int iRow = getCurrentRow(DataMember);
			Object anObject = null;

			if ((iRow >= 0) && (iRow < GetRowCount(DataMember)))
			{
				anObject = GetRows(handle, iRow);
			}
			// Null is stored when the current row is outside 0 to count - 1, replacing any earlier
			// snapshot.
			page.Session[DataMember + "_CurrentObj"] = anObject;
		}

		/// <summary>
		/// Gets the current object for a given table
		/// The current object is that object where the current row sits
		/// </summary>
		public object GetCurrentObject(string DataMember)
		{
			if (ClassUtils.IsDesignTime(page))
				return null;

			return page.Session[DataMember + "_CurrentObj"];
		}

		/// <summary>
		/// Gets *physical* version of current row for the various tables.
		/// We take into account deleted rows for this current version.
		/// </summary>
		public int[] CurrentRow
		{
			// The arrays are built lazily on first access from the session or the object model.
			// SetupCurrentRow fills FCurrentRow, FRowCount and FLastRow together.
			get
			{
				if (FCurrentRow == null)
					SetupCurrentRow();
				return FCurrentRow;
			}
		}

		/// <summary>
		/// Gets *logical* version of rowCount for the various tables.
		/// A *logical*version is a row count that takes into account deleted rows
		/// It's used in various programs that need rowCount.
		/// Obj.Count isn't really accurate and isn't calculatble on certain objects,
		/// notably Session objects.
		/// Note that semantics of FRowCount are non-deleted rows (logical)
		/// while the semantics of the GetRowCount function are deleted + non-deleted rows
		/// (physical)
		/// </summary>
		public int[] RowCount
		{
			get
			{
				if (FRowCount == null)
					SetupCurrentRow();
				return FRowCount;
			}
		}


		/// <summary>
		/// Gets an array of deleted rows for a given datamember
		/// </summary>
		public int[] GetDeleteRows(string DataMember)
		{
			return null;
		}

		public bool IsRowDeleted(string DataMember, int iRow)
		{
			return false;
		}

		public bool IsRowInserted(string DataMember, int iRow)
		{
			return false;
		}

		protected void AddDeletedRow(string DataMember, int value)
		{
		}

		protected void AddInsertedRow(string DataMember, int value)
		{
		}


		/// <summary>
		/// Gets the last row for a given table.
		/// The last row reflects the row that was the subject
		/// of a change when a post before was signalled.
		/// e.g. user sets col1 to 1, saves, then scrolls to next record.
		/// We know the change was applied to the user's intended record
		/// because we saved the "last row" in the posted page.
		/// </summary>
		protected int[] LastRow
		{
			get
			{
				if (FLastRow == null)
					SetupCurrentRow();
				return FLastRow;
			}
		}

		// This routine is very very funky, as we don't get the DataMember
		// for deleted and inserted objects.  We simply get a row/col path looking
		// for the "Delta" variable, which stores the update
		private void GetDeletedAndInsertedRowsForTable(string DataMember)
		{
			//
			//  handle deletion and insertion  independently, first
			//
			if (ClassUtils.IsDesignTime(page))
				return;

			for (int i = 0; i < page.Session.Count; i++)
			{
				string skey = page.Session.Keys[i];

				// Only DbxDelta keys that contain dbxDelete or dbxInsert after position 0 count.
				// The data member and row are parsed from the key itself.
				if ((skey.StartsWith("DbxDelta") && (skey.IndexOf("dbxDelete") > 0)) ||
					(skey.StartsWith("DbxDelta") && (skey.IndexOf("dbxInsert") > 0)))
				{
					//
					//  get the right row here, put into a collection
					//  and move on
					//
					string sDataMember;
					int iRow;
					int iCol;
					string sCol;   
					ClassUtils.GetRowColFromKey(skey, out sDataMember, out iRow, out iCol, out sCol);
					if (DataMember == sDataMember)
					{
						if (skey.IndexOf("dbxDelete") > 0)
							AddDeletedRow(DataMember, iRow);
						else
							AddInsertedRow(DataMember, iRow);
					}
				}
			}
		}

		protected int GetValueFromSession(string DataMember, string key)
		{
			Object o = page.Session[DataMember + key];
			if (o == null)
				return -1;
			return Convert.ToInt32(o);
		}

		/// <summary>
		/// Core routine to calculate the correct rowCount, and also to calculate
		/// the next current row.  We need to take in account deleted/inserted rows
		/// </summary>
		protected void SetupCurrentRow()
		{
			SetupCurrentRow(EcoHandles);
		}
		/// <summary>
		/// Core routine to calculate the correct rowCount, and also to calculate
		/// the next current row.  We need to take in account deleted/inserted rows
		/// </summary>
		public void SetupCurrentRow(EcoHandleCollection ecoHandles)
		{
			// All three arrays are indexed by the position of the handle in EcoHandles, which is
			// the same index IndexOfEcoDataMember returns.
			FCurrentRow = new int[ecoHandles.Count];
			FRowCount =  new int[ecoHandles.Count];
			FLastRow =  new int[ecoHandles.Count];

			for (int i = 0; i < FCurrentRow.Length; i++)
			{
				string DataMember = ecoHandles.GetName(ecoHandles[i]);

				dataSourceAccess.IsDetailObject(ecoHandles[i], true);

				if (ClassUtils.IsDesignTime(page))
				{
					FRowCount[i] = dataSourceAccess.GetPhysicalRowCount(page, ecoHandles[i]);
					FCurrentRow[i] =  -1; // assume nothing
				}
				else
				{
					// GetValueFromSession returns -1 when the key is missing. In that case the
					// physical count of the handle is used instead.
					FRowCount[i] =  GetValueFromSession(DataMember, "RowCount");

					if (FRowCount[i] < 0)
					{
						FRowCount[i] = dataSourceAccess.GetPhysicalRowCount(page, ecoHandles[i]);

					}
		

					//
					// get current row for given position
					//
					FCurrentRow[i] = GetValueFromSession(DataMember, "RowIndex");
				}


				//
				//  check for the bounds
				//
				if (FRowCount[i] > 0)
				{
					if (FCurrentRow[i] < 0)
						FCurrentRow[i] = 0; // assume the beginning
				}
				// -1 makes ForceUpdate return without writing until SetChangedValues sets a last
				// row.
				FLastRow[i] = -1; 
			}
		}

		protected EcoHandleCollection EcoHandles
		{
			get 
			{ 
				return dataSource.EcoHandles; 
			}
		}
		
		/// <summary>
		/// Gets physical rowCount for a given table
		/// We need to take into account deleted rows hence we can't
		/// use the ecoObject's count function, which returns the whole physical collection
		/// of rows.   We use this function when we need to know the rowtouse for the
		/// most recent "scroll" operation, taking into account what deltas the ecospace
		/// has posted back.   Hence when we need this info, we can't call the ecospace
		/// directly because we need to factor in deltas... hence this wrapping routine.
		/// </summary>
		public int GetRowCount(string DataMember)
		{
			// -1 means the data member is not one of this source's handles, and callers treat that
			// as no rows.
			int iIndex = dataSourceAccess.IndexOfEcoDataMember(page,DataMember);
			if (iIndex >= 0)
				return RowCount[iIndex];
			else
				return -1;
		}


		/// <summary>
		/// Gets *logcial semantics* for rowCount at a given time
		/// </summary>
		public void SetRowCount(string DataMember,  int value)
		{
			int iIndex = dataSourceAccess.IndexOfEcoDataMember(page,DataMember);
			if (iIndex >= 0)
			{
				// The in-memory count is always updated. The session copy, read back on the next
				// request, is written only at run time.
				RowCount[iIndex] = value;
				if (!ClassUtils.IsDesignTime(page))
					page.Session[DataMember + "RowCount"] = value;
			}
		}

		/// <summary>
		///  Gets the current row of the parent
		///  If this is parent, we need to default to 0,
		///  the default position.
		///  If there is no parent, we need to ignore
		/// </summary>
		public int GetParentRowForChild(string DataMember)
		{
			return getCurrentRow(DataMember);
		}
    
		/// <summary>
		/// Get *physical* rowToUse for a given table.
		/// We need to take into account deleted rows hence we can't
		/// use the ecoObject's cursor function, which returns the whole physical collection
		/// of rows.   We use this function when we need to know the rowtouse for the
		/// most recent "scroll" operation, taking into account what deltas the ecospace
		/// has posted back.   Hence when we need this info, we can't call the ecospace
		/// directly because we need to factor in deltas... hence this wrapping routine.
		/// </summary>
		public int getCurrentRow(string DataMember)
		{
			int iIndex = dataSourceAccess.IndexOfEcoDataMember(page, DataMember);
			if (iIndex >= 0)
				return CurrentRow[iIndex];
			else
				return -1;
		}

		/// <summary>
		/// Gets *physical* lastRow
		/// The lastRow reflects
		/// the row where the delta operation that just occurred was
		/// performed.  This is important because the next current
		/// row might be somewhere else, but the last row points to
		/// where the data was actually applied.
		/// </summary>
		public int getLastRow(string DataMember)
		{
			int iIndex = dataSourceAccess.IndexOfEcoDataMember(page, DataMember);
			if (iIndex >= 0)
				return FLastRow[iIndex];
			else
				return -1;
		}

		/// <summary>
		/// Sets *physical* current row for a given table
		/// </summary>
		public void setCurrentRow(string DataMember, int value)
		{
			int iIndex = dataSourceAccess.IndexOfEcoDataMember(page, DataMember);
			if (iIndex >= 0)
			{
				// The session key DataMember + "RowIndex" is what SetupCurrentRow and
				// SetChangedValues read on the next request.
				CurrentRow[iIndex] = value;
				if (!ClassUtils.IsDesignTime(page))
					page.Session[DataMember + "RowIndex"] = value;
			}
		}

		/// <summary>
		/// Sets *physical* last row for a given table
		/// </summary>
		public void setLastRow(string DataMember, int value)
		{
			int iIndex = dataSourceAccess.IndexOfEcoDataMember(page, DataMember);
			if (iIndex >= 0)
			{
				// The last row lives only in memory. SetChangedValues rebuilds it from the session
				// on each post.
				LastRow[iIndex] = value;
			}
		}

		/// <summary>
		/// Calculate the *physical* rowCount for a given table. 
		/// </summary>
		protected int CalcRowCount(string DataMember)
		{
			dataSourceAccess.GetTableOrView(page, DataMember, true, false, false);
			return -1;
		}


		/// <summary>
		/// Set the current row. 
		/// </summary>
		public void ResetCurrentRow(int iRow, string DataMember, int iDirection)
		{
			// reset current row to stay within bounds
			int iRowCount = GetRowCount(DataMember);

			// Past the end wraps to row 0, and a negative row wraps to the last row. When the row
			// count is -1 (table not found), only the negative case applies, giving iRow = -2.
			if ((iRow >= iRowCount) && (iRowCount > -1))
				iRow = 0;
			else if (iRow < 0)
				iRow = iRowCount - 1;

			bool bGoneThroughAllRows = false;

			// Walks from iRow in iDirection (1 or -1) over deleted rows. On the first step past
			// either end it wraps to the other end. On the second it settles on -1, which ends the
			// loop because the condition needs iRow >= 0.
			while ((iRow >= 0) && IsRowDeleted(DataMember, iRow))
			{
				iRow = iRow + iDirection;

				if ((iRow >= iRowCount) || (iRow < 0))
				{
					if (bGoneThroughAllRows)
					{
						iRow = -1;
					}
					else
					{
						if (iRow < 0)
							iRow = iRowCount - 1;
						else
							iRow = 0;

						bGoneThroughAllRows = true;
					}
				}
			}

			setCurrentRow(DataMember, iRow);
		}

		/// <summary>
		/// Basically, if the time comes for an ecospace to be calculated, we need
		/// to set all the top level rows to 0 or else we're in conflict with the ecospace.
		/// The ecospace assumes that all "root" and "parent" objects (top level, or parent)
		/// will be already in the zero column position because that's the "child" default
		/// cursor position.  The only thing we postback to a child is a this.Child.Filter = blah
		/// note blah comes from the master.  For all other tables, we maintain a current row cursor.
		/// </summary>
		protected ArrayList RegularizeParentRows(string DataMember)
		{
			ArrayList currentRows = new ArrayList();
			// The entry for this data member is forced to 0 and every other table keeps its
			// current row.
			int iIndex = dataSource.IndexOfEcoDataMember(page, DataMember);

			for (int i = 0; i < CurrentRow.Length; i++)
			{
				if (i == iIndex)
					currentRows.Add(0);
				else
					currentRows.Add(CurrentRow[i]);
			}

			return currentRows;
		}

		/// <summary>
		/// Gets a datarow from a row in a table or view
		/// </summary>
		private DataRow RowFromObject(Object tableOrView, int iRow)
		{
			if (tableOrView is System.Data.DataTable)
			{
				// An index past the end returns null rather than throwing. A negative index is not
				// guarded.
				if (iRow < (tableOrView as System.Data.DataTable).Rows.Count)
					return (tableOrView as System.Data.DataTable).Rows[iRow];
			}
			else if (tableOrView is System.Data.DataView)
			{
				if (iRow < (tableOrView as System.Data.DataView).Count)
					return (tableOrView as System.Data.DataView)[iRow].Row;
			}
			return null;

		}
		
		/// <summary>
		/// Gets a column associated with a datatable given an index
		/// </summary>
		protected DataColumn ColumnFromColumnName(Object table, int iColumn)
		{
			if (table is System.Data.DataTable)
			{
				return (table as System.Data.DataTable).Columns[iColumn];
			}
			else if (table is System.Data.DataView)
			{
				return (table as System.Data.DataView).Table.Columns[iColumn];
			}
			return null;
		}

		/// <summary>
		/// Save current rows.  This routine saves the current rows lest
		/// setting the last row causes current row to change i.e.
		/// ES.Child / ES.LastName = Jones; 
		/// causes a race condition where current row gets calc'd first,
		/// then lastname gets set, causing stack overflow.  we need to force
		/// the setting of last row first so that ecospace can "unsee" that
		/// change later.
		/// </summary>
		protected void SaveCurrentRows(ArrayList currentRows)
		{
			// Each current row is replaced by its last row so that writes land on the row the
			// posted page showed. The saved list is in EcoHandles order and RestoreCurrentRows
			// reads it by the same index.
			string DataMember;  // a way to map an index to a real DataSet
			for (int i = 0; i < EcoHandles.Count; i++)
			{
				DataMember = Convert.ToString(EcoHandles[i]);
				currentRows.Add(getCurrentRow(DataMember));
				setCurrentRow(DataMember, getLastRow(DataMember));
			}
		}

		
		/// <summary>
		/// Restore current row, reversing what the SaveCurrentRows function is doing.
		/// </summary>
		protected void RestoreCurrentRows(ArrayList currentRows)
		{
			string DataMember;  // a way to map an index to a real DataSet
			for (int i = 0; i < EcoHandles.Count; i++)
			{
				DataMember = Convert.ToString(EcoHandles[i]);
				setCurrentRow(DataMember, Convert.ToInt32(currentRows[i]));
			}
		}

		/// <summary>
		/// Gets a datatable from tableorView
		/// </summary>
		protected System.Data.DataTable TableFromObject(object o)
		{
			if (o is System.Data.DataView)
				return (o as System.Data.DataView).Table;
			else
				return o as System.Data.DataTable;
		}

		/// <summary>
		/// Update any ecospace reference.
		/// </summary>
		public void UpdateApplicationState(ElementHandle handle, string DataMember, int ParentRow)
		{
			// CheckParentRow returns the parent row to restore, or a negative value when there is
			// nothing to restore. The finally block restores it even when ForceUpdate throws.
			int iSaveParentRow = dataSourceAccess.CheckParentRow(this, handle, DataMember, ParentRow);

			try
			{
				ForceUpdate(handle, DataMember);
			}
			finally
			{
				if (iSaveParentRow >= 0)
					dataSourceAccess.CheckParentRow(this, handle, DataMember, iSaveParentRow);
			}
		}

		/// <summary>
		/// Check delta of all tables.
		/// </summary>
		public bool HasDelta()
		{
			for (int i = 0; i < EcoHandles.Count; i++)
			{
				if (HasDelta(EcoHandles[i].ToString()))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Check delta for table.
		/// </summary>
		public bool HasDelta(string DataMember)
		{
			if (ClassUtils.IsDesignTime(page))
				return false;

			return iDataSource.HasDelta(page, DataMember);
		}

		/// <summary>
		/// Determine if type match datamember.  i.e. Customer1 should
		/// match type of Customer based on how the metadata is defined.
		/// </summary>
		protected bool SameType(Type t, string DataMember)
		{
			return t.ToString().StartsWith(DataMember);
		}
		/// <summary>
		/// Thie is normally done automatically by the database engine if
		/// auto-update is set to true.  We need to do this manually if
		/// auto-update is set to false.
		/// </summary>
		protected void InsertObject(string DataMember)
		{
			ElementHandle handle = EcoHandle(DataMember);

			if (handle != null)
			{
				Type colClass = null;  // type to create, collectionclass if present

				//
				// strip off the 'key' value.  This is parsed before
				// we get here but the dataset doesn't handle it  30/Oct/01
				//
				int iLocOfPeriod = DataMember.IndexOf(".");
				if (iLocOfPeriod > 0)
					DataMember = DataMember.Substring(0, iLocOfPeriod);  

				dataSourceAccess.GetEcoSpace(page);
				if (colClass != null)
				{
					// create type based on class 
					Object obj = Activator.CreateInstance(handle.GetType());
				}
			}
		}

		/// <summary>
		/// This is were the logic resides to
		/// determine what state to maintain
		/// base on the clientUAction.
		/// </summary>
		/// <returns>
		///  bool indicating true if action requires new update.
		/// </returns>
		protected bool HandleClientAction(ClientAction clientAction, int ARowCount, 
			ElementHandle handle, string DataMember, int ParentRow, int RowToSet)
		{
		
			// Keeps the row in effect before the action. If errors were logged, the cursor returns
			// here instead of moving.
			int iRowCounter = FCurrentRowHolder;  // remember row
			int iDirection = 1;  // set default direction

			bool bNeedForApplyChangesTest = false;  // test for determining 
			//  whether to apply changestoTestTable
			bool bUndoTest = false;  // test for undoing

			switch(clientAction)
			{
				case ClientAction.Prev:
				{
					if (FCurrentRowHolder > 0)
					{
						page.Session[DataMember + "_LastButtonSelected"] = "Prev";
						FCurrentRowHolder -= 1;
						iDirection = -1;

						bNeedForApplyChangesTest = true;
					}
				}
					break;
				case ClientAction.Next:
				{
					//
					//  refactored so that the check for rows is in this routine.
					//
					if ((FCurrentRowHolder + 1) < GetRowCount(DataMember))
					{
						page.Session[DataMember + "_LastButtonSelected"] = "Next";
						FCurrentRowHolder += 1;

						bNeedForApplyChangesTest = true;
					}
				}
					break;
				case ClientAction.First:
				{
					page.Session[DataMember + "_LastButtonSelected"] = "First";
					FCurrentRowHolder = 0;

					bNeedForApplyChangesTest = true;
				}
					break;

				case ClientAction.Last:
				{
					page.Session[DataMember + "_LastButtonSelected"] = "Last";
					iDirection = -1;
					// ARowCount is the row count read from the session at the start of the
					// request, not the recomputed count.
					FCurrentRowHolder = ARowCount - 1;
					bNeedForApplyChangesTest = true;
				}
					break;

				case ClientAction.Undo:
				{
					dataSourceAccess.UndoLatestChange(page, handle);
					page.Session[DataMember + "_LastButtonSelected"] = "Undo";
					bUndoTest = true;
				}
					break;

				case ClientAction.UndoAll:
				{
					dataSourceAccess.UndoAllChanges(page, handle);

					page.Session[DataMember + "_LastButtonSelected"] = "UndoAll";
					bUndoTest = true;
				}
					break;

				case ClientAction.Insert:
				{
					UpdateApplicationState(handle, DataMember, ParentRow);

					dataSource.InsertRow(page, DataMember); 

					page.Session[DataMember + "_LastButtonSelected"] = "Insert";
					// The new row takes the index equal to the old count. For example, with 5 rows
					// the new row is index 5 and the count becomes 6.
					FCurrentRowHolder = GetRowCount(DataMember);

					SetRowCount(DataMember, FCurrentRowHolder + 1);

					bNeedForApplyChangesTest = false;
					// Marks the insert. The next post moves it to Initialized, and a later
					// non-Insert post removes the key.
					page.Session[DataMember + "_InsertingRow"] = InsertState.Initializing;

				}
					break;

				case ClientAction.Delete:
				case ClientAction.DeleteRow:
				{
					page.Session[DataMember + "_LastButtonSelected"] = "Delete";
					if (clientAction == ClientAction.DeleteRow)
						bNeedForApplyChangesTest = true;
					if (clientAction == ClientAction.DeleteRow)
					{
						FCurrentRowHolder = AddDeletedToRowCount(DataMember, RowToSet); 
					}
					else
						FCurrentRowHolder = getCurrentRow(DataMember);
					//
					//  first, see if there are any rows.  If there are,
					//  we can delete.  Otherwise, ignore
					//
					dataSource.DeleteRow(page, DataMember, FCurrentRowHolder);
					
				}
					break;

				case ClientAction.SetCurrentRow:
				{
					bNeedForApplyChangesTest = true;
						FCurrentRowHolder = AddDeletedToRowCount(DataMember, RowToSet); 
				}
					break;
			}  // end switch

			//
			//  check for need to apply changes to client.  If true, then
			//  issue the updates.  
			//
			if ((bNeedForApplyChangesTest) || (clientAction == ClientAction.None))
			{
				UpdateApplicationState(handle, DataMember, ParentRow);
			}

			// Delete and undo change the handle's rows, so the row count follows them.
			if (clientAction == ClientAction.Delete || clientAction == ClientAction.DeleteRow ||
				clientAction == ClientAction.Undo || clientAction == ClientAction.UndoAll)
				SetRowCount(DataMember, dataSourceAccess.GetPhysicalRowCount(page, handle));

			// ResetCurrentRow also skips deleted rows and writes the result to the session.
			if (FErrors.Count > 0)
				ResetCurrentRow(iRowCounter, DataMember, iDirection);
			else
				ResetCurrentRow(FCurrentRowHolder, DataMember, iDirection);

			// set new rowCount after this is all done
			if (clientAction != ClientAction.Delete &&
				clientAction != ClientAction.Insert &&
				clientAction != ClientAction.Undo)
				SetRowCount(DataMember, GetRowCount(DataMember));

			return bNeedForApplyChangesTest;
		}

		/// <summary>
		/// Gets client action from post.
		/// </summary>
		private ClientAction GetClientAction(NameValueCollection postCollection, 
			string DataMember, 
			ref int RowToSet, ref bool bNewRow)
		{
			// A missing session value converts to 0, not -1.
			int rowCount = Convert.ToInt32(page.Session[DataMember + "RowCount"]);
			ClientAction clientAction = ClientAction.None;

			if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "Next"))
				clientAction = ClientAction.Next;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "Prev"))
				clientAction = ClientAction.Prev;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "First"))
				clientAction = ClientAction.First;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "Last"))
				clientAction = ClientAction.Last;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "ApplyToServer"))
				clientAction = ClientAction.Apply;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "RefreshData"))
				clientAction = ClientAction.Refresh;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "Delete"))
			{
				if ((rowCount - GetDeleteCount(DataMember, -1) == 0))
					clientAction = ClientAction.NoAction;  // deletion of only record possible
				else
					clientAction = ClientAction.Delete;
			}
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "Insert"))
			{
				if ((dataSource.DataSource is System.Data.DataView) &&
					(!ClassUtils.IsEmpty((dataSource.DataSource as System.Data.DataView).Sort)))
				{
					// we can't insert until being inseted data brings us back into index
					clientAction = ClientAction.NoAction;  
				}
				else
				{
					clientAction = ClientAction.Insert;
					bNewRow = true;
				}
			}
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "Undo"))
				clientAction = ClientAction.Undo;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "UndoAll"))
				clientAction = ClientAction.UndoAll;
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "_SetCurrentRow"))
			{
				// The row number comes from the post as "DataMember:_SetCurrentRow".
				// Convert.ToInt32 throws on a value that is not numeric.
				RowToSet = Convert.ToInt32(postCollection[DataMember + ":_SetCurrentRow"]);
				clientAction = ClientAction.SetCurrentRow;
			}
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "_DeleteRow"))
			{
				if ((rowCount - GetDeleteCount(DataMember, -1) == 0))
					clientAction = ClientAction.NoAction;  // deletion of only record possible
				else
					clientAction = ClientAction.DeleteRow;
				RowToSet = Convert.ToInt32(postCollection[DataMember + ":_DeleteRow"]);
			}
			else if (ClassUtils.PostCollectionHasValue(postCollection, DataMember, "_CancelChange"))
				clientAction = ClientAction.NoAction; // cancel change on client handler

			return clientAction;
		}


		private void SetTablesUpdated(string DataMember, bool value)
		{
		}


		public void SetChangedValues(NameValueCollection postCollection)
		{
			// THIS IS VITAL -- we need to start up the entire structure
			// for the eco space
			dataSourceAccess.SetEcoSpaceActive(page,true);

			for (int i = 0; i < EcoHandles.Count; i++)
			{
				SetChangedValues(postCollection, EcoHandles[i],
					EcoHandles.GetName(i));
			}
		}


		protected void UpdateCursorHandles(ElementHandle handle, int currentRow)
		{
			for (int i = 0; i < EcoHandles.Count; i++)
			{
				if (EcoHandles[i] != handle)
				{
					ElementHandle relativeHandle = EcoWebUtils.GetRootHandle(EcoHandles[i]);
					if (relativeHandle is CursorHandle)
					{
						ElementHandle rootHandle = EcoWebUtils.GetRootHandle(relativeHandle);
						if (rootHandle == handle)
						{
							// Moves each detail handle driven by this root onto the new row and resets
							// its count and current row, in the session too.
							dataSourceAccess.CheckParentRow(this, EcoHandles[i], EcoHandles.GetName(i), currentRow);
						}
					}
				}
			}
		}


		protected void SetChangedValues(NameValueCollection postCollection,
			ElementHandle handle,
			string DataMember)
		{
			bool bApplyUpdate = false;  // main flag setting for doing POST cycle at end of server handler
			bool bInserting = false;    // flag to track whether row is inserting, for use later 

			int iRequestedRow = -1;   // row that client is requesting, NoAction if none
			int iParentRow = -1;      // parent row in scenarios of detail table
			int iColRowCount = -1;    // server-supplied row count to cross check from client

			// A missing row count or row index reads as 0, because Convert.ToInt32 of null is 0; a
			// missing parent row or last row reads as -1.
			iColRowCount = Convert.ToInt32(page.Session[DataMember + "RowCount"]);
			FCurrentRowHolder = Convert.ToInt32(page.Session[DataMember  + "RowIndex"]);
			iParentRow = GetValueFromSession(DataMember, "FirstParentRow");
			int iLastLastRow = GetValueFromSession(DataMember, "LastRow");

			// A detail with no parent row kept takes the row that its parent table showed.
			CursorHandle parentCursor = EcoWebUtils.GetRootHandle(handle) as CursorHandle;
			if (iParentRow == -1 && parentCursor != null)
				iParentRow = getLastRow(EcoHandles.GetName(parentCursor.RootHandle));


			//
			//  clear the aggregate value list.  Note that we can't be too picky
			//  about this because the aggregate values can be referenced by the subclasser
			//  for any potential table after the change, whether it be the one posted
			//  or another.
			//
			RemoveAggKeyForColumn(DataMember, "");
			page.Session.Remove(DataMember + "_LastButtonSelected");
			// Moves an insert started on the previous post to its second stage before this post's
			// action is decided.
			if (GetInsertState(DataMember) == InsertState.Initializing)
				SetInsertState(DataMember, InsertState.Initialized);

			//
			// with no last row kept, the posted values belong to the current row
			//
			if (iLastLastRow == -1)
				setLastRow(DataMember, FCurrentRowHolder);
			else
				setLastRow(DataMember, iLastLastRow);

			// store off the post collection values to use for control
			// binding later.
			postCollectionValues.Clear();
			// The post values are copied because ForceUpdate reads postCollectionValues later,
			// possibly from HandleClientAction.
			for (int i = 0; i < postCollection.Count; i++)
				postCollectionValues.Add(
					postCollection.GetKey(i),
					postCollection.Get(i));

			// from the values, determine the requested clientaction and
			// store off the "currentrow" requested, thus defining what the change is about
			clientAction = GetClientAction(postCollection, DataMember, 
				ref iRequestedRow, ref bInserting);

			// Returning here also skips the cursor handle update and the current-object snapshot
			// for this data member.
			if (clientAction == ClientAction.NoAction)
				return; // this helps in the case of delete row image of end user interaction

			// update the client view.
			if (clientAction == ClientAction.None)
			{	
				// With no button pressed, the posted field values are still written to the last
				// row.
				UpdateApplicationState(handle, DataMember, iParentRow);
			}

			// update the ecoObject view

			if ((clientAction != ClientAction.Apply) &&
				(clientAction != ClientAction.None))
			{
				bApplyUpdate = HandleClientAction(clientAction, iColRowCount, 
					handle, DataMember, iParentRow, iRequestedRow);

			}
			
			// handle special case of apply changes to server
			if (clientAction == ClientAction.Apply)
			{
				page.Session[DataMember + "_LastButtonSelected"] = "ApplyToServer";

				if ((clientAction == ClientAction.Apply) ||
					(clientAction == ClientAction.None))
				{
					dataSourceAccess.DoOnApplyChanges(page);
				}

			}
			else if (clientAction == ClientAction.Refresh)
			{
				page.Session[DataMember + "_LastButtonSelected"] = "RefreshData";
				dataSourceAccess.DoOnRefresh(page);
			}
			
			// turn off flag thta says update is needed
			// note that final apply and refresh also do these but
			// here to emphasize that the update gets turned off when
			// actions are over
			if (bApplyUpdate || (clientAction == ClientAction.Insert))
			{
				SetTablesUpdated(DataMember, false);

				// catch case where table isn't update'd and client tries to scroll
				// to force the update, causing a disconnect update issue
				page.Session[DataMember + "_LastButtonSelected"] = "Insert";
				// allow user code for initing a new row
				dataSourceAccess.DoOnScroll(DataMember, getCurrentRow(DataMember), getLastRow(DataMember));

				// mark this table at the originating point as we need to 
				// logically block all post lookups for this table as the client
				// will issue a state call.
				for (int i = 0; i < dataSource.EcoHandles.Count; i++)
				{
					if (dataSource.EcoHandles[i].ToString() == DataMember)
						FRowChangeController = i;
				}
			}


			// Any action other than Insert ends an insert in progress.
			if (clientAction != ClientAction.Insert)
				page.Session.Remove(DataMember + "_InsertingRow");


			// Detail cursor handles rooted on this handle follow the new current row.
			UpdateCursorHandles(handle, getCurrentRow(DataMember));

			clientAction = ClientAction.None;

			// The snapshot is taken last so that it reflects the final current row.
			SetCurrentObject(handle, DataMember);
		}

		protected bool UnwritableColumn(string dataType)
		{
			if ((dataType.IndexOf("System.Byte[]") >= 0) ||
				(dataType.IndexOf("System.TimeSpan") >= 0) ||
				(dataType.IndexOf("System.Object") >= 0))
				return true;
			return false;
		}

		//
		//  check to see which descriptor in this descriptor collection
		//  is requested.
		//
		protected PropertyDescriptor GetPropertyDescriptorByName(
			PropertyDescriptorCollection pdc, string sColumn, out int MemberIndex)
		{
			MemberIndex = -1;
			for (int i = 0; i < pdc.Count; i++)
			{
				if (pdc[i].Name == sColumn)
				{
					MemberIndex = i;
					return pdc[i];
				}
			}
			return null;
		}

		public bool UpdateChanges(NameValueCollection changedValues, 
			ElementHandle handle,
			PropertyDescriptorCollection pdc, 
			string DataMember, int iRow)
		{

			string columnName;
			string origValue = null, colValue;

			bool bChangeMade = false;

			// We need to only update objects if they've
			// defintely been changed.  Hence for all properties, if they fail
			// to change, we assume 
			// there'ls no change, so we don't assign and off we go.

			//
			// This is a collection of name value pairs.   Take the values and
			// stick them into the appropriate column for the company
			// database, being careful not to update or set key columns.
			//

			// start the process of enlisting
			dataSourceAccess.GetEcoObject(handle, iRow);


			for (int i = 0; i < changedValues.Count; i++)
			{
				try
				{
					columnName = changedValues.GetKey(i);

					//
					//  check for known error sceanrario.  If for 
					//  some reason the datalist has a list of columns
					//  that are the same, the page will try to set
					//  a single column more than once, which won't work
					//  and screwup.  this fix sees to it that at least
					//  the user continues on.  Of course, we should warn.
					//
					if (FDuplicateColumns.IndexOf(columnName) >= 0)
					{
						// A duplicated column only produces a warning. Its value is still
						// processed below.
						string s = BdwResources.GetString("DuplicateColumn");
						LogWarning(columnName +  ": " + s);
						 
					}

					int iMemberIndex;
					PropertyDescriptor pd = 
						GetPropertyDescriptorByName(pdc, columnName, out iMemberIndex);

					if (pd == null) // column name not in ecoobject
						continue;

					string propType = pd.PropertyType.ToString();

					if (UnwritableColumn(propType))  // just ignore unwritable columns
						continue;

					Type ColumnType;
					// Both values are compared as strings, with the property type passed so
					// CompareObjects can interpret them. An unchanged value is never written.
					origValue = Convert.ToString(dataSourceAccess.GetColumnValue(page, handle, columnName, iRow, out ColumnType)); // make the value, always treat as string

					colValue = changedValues[columnName]; // get value to check
					//
					//  if these two don't match, then assume an update
					//  and post changes back.
					//
					if (!ClassUtils.CompareObjects(origValue, colValue, propType))
					{
						bChangeMade = true;
						// The key is built before the write so that a failed write can remove the
						// matching session entry in HandleException.
						string keyToUse = ClassUtils.GenKeyName("DbxDelta", 
							DataMember, iRow, iMemberIndex, origValue, FCurrentRow);

						try
						{
							dataSourceAccess.SetColumnValue(page, handle, iRow, pd, colValue);

							// A written column invalidates its cached totals, averages, minimums
							// and maximums, so the next GetAggregateValue recomputes them.
							RemoveAggKeyForColumn(DataMember, columnName);
						}
						catch (System.Exception exp)
						{
							// no extended handling.  For errors, we had that confusion before, now
							// we're just popping up errors, not fields during integrity errors.
							HandleException(exp, keyToUse, false);
						}
					}
				}
				catch(System.Exception exp)
				{
					// no extended handling.  For errors, we had that confusion before, now
					// we're just popping up errors, not fields during integrity errors.
					HandleException(exp, "", false);
				}

			}
			return bChangeMade;
		}

		/// <summary>
		/// A little wonky, but fine for the moment...
		/// this gets the datafield name from a followup
		/// postCollection.  That collection is supposed to have
		/// it listed, but it doesn't always.
		/// </summary>
		protected string FindColumnNameForColumnControl(PropertyDescriptorCollection pdc,
			string postKey,
			NameValueCollection postCollection,
			string DataMember)
		{
			// The hidden row index and row count fields, and the DBWid_ companion fields, are not
			// data fields.
			if ((postKey == DataMember + "RowIndex") ||
				(postKey == DataMember + "RowCount") ||
				(postKey.StartsWith("DBWid_")))
				return null;

			string columnName = null;
			for (int i = 0; i < postCollection.Count; i++)
			{
				string key = postCollection.GetKey(i);
				// The companion field "DBWid_" + key holds "DataMember:Column". Only values for
				// this data member yield the column part after the colon.
				if (key == "DBWid_" + postKey)
				{
					columnName = postCollection.Get(i).ToString();
					if (columnName.StartsWith(DataMember + ":"))
					{
						return columnName.Substring(columnName.IndexOf(":") + 1);
					}
				}
			}
			return null;
		}

		protected bool GridColumnNotUsed(PropertyDescriptor pd)
		{
			string propType = pd.PropertyType.ToString();
			return (UnwritableColumn(propType) ||
				(propType.IndexOf("System.Char[]") >= 0));
		}

		protected string FindBoundColumnNameForGrid(string GridId,
			ref int iGridColumns)
		{
			Object o = page.Session[GridId + Convert.ToString(iGridColumns)];
			if (o != null)
			{
				iGridColumns++;
				return o.ToString();
			}
				return null;
		}

		protected string FindColumnNameForGrid(PropertyDescriptorCollection pdc,
			string sKey,
			ref int iGridColumns)
		{
			// The grid id must occur after position 0 of the posted key, because the key is
			// prefixed by the grid's own id. The suffix is tried as grid id plus 0 to 1999.
			if (sKey.IndexOf(FAspGridId) > 0)
			{
				for (int J = 0; J < 2000; J++)
				{
					if (sKey.EndsWith(FAspGridId + Convert.ToString(J)))
					{
						// iGridColumns is shared across all posted keys of one ForceUpdate pass.
						// Each matching grid key takes the next usable property descriptor, so the
						// order of posted keys decides which column a value lands in.
						while ((iGridColumns < pdc.Count) &&
							GridColumnNotUsed(pdc[iGridColumns]))
							iGridColumns++;

						if (iGridColumns < pdc.Count)
						{
							iGridColumns++;
							return pdc[iGridColumns - 1].Name;
						}
					}
				}
			}
			return null;
		}

		private ArrayList GetGridControls(
			NameValueCollection postCollection,
			string DataMember)
		{
			ArrayList aList = new ArrayList();
			for (int i = 0; i < postCollection.Count; i++)
			{
				string key = postCollection.GetKey(i);
				string value = postCollection.Get(i).ToString();
				// Each entry is the posted grid id followed by FAspGridId, which is the prefix
				// that grid cell keys start with.
				if (key.StartsWith("DBWebDataGrid:" + DataMember))
				{
					aList.Add(value + FAspGridId);
				}
			}
			return aList;
		}

		private bool IsGridColumn(string sKey, ArrayList AList, out string GridID)
		{
			GridID = null;
			for (int i = 0; i < AList.Count; i++)
			{
				string sValue = AList[i].ToString();
				if (sKey.StartsWith(sValue))
				{
					// GridID is the part of the entry before FAspGridId.
					GridID = sValue.Substring(0, sValue.IndexOf(FAspGridId));
					return true;
				}
			}
			return false;
		}

		protected int GridColumnCount(string sKey)
		{
			if (ClassUtils.IsDesignTime(page))
				return 0;

			int iWhere = sKey.IndexOf(FAspGridId);
			if (iWhere > 0)
			{
				string GridID = sKey.Substring(0, iWhere);

				Object o = page.Session[GridID + FAspGridId];
				if (o != null)
					return (Convert.ToInt32(o) + 1);
			}
			return 0;
		}

		protected int GetPushButtonCount(string sKey, out int iCurrentIndex)
		{
			iCurrentIndex = 0;

			if (ClassUtils.IsDesignTime(page))
				return 0;

			int iWhere = sKey.IndexOf(FAspGridId);
			if (iWhere > 0)
			{
				string GridID = sKey.Substring(0, iWhere);

				Object o = page.Session[GridID + "_GridPushButtonCount"];
				if (o != null)
				{
					// The index is the text after the last ":_ctl". Convert.ToInt32 throws if that
					// text is not numeric.
					string sIndex = sKey.Substring(sKey.LastIndexOf(":_ctl") + ":_ctl".Length);
					iCurrentIndex = Convert.ToInt32(sIndex);
					return Convert.ToInt32(o);
				}
			}
			return 0;
		}

		protected bool IsPushButton(string sKey)
		{
			int iCurrentIndex;
			int iTotalButtons = GetPushButtonCount(sKey, out iCurrentIndex);
			// Controls with an index below the stored push button count are treated as the grid's
			// buttons, not as cells.
			if (iCurrentIndex < iTotalButtons)
				return true;
			else
				return false;
		}


		protected string FindColumnName(PropertyDescriptorCollection pdc,
			string postKey, ArrayList GridList,
			NameValueCollection postCollection,
			ref int iColumns, string DataMember)
		{
			string GridID = null;   
			if (IsGridColumn(postKey, GridList, out GridID))
			{
				//
				//  check key in posted back collection.  If it doesn't match,
				//  then ignore since we have two grid columns in this page.
				//
				if (postCollection["DBWebDataGrid:" + DataMember] != GridID)
					return null;
				
				
				//
				//  check invalid bound column set.  If true, always return null 
				//  for no goofy errors.
				//
				if (iColumns == 0)
				{
					Object o = page.Session[GridID + "_InvalidBoundColumns"];
					if ((o != null) && (Convert.ToBoolean(o)))
						throw new System.Exception(BdwResources.GetString("InvalidGridColumns") + ":" + GridID);
				}
				
				//
				//  check page buttons.  If this is one of the pushbutton post
				//  backs, then simply return null for next field name 
				//
				if (IsPushButton(postKey))
					return null;

				Object o1 = page.Session[GridID + "_AutoGenerateColumns"];
				if ((o1 == null) || (Convert.ToBoolean(o1)))
				{
					return FindColumnNameForGrid(pdc, postKey, ref iColumns);
				}
				else 
				{
					return FindBoundColumnNameForGrid(GridID, ref iColumns);
				}
			}
			else 
			{
				return FindColumnNameForColumnControl(pdc, postKey, postCollection, DataMember);
			}
		}

		/// <summary>
		/// Take all fields currently pushed into ecospace and writ to cursor
		/// </summary>
		public void ForceUpdate(ElementHandle handle,
			string DataMember)
		{
			string key;
			string columnName;

			PropertyDescriptorCollection pdc = dataSourceAccess.GetPropertyDescriptors(handle);

			// if there is valid rowsets then try to update them.
			int iRowCount = dataSourceAccess.GetPhysicalRowCount(page, handle);
			// With no physical rows nothing is written.
			if (iRowCount > 0)
			{
				try
				{
					int iLastRow = getLastRow(DataMember);
					if (iLastRow == -1)
						return;

					FDuplicateColumns.Clear();

					// build table of changed columns
					NameValueCollection changedFieldCollection = new NameValueCollection();

					int iGridColumns = 0; // grid index counter

					ArrayList gridControls = GetGridControls(postCollectionValues, DataMember);

					// each item in requestQueryValues 
					// is a field in datasource (usually) or a POST BACK request
					for (int i = 0; i < postCollectionValues.Count; i++)
					{
						key = postCollectionValues.GetKey(i);

						//
						//  check field name.  Use DataGrid logic to compute
						//  field name if the grid is there
						//
						columnName = FindColumnName(pdc, key, gridControls, 
							postCollectionValues, ref iGridColumns,
							DataMember);

						// Null or empty names are keys that map to no column, such as buttons and
						// hidden fields.
						if ((columnName != null) && (columnName != ""))
						{
							// The first value posted for a column wins. Later ones only mark the
							// column as duplicated.
							if (changedFieldCollection[columnName] == null)
							{
								changedFieldCollection.Add(columnName, postCollectionValues.Get(i));
							}
							else
							{
								//
								//  track problem
								//
								FDuplicateColumns.Add(columnName);
								// A column name that was already collected still consumed a grid
								// slot. Stepping the counter back keeps later grid keys lined up
								// with their descriptors.
								iGridColumns--;  // readjust by one
							}
						}
					}

					// apply change to EcoSpace table
					if ((changedFieldCollection.Count > 0) && (handle != null))
						UpdateChanges(changedFieldCollection, handle, pdc, DataMember, iLastRow);

				}
				catch(System.Exception exp)
				{
					/*
					 *  Errors from this routine are really to be considered ignorable.  The main reason being
					 *  that the posted page is not the correct page.  This means you made a change to the wrapper
					 *  table while you were in the child table (for instance).   Rather than disrupt things
					 *  with errors pointing to setting values that look incorrect, we simply go notify people
					 *  that they have an un-applied change pending.
					 */
					// no extended handling.  For errors, we had that confusion before, now
					// we're just popping up errors, not fields during integrity errors.
					HandleException(exp, "", false);       
				}
			}
		}


		public void HandleException(System.Exception exp, string UpdateKey, bool bExtended)   
		{
			// The message is only cut at " at System." when that text begins after position 15.
			// Cutting uses finalPos - 1, so the character just before the marker is dropped too.
			int iStartPosition = 15;


			if (UpdateKey != "")
				page.Session.Remove(UpdateKey);

			string errorMsg = exp.Message;   // get the message and let's see what we can do with it.

			//
			//  cut the message off at the first "at System." stack frame
			//
			int finalPos = errorMsg.IndexOf(AtSysError);
			if (finalPos > iStartPosition)
				errorMsg = errorMsg.Substring(0, finalPos - 1);

			//
			//  if escape valve, then don't assign extended error.
			//
			if (!bExtended && (FErrors.IndexOf(errorMsg) >= 0))
			{
				return;
			}

			// otherwise stick error into client error, warning lists
			if (FErrors.IndexOf(errorMsg) < 0)
				FErrors.Add(errorMsg);
		}

		/// <summary>
		/// Stores off warning for display at rendering stage of page cycle.
		/// </summary>
		public void LogWarning(string sMsg)
		{
			if (FWarnings.IndexOf(sMsg) < 0)
				FWarnings.Add(sMsg);
		}

		/// <summary>
		/// Creates a datatable that's based off the error list.
		/// We use this to bind to a datagrid for error display
		/// </summary>
		protected DataTable GetErrorTable(bool bWarnings)
		{
			// The single column's title is the plural or singular text depending on the count.
			// Each message becomes one row.
			DataTable errorTable = new DataTable();

			string sTitle;
			if (bWarnings)
			{
				if (FWarnings.Count > 1)
					sTitle = BdwResources.GetString("WarningText");
				else
					sTitle = BdwResources.GetString("OneWarningText");
			}
			else
			{
				if (FErrors.Count > 1)
					sTitle = BdwResources.GetString("ErrorsText");
				else
					sTitle = BdwResources.GetString("OneErrorText");
			}


			errorTable.Columns.Add(sTitle, Type.GetType("System.String")); // title

			// build up header colums and types (will be the same for all rows)	

			int iErrorCounter;
			if (bWarnings)
				iErrorCounter = FWarnings.Count;
			else
				iErrorCounter = FErrors.Count;

			for (int i = 0; i < iErrorCounter; i++)
			{
				DataRow errorRow = errorTable.NewRow();

				if (bWarnings)
					errorRow[0] = FWarnings[i].ToString();
				else
					errorRow[0] = FErrors[i].ToString();

				errorTable.Rows.Add(errorRow);
			}

			return errorTable;
		}

		/// <summary>
		/// Clear out 'stuck' error at top of state manager.
		/// </summary>
		public bool ClearLastError(string DataMember, bool bVerifyInErrorState)
		{
			//
			//  need to verify flag is set so we don't clear out the
			//  correct state one cycle early
			//
			if (bVerifyInErrorState)
			{
				Object o = page.Session[DataMember + "_ErrorState"];
				if (o == null)
					return false;
			}

			// Scans from the last session key backwards and removes only the first "DbxDelta" key
			// it meets, treating that as the change that raised the error.
			for (int i = page.Session.Count - 1; i >= 0; i--)
			{
				string key = page.Session.Keys[i];
				if (key.StartsWith("DbxDelta"))
				{
					page.Session.Remove(key);
					break;
				}
			}
			// force next row
			ResetCurrentRow(0, DataMember, 1);
			page.Session.Remove(DataMember + "_ErrorState");

			return true;
		}

		/// <summary>
		/// Creates a HTML error fragment
		/// </summary>
		public string ErrorHtml(string DataMember)
		{
			if (FErrors.Count == 0)
				return "";

			//
			// create and bind a grid to the error messages
			//

			StringWriter gridHTML = new StringWriter();
			HtmlTextWriter output = new HtmlTextWriter(gridHTML);

			DataGrid errorGrid = new DataGrid();

			errorGrid.ID = "errorGrid";
			errorGrid.DataSource = GetErrorTable(false);
			errorGrid.BorderWidth = dataSource.ErrorDlgBorderWidth; 
			errorGrid.BackColor = dataSource.ErrorDlgBackColor; 
			errorGrid.ForeColor = dataSource.ErrorDlgForeColor; 
			errorGrid.BorderColor = dataSource.ErrorDlgBorderColor; 
			errorGrid.DataBind();

			errorGrid.RenderControl(output);


			// clear out errors so we don't re render
			Errors.Clear();

			//
			//	clear last 'delta' entry.  That entry is what caused the error.
			//
			if (!ClearLastError(DataMember, true))
				page.Session[DataMember + "_ErrorState"] = true;


			return gridHTML.ToString() + "<br>";
		}


		/// <summary>
		/// Creates a HTML warning fragment
		/// </summary>
		public string WarningsHtml(string DataMember)
		{
			if (FWarnings.Count == 0)
				return "";

			//
			// create and bind a grid to the warning messages
			//

			StringWriter gridHTML = new StringWriter();
			HtmlTextWriter output = new HtmlTextWriter(gridHTML);

			DataGrid errorGrid = new DataGrid();

			errorGrid.ID = "errorGrid";
			errorGrid.DataSource = GetErrorTable(true);
			errorGrid.BorderWidth = dataSource.ErrorDlgBorderWidth; 
			errorGrid.BackColor = dataSource.ErrorDlgBackColor; 
			errorGrid.ForeColor = dataSource.ErrorDlgForeColor; 
			errorGrid.BorderColor = dataSource.ErrorDlgBorderColor; 
			errorGrid.DataBind();

			errorGrid.RenderControl(output);


			// clear out warnings so we don't re render
			FWarnings.Clear();

			return gridHTML.ToString() + "<br>";
		}

		protected void RegisterAggKey(string AggKey)
		{
			// Starts numbering at the count of existing _AggKey entries, then probes upward until
			// a free slot is found, because removals leave gaps. For example, with _AggKey:0 and
			// _AggKey:2 present, the count is 2, slot 2 is taken, and slot 3 is used.
			int iUniqueKey = 0;
			string s;
			for (int i = 0; i < page.Session.Count; i++)
			{
				s = page.Session.Keys[i];
				if (s.StartsWith("_AggKey:"))
				{
					iUniqueKey++;
				}
			}
			s = "_AggKey:" + Convert.ToString(iUniqueKey);
			while (page.Session[s] != null)
			{
				iUniqueKey++;
				s = "_AggKey:" + Convert.ToString(iUniqueKey);
			}
			page.Session.Add(s, AggKey);
		}

		protected void RemoveAggKeyForColumn(string DataMember, string ColumnName)
		{
			string s;
			for (int i = page.Session.Count - 1; i >= 0; i--)
			{
				s = page.Session.Keys[i];
				if (s.StartsWith("_AggKey:"))
				{
					string AggKey = Convert.ToString(page.Session[s]);
					// An empty ColumnName matches every registered aggregate, so every cached
					// aggregate and its registration key are removed.
					if ((AggKey.IndexOf("_Aggs" + DataMember + ":" + ColumnName) >= 0) ||
						ClassUtils.IsEmpty(ColumnName))
					{
						// Both the cached aggregate under its own key and the _AggKey registration
						// entry pointing at it are removed, so neither is left behind.
						page.Session.Remove(AggKey);
						page.Session.Remove(s);
					}
				}
			}
		}

		protected double UpdateAggregateTotal(string DataMember, string ColumnName, bool getAvg, bool ignoreNullValues)
		{
			ElementHandle handle = dataSourceAccess.GetTableOrView(page, DataMember, true, false, false) as ElementHandle;

			double crtTotal = 0;
			Object o = null;
			int iNullCount = 0;

			int iRows = dataSourceAccess.GetPhysicalRowCount(page, handle); 
			for (int i = 0; i < iRows; i++)
			{
				if (ClassUtils.IsDesignTime(page) || (!IsRowDeleted(DataMember, i)))
				{
					System.Type t;
					o = dataSourceAccess.GetColumnValue(page, handle, ColumnName, i, out t);
					if ((o != null) && !(o is System.DBNull))
					{
						crtTotal += Convert.ToDouble(o);
					}
					else 
					{
						iNullCount++;
					}
				}
			}
			if (getAvg)
			{
				if (ignoreNullValues)
				{
					// Average example: 4 rows with one null and a total of 30. Ignoring nulls
					// gives 30 / 3 = 10, otherwise 30 / 4 = 7.5. When the divisor is zero, the
					// total is returned undivided (0 when no values were summed).
					if (iRows - iNullCount> 0)
						crtTotal/= (iRows - iNullCount);
				}
				else if (iRows > 0)
					crtTotal/= (iRows);
			}
			return crtTotal;
		}


		/// <summary>
		/// Null sorts before any value and two nulls are equal. The comparison type is taken from
		/// o1 only; types not listed below compare as equal (0).
		/// </summary>
		protected int ObjectCompare(Object o1, Object o2)
		{
			int iVal = 0;

			if (o1 == null)
			{
				if (o2 != null)
					iVal = -1;
			}
			else if (o2 == null)
			{
				if (o1 != null)
					iVal = 1;
			}
			else
			{
				System.Type t = o1.GetType();
				if (t == System.Type.GetType("System.String"))
				{
					iVal = o1.ToString().CompareTo(o2.ToString());
				}
				else if (t == System.Type.GetType("System.Double"))
				{
					iVal = Convert.ToDouble(o1).CompareTo(Convert.ToDouble(o2));
				}
				else if (t == System.Type.GetType("System.Int32"))
				{
					iVal = Convert.ToInt32(o1).CompareTo(Convert.ToInt32(o2));
				}
				else if (t == System.Type.GetType("System.Int16"))
				{
					iVal = Convert.ToInt16(o1).CompareTo(Convert.ToInt16(o2));
				}
				else if (t == System.Type.GetType("System.UInt32"))
				{
					iVal = Convert.ToUInt32(o1).CompareTo(Convert.ToUInt32(o2));
				}
				else if (t == System.Type.GetType("System.UInt16"))
				{
					iVal = Convert.ToUInt16(o1).CompareTo(Convert.ToUInt16(o2));
				}
				else if (t == System.Type.GetType("System.Int64"))
				{
					iVal = Convert.ToInt64(o1).CompareTo(Convert.ToInt64(o2));
				}
				else if (t == System.Type.GetType("System.DateTime"))
				{
					iVal = Convert.ToDateTime(o1).CompareTo(Convert.ToDateTime(o2));
				}
				else if (t == System.Type.GetType("System.Decimal"))
				{
					iVal = Convert.ToDecimal(o1).CompareTo(Convert.ToDecimal(o2));
				}
				else if (t == System.Type.GetType("System.Single"))
				{
					iVal = Convert.ToSingle(o1).CompareTo(Convert.ToSingle(o2));
				}
				else if (t == System.Type.GetType("System.Char"))
				{
					iVal = Convert.ToChar(o1).CompareTo(Convert.ToChar(o2));
				}
			}
			return iVal;
		}

		/// <summary>
		/// Updates an aggregate value for a given table
		/// </summary>
		protected object UpdateAggregateMinOrMax(string DataMember, string ColumnName, bool bMin, bool ignoreNull)
		{
			ElementHandle handle = dataSourceAccess.GetTableOrView(page, DataMember, false, false, false) as ElementHandle;

			int iRows = dataSourceAccess.GetPhysicalRowCount(page, handle); 
			object o = null, ret = null;
			for (int i = 0; i < iRows; i++)
			{
				if (ClassUtils.IsDesignTime(page) || (!IsRowDeleted(DataMember, i)))
				{
					System.Type t;
					o = dataSourceAccess.GetColumnValue(page, handle, ColumnName, i, out t);
					if (((o != null) && !(o is System.DBNull)) || (!ignoreNull))
					{
						if (ret == null)
						{
							if (!(o is System.DBNull))
								ret = o;
						}
						else
						{
							// A null or DBNull value is not compared. For a minimum, it resets the
							// result to null when nulls are not ignored.
							if ((o == null) || (o is System.DBNull))
							{
								if (bMin)
									ret = null;
							}
							else 
							{
								int iCompare = ObjectCompare(ret, o);
								if (bMin && (iCompare > 0))
								{
									ret = o;
								}
								else if (!bMin && (iCompare < 0))
								{
									ret = o;
								}
							}
						}
					}
				}
			}
			return ret;
		}

		protected object GetMinForField(string DataMember, string ColumnName, bool ignoreNullValues)
		{
			string key = "_Aggs" + DataMember + ":" + ColumnName + ":_AggMin";
			object ret;
			if (ClassUtils.IsDesignTime(page))
				ret = null;
			else
				ret = page.Session[key];
			// Null results cannot be told apart from a missing session entry, so a null minimum or
			// maximum is recomputed on every call and registered again each time.
			if (ret == null)
			{
				ret = UpdateAggregateMinOrMax(DataMember, ColumnName, true, ignoreNullValues);
				if (!ClassUtils.IsDesignTime(page))
				{
					RegisterAggKey(key);
					page.Session[key] = ret;
				}
			}
			return ret;
		}

		protected object GetMaxForField(string DataMember, string ColumnName, bool ignoreNullValues)
		{
			string key = "_Aggs" + DataMember + ":" + ColumnName + ":_AggMax";

			object ret;
			if (ClassUtils.IsDesignTime(page))
				ret = null;
			else
				ret = page.Session[key];
			if (ret == null)
			{
				ret = UpdateAggregateMinOrMax(DataMember, ColumnName, false, ignoreNullValues);
				if (!ClassUtils.IsDesignTime(page))
				{
					RegisterAggKey(key);
					page.Session[key] = ret;
				}
			}
			return ret;
		}

		protected object GetTotalOrAvgForField(string DataMember, string ColumnName, 
			bool getAvg, bool ignoreNulls)
		{
			string key;
			if (getAvg)
				key = ClassUtils.GenKeyForAggregate(DataMember, ColumnName, ignoreNulls, "_AggAvg");
			else
				key = ClassUtils.GenKeyForAggregate(DataMember, ColumnName, ignoreNulls, "_AggTotal");

			object ret;
			// At design time the session is neither read nor written, so the value is always
			// computed fresh.
			if (ClassUtils.IsDesignTime(page))
				ret = null;
			else
				ret = page.Session[key];
			if (ret == null)
			{
				ret = UpdateAggregateTotal(DataMember, ColumnName, getAvg, ignoreNulls);
				if (!ClassUtils.IsDesignTime(page))
				{
					RegisterAggKey(key);
					page.Session[key] = ret;
				}
			}
			return ret;
		}

		protected object AggCount(string DataMember, string ColumnName, bool ignoreNullValues)
		{
			// Starts from the logical row count and subtracts one for each null or DBNull value
			// when nulls are ignored.
			int iCount = GetRowCount(DataMember);
			if (ignoreNullValues)
			{
				ElementHandle handle = dataSourceAccess.GetTableOrView(page, DataMember, true, false, false) as ElementHandle;
				for (int i = 0; i < iCount; i++)
				{
					if (ClassUtils.IsDesignTime(page) || (!IsRowDeleted(DataMember, i)))
					{
						System.Type t;
						object obj = dataSourceAccess.GetColumnValue(page, handle, ColumnName, i, out t);
						if (obj == null || (obj is System.DBNull))
							iCount--;
					}
				}
			}
			return iCount;
		}


		/// <summary>
		/// Gets an aggregate value based on the aggType settings
		/// Note how we check to see if the aggregate was already 
		/// calculated, storing it in a session variable.   This
		/// helps to ameliorate the use of almost unusable implementations
		/// (e.g. Avg).   Each time the aggregate is updated, we nuke the
		/// session variables.
		/// </summary>
		public object GetAggregateValue(string DataMember,
			string ColumnName, AggType aggType, bool ignoreNullValues)
		{
			object retObj = null;

			switch (aggType)
			{
				case AggType.Avg:
					// Sum and Avg are always returned as double. Count is an int, and Min and Max
					// keep the column's own type.
					retObj = Convert.ToDouble(GetTotalOrAvgForField(DataMember, ColumnName, true, ignoreNullValues));
					break;
				case AggType.Sum:
					retObj = Convert.ToDouble(GetTotalOrAvgForField(DataMember, ColumnName, false, ignoreNullValues));
					break;
				case AggType.Count:
					retObj = AggCount(DataMember, ColumnName, ignoreNullValues);
					break;
				case AggType.Min:
					retObj = GetMinForField(DataMember, ColumnName, ignoreNullValues);
					break;
				case AggType.Max:
					retObj = GetMaxForField(DataMember, ColumnName, ignoreNullValues);
					break;
			} // end if
			return retObj;
		}


	}

}
