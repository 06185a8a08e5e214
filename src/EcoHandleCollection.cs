using System;
using System.Collections;
using System.ComponentModel.Design;
using System.Reflection;
using System.Web.UI;
using Elrevia.Eco.Handles;

namespace Elrevia.Data.Web.Eco
{
	/// <summary>
	/// The data source's handles in order, each under the name that bound controls use as its table name:
	/// the name SetName gave it, else its site's name.
	/// </summary>
	public class EcoHandleCollection : CollectionBase
	{
		private readonly Hashtable FNames = new Hashtable();
		private EcoPageStateManager FPageStateManager;

		public ElementHandle this[int index] {
			get {
				return (ElementHandle)List[index];
			}
		}

		public int Add( ElementHandle handle ) {
			return List.Add(handle);
		}

		public int IndexOf( object handle ) {
			return List.IndexOf(handle);
		}

		public int IndexOf( string name ) {
			if (name != null) {
				for (int i = 0; i < Count; i++) {
					if (GetName(i) == name)
						return i;
				}
			}
			return -1;
		}

		public string GetName( int index ) {
			ElementHandle handle = this[index];
			string name = FNames[handle] as string;
			if (name == null && handle.Site != null)
				name = handle.Site.Name;
			return name;
		}

		public string GetName( ElementHandle handle ) {
			int i = IndexOf(handle);
			return i < 0 ? null : GetName(i);
		}

		public ElementHandle GetHandleByName( string name ) {
			int i = IndexOf(name);
			return i < 0 ? null : this[i];
		}

		public void SetName( int index, string name ) {
			FNames[this[index]] = name;
		}

		/// <summary>
		/// Gives a name that no handle has yet to the handle held by the page's field of that name, and
		/// returns its index; -1 when no field of the page with that name holds one of the handles.
		/// </summary>
		public int SetName( Page page, string name ) {
			if (page == null)
				return -1;
			FieldInfo field = page.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			int index = field == null ? -1 : IndexOf(field.GetValue(page));
			if (index >= 0)
				SetName(index, name);
			return index;
		}

		public EcoPageStateManager PageStateManager {
			get {
				return FPageStateManager;
			}
			set {
				FPageStateManager = value;
			}
		}

		/// <summary>
		/// True for a handle that lists rows: not a cursor, and not a root reference handle.
		/// </summary>
		public static bool IsValidHandleType( ElementHandle handle ) {
			return handle != null && !(handle is CursorHandle) && !(handle is ReferenceHandle);
		}
	}

	/// <summary>
	/// The collection editor of EcoDataSource.EcoHandles.
	/// </summary>
	public class EcoHandlesEditor : CollectionEditor
	{
		public EcoHandlesEditor( Type type ) : base(type) {}
	}

	/// <summary>
	/// The state managers of a data source, one for each page.
	/// </summary>
	public class EcoPageStateManagerCollection : ArrayList
	{
		public EcoPageStateManager FindPageStateManager( Page page ) {
			foreach (EcoPageStateManager manager in this) {
				if (manager.CheckPage(page))
					return manager;
			}
			return null;
		}
	}

	public enum ClientAction
	{
		None,
		NoAction,
		Next,
		Prev,
		First,
		Last,
		Apply,
		Refresh,
		Insert,
		Delete,
		DeleteRow,
		Undo,
		UndoAll,
		SetCurrentRow
	}

	public enum InsertState
	{
		NotInserting,
		Initializing,
		Initialized
	}

	public static class EcoWebUtils
	{
		/// <summary>
		/// The handle that the given one is rooted on; null for a root handle or null.
		/// </summary>
		public static ElementHandle GetRootHandle( ElementHandle handle ) {
			DerivedHandle derived = handle as DerivedHandle;
			return derived == null ? null : derived.RootHandle;
		}
	}
}
