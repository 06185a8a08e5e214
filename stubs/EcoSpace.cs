// Stand-in for the object-space framework (Elrevia.Eco.*): an object space of plain C# objects, kept in
// memory, with undo, a dirty list and a store in process memory for each EcoSpace type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Elrevia.Eco.Services;

namespace Elrevia.Eco.Handles
{
	/// <summary>
	/// A page's space is a subclass that names its classes, for example
	/// <c>public ShopSpace() : base(typeof(Customer), typeof(Order)) {}</c>. The classes are plain C#
	/// classes with public properties; a list-typed property holds the objects of an association to many.
	/// </summary>
	public class EcoSpace : IEcoServiceProvider
	{
		private class StoredObject
		{
			public Type Type;
			public Dictionary<string, object> Values = new Dictionary<string, object>();
		}

		private class Store
		{
			public int NextId;
			public readonly SortedDictionary<int, StoredObject> Objects = new SortedDictionary<int, StoredObject>();
		}

		private static readonly Dictionary<Type, Store> FStores = new Dictionary<Type, Store>();

		private readonly Type[] FClasses;
		private readonly Dictionary<Type, ArrayList> FExtents = new Dictionary<Type, ArrayList>();
		private readonly Dictionary<object, int> FIds = new Dictionary<object, int>();
		private readonly UndoService FUndoService = new UndoService();
		private readonly DirtyListService FDirtyListService = new DirtyListService();
		private readonly PersistenceService FPersistenceService;
		private bool FActive;

		protected EcoSpace( params Type[] classes ) {
			FClasses = classes;
			FPersistenceService = new PersistenceService(this);
		}

		/// <summary>
		/// Becoming active loads copies of what the store of this space's type holds; becoming inactive
		/// drops the objects, their undo blocks and the dirty list.
		/// </summary>
		public bool Active {
			get {
				return FActive;
			}
			set {
				if (value == FActive)
					return;
				FExtents.Clear();
				FIds.Clear();
				FUndoService.ClearAllUndoBlocks();
				FDirtyListService.Clear();
				FActive = value;
				if (value)
					Load();
			}
		}

		public object GetEcoService( Type serviceType ) {
			foreach (object service in new object[] { FUndoService, FDirtyListService, FPersistenceService }) {
				if (serviceType.IsInstanceOfType(service))
					return service;
			}
			return null;
		}

		/// <summary>
		/// The objects of a class, the list that "&lt;Class&gt;.allInstances" shows; null while inactive.
		/// </summary>
		public IList Extent( Type type ) {
			return FActive ? ExtentOf(type) : null;
		}

		/// <summary>
		/// Creates an object of a class of the space; it stays on the dirty list until it is saved.
		/// </summary>
		public object Create( Type type ) {
			object o = Activator.CreateInstance(type);
			Store store = GetStore();
			lock (store)
				FIds[o] = ++store.NextId;
			ExtentOf(type).Add(o);
			FDirtyListService.Add(o);
			return o;
		}

		internal Type FindClass( string name ) {
			return Array.Find(FClasses, t => t.Name == name);
		}

		internal object AddNew( IList list, Type type, object owner ) {
			object o = Create(type);
			ArrayList extent = ExtentOf(type);
			if (owner != null)
				list.Add(o);
			Changed(() => {
				list.Remove(o);
				extent.Remove(o);
			}, o, owner);
			return o;
		}

		internal void SetMember( object o, PropertyInfo member, object value ) {
			object oldValue = member.GetValue(o, null);
			member.SetValue(o, value, null);
			Changed(() => member.SetValue(o, oldValue, null), o);
		}

		/// <summary>
		/// Takes the object out of its extent and out of every association list that holds it.
		/// </summary>
		internal void Delete( object o ) {
			List<Action> reverts = new List<Action>();
			ArrayList touched = new ArrayList();
			touched.Add(o);
			foreach (ArrayList objects in FExtents.Values) {
				foreach (object owner in objects) {
					foreach (PropertyInfo member in Members(owner.GetType())) {
						IList list = IsAssociation(member) ? member.GetValue(owner, null) as IList : null;
						int index = list == null ? -1 : list.IndexOf(o);
						if (index >= 0) {
							list.RemoveAt(index);
							reverts.Add(() => list.Insert(index, o));
							touched.Add(owner);
						}
					}
				}
			}
			ArrayList extent = ExtentOf(o.GetType());
			int at = extent.IndexOf(o);
			if (at >= 0) {
				extent.RemoveAt(at);
				reverts.Add(() => extent.Insert(at, o));
			}
			Changed(() => {
				for (int i = reverts.Count - 1; i >= 0; i--)
					reverts[i]();
			}, touched.ToArray());
		}

		/// <summary>
		/// Stores the object's values, or removes it from the store when it has left the space, and
		/// takes it off the dirty list.
		/// </summary>
		internal void Save( object o ) {
			int id;
			if (o == null || !FIds.TryGetValue(o, out id))
				return;
			Store store = GetStore();
			lock (store) {
				if (ExtentOf(o.GetType()).Contains(o)) {
					StoredObject stored = new StoredObject();
					stored.Type = o.GetType();
					foreach (PropertyInfo member in Members(stored.Type)) {
						if (IsAssociation(member)) {
							List<int> ids = new List<int>();
							IList list = member.GetValue(o, null) as IList;
							if (list != null) {
								foreach (object item in list) {
									int itemId;
									if (item != null && FIds.TryGetValue(item, out itemId))
										ids.Add(itemId);
								}
							}
							stored.Values[member.Name] = ids.ToArray();
						}
						else if (member.CanWrite)
							stored.Values[member.Name] = member.GetValue(o, null);
					}
					store.Objects[id] = stored;
				}
				else
					store.Objects.Remove(id);
			}
			FDirtyListService.Remove(o);
		}

		internal static bool IsAssociation( PropertyInfo member ) {
			return typeof(IList).IsAssignableFrom(member.PropertyType) && !member.PropertyType.IsArray;
		}

		internal static PropertyInfo[] Members( Type type ) {
			return Array.FindAll(type.GetProperties(BindingFlags.Public | BindingFlags.Instance),
				p => p.GetIndexParameters().Length == 0);
		}

		private void Changed( Action revert, params object[] touched ) {
			foreach (object o in touched)
				FDirtyListService.Add(o);
			FUndoService.Record(() => {
				revert();
				foreach (object o in touched)
					FDirtyListService.Add(o);
			});
		}

		private ArrayList ExtentOf( Type type ) {
			ArrayList extent;
			if (!FExtents.TryGetValue(type, out extent)) {
				extent = new ArrayList();
				FExtents[type] = extent;
			}
			return extent;
		}

		private Store GetStore() {
			lock (FStores) {
				Store store;
				if (!FStores.TryGetValue(GetType(), out store)) {
					store = new Store();
					FStores[GetType()] = store;
				}
				return store;
			}
		}

		private void Load() {
			Store store = GetStore();
			lock (store) {
				Dictionary<int, object> loaded = new Dictionary<int, object>();
				foreach (KeyValuePair<int, StoredObject> entry in store.Objects) {
					object o = Activator.CreateInstance(entry.Value.Type);
					loaded[entry.Key] = o;
					FIds[o] = entry.Key;
					ExtentOf(entry.Value.Type).Add(o);
				}
				foreach (KeyValuePair<int, StoredObject> entry in store.Objects) {
					object o = loaded[entry.Key];
					foreach (KeyValuePair<string, object> value in entry.Value.Values) {
						PropertyInfo member = entry.Value.Type.GetProperty(value.Key);
						if (IsAssociation(member)) {
							IList list = member.GetValue(o, null) as IList;
							if (list == null) {
								list = (IList)Activator.CreateInstance(member.PropertyType);
								member.SetValue(o, list, null);
							}
							list.Clear();
							foreach (int id in (int[])value.Value) {
								if (loaded.ContainsKey(id))
									list.Add(loaded[id]);
							}
						}
						else
							member.SetValue(o, value.Value, null);
					}
				}
			}
		}
	}
}
