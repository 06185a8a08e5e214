// Stand-in for the object-space framework (Elrevia.Eco.*): handles that show the objects of an EcoSpace
// as lists of rows to data-bound code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Elrevia.Eco.Interfaces;
using Elrevia.Eco.ObjectRepresentation;
using Elrevia.Eco.Services;

namespace Elrevia.Eco.Handles
{
	/// <summary>
	/// Shows its element as rows: the objects of a list element, the one object of a single element,
	/// none while there is no element. The rows are read from the element at each call.
	/// </summary>
	public abstract class ElementHandle : Component, IList, ITypedList, IEcoServiceProvider, IStaticContext
	{
		public abstract IElement Element { get; }

		internal abstract EcoSpace Space { get; }

		/// <summary>
		/// The static type of a row, known whether or not the space is active.
		/// </summary>
		internal abstract Type ElementType { get; }

		public object RenderElement( IElement element ) {
			return element == null ? null : element.AsObject;
		}

		/// <summary>
		/// The rows are read from the element at each call, so there is no cached list to rebuild.
		/// </summary>
		public void EnsureBindingList() {
		}

		private IList Rows {
			get {
				IElement element = Element;
				if (element == null)
					return new object[0];
				if (element is IElementCollection)
					return (IList)element.AsObject;
				return new object[] { RenderElement(element) };
			}
		}

		public int Count {
			get {
				return Rows.Count;
			}
		}

		public object this[int index] {
			get {
				return Rows[index];
			}
			set {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Deletes the row's object from the space.
		/// </summary>
		public void RemoveAt( int index ) {
			Space.Delete(this[index]);
		}

		public int IndexOf( object value ) {
			return Rows.IndexOf(value);
		}

		public bool Contains( object value ) {
			return Rows.Contains(value);
		}

		public void CopyTo( Array array, int index ) {
			Rows.CopyTo(array, index);
		}

		public IEnumerator GetEnumerator() {
			return Rows.GetEnumerator();
		}

		int IList.Add( object value ) {
			throw new NotSupportedException();
		}

		void IList.Insert( int index, object value ) {
			throw new NotSupportedException();
		}

		void IList.Remove( object value ) {
			throw new NotSupportedException();
		}

		void IList.Clear() {
			throw new NotSupportedException();
		}

		bool IList.IsReadOnly {
			get {
				return false;
			}
		}

		bool IList.IsFixedSize {
			get {
				return false;
			}
		}

		bool ICollection.IsSynchronized {
			get {
				return false;
			}
		}

		object ICollection.SyncRoot {
			get {
				return this;
			}
		}

		/// <summary>
		/// A descriptor for each public property of the static row type, so an empty list has them too.
		/// </summary>
		public PropertyDescriptorCollection GetItemProperties( PropertyDescriptor[] listAccessors ) {
			Type type = ElementType;
			if (type == null)
				return new PropertyDescriptorCollection(null);
			PropertyInfo[] members = EcoSpace.Members(type);
			PropertyDescriptor[] descriptors = new PropertyDescriptor[members.Length];
			for (int i = 0; i < members.Length; i++)
				descriptors[i] = new EcoPropertyDescriptor(this, members[i]);
			return new PropertyDescriptorCollection(descriptors);
		}

		public string GetListName( PropertyDescriptor[] listAccessors ) {
			return Site == null ? "" : Site.Name;
		}

		public object GetEcoService( Type serviceType ) {
			EcoSpace space = Space;
			return space == null ? null : space.GetEcoService(serviceType);
		}

		public IUmlType StaticUmlType {
			get {
				Type type = ElementType;
				return type == null ? null : new UmlClass(type);
			}
		}
	}

	/// <summary>
	/// The root of a chain of handles: it holds the space, or the type to create it from, and no element.
	/// </summary>
	public class ReferenceHandle : ElementHandle
	{
		private EcoSpace FEcoSpace;
		private Type FEcoSpaceType;

		public EcoSpace EcoSpace {
			get {
				return FEcoSpace;
			}
			set {
				FEcoSpace = value;
			}
		}

		public Type EcoSpaceType {
			get {
				return FEcoSpaceType != null || FEcoSpace == null ? FEcoSpaceType : FEcoSpace.GetType();
			}
			set {
				FEcoSpaceType = value;
			}
		}

		public override IElement Element {
			get {
				return null;
			}
		}

		internal override EcoSpace Space {
			get {
				return FEcoSpace;
			}
		}

		internal override Type ElementType {
			get {
				return null;
			}
		}

		internal Type FindClass( string name ) {
			EcoSpace space = FEcoSpace;
			if (space == null && EcoSpaceType != null)
				space = (EcoSpace)Activator.CreateInstance(EcoSpaceType);
			return space == null ? null : space.FindClass(name);
		}
	}

	/// <summary>
	/// A handle whose rows are derived from those of its root handle.
	/// </summary>
	public abstract class DerivedHandle : ElementHandle
	{
		private ElementHandle FRootHandle;

		public ElementHandle RootHandle {
			get {
				return FRootHandle;
			}
			set {
				FRootHandle = value;
			}
		}

		internal override EcoSpace Space {
			get {
				return FRootHandle == null ? null : FRootHandle.Space;
			}
		}
	}

	/// <summary>
	/// Its element is its root's row at Position; no position is -1.
	/// </summary>
	public class CursorHandle : DerivedHandle
	{
		private int FPosition = -1;

		public int Position {
			get {
				return FPosition;
			}
			set {
				FPosition = value;
			}
		}

		public override IElement Element {
			get {
				IElement rootElement = RootHandle == null ? null : RootHandle.Element;
				if (rootElement == null)
					return null;
				IElementCollection rows = rootElement.GetAsCollection();
				if (FPosition < 0 || FPosition >= ((IList)rows.AsObject).Count)
					return null;
				return rows[FPosition];
			}
		}

		internal override Type ElementType {
			get {
				return RootHandle == null ? null : RootHandle.ElementType;
			}
		}
	}

	/// <summary>
	/// Lists "&lt;Class&gt;.allInstances", every object of that class in the space, or
	/// "self.&lt;Member&gt;", the list member of its root's element.
	/// </summary>
	public class ListHandle : DerivedHandle
	{
		private string FExpression;

		public string Expression {
			get {
				return FExpression;
			}
			set {
				FExpression = value;
			}
		}

		private string[] Parts {
			get {
				string[] parts = FExpression == null ? new string[0] : FExpression.Split('.');
				return parts.Length == 2 ? parts : null;
			}
		}

		public override IElement Element {
			get {
				EcoSpace space = Space;
				string[] parts = Parts;
				if (space == null || !space.Active || parts == null)
					return null;
				if (parts[0] == "self") {
					IElement rootElement = RootHandle.Element;
					object owner = RenderElement(rootElement);
					PropertyInfo member = owner == null ? null : owner.GetType().GetProperty(parts[1]);
					if (member == null)
						return null;
					return new ElementCollection((IList)member.GetValue(owner, null), space, ElementType, owner);
				}
				Type type = parts[1] == "allInstances" ? space.FindClass(parts[0]) : null;
				return type == null ? null : new ElementCollection(space.Extent(type), space, type, null);
			}
		}

		internal override Type ElementType {
			get {
				string[] parts = Parts;
				if (parts == null || RootHandle == null)
					return null;
				if (parts[0] == "self") {
					Type rootType = RootHandle.ElementType;
					PropertyInfo member = rootType == null ? null : rootType.GetProperty(parts[1]);
					return member == null ? null : ItemType(member.PropertyType);
				}
				ElementHandle root = RootHandle;
				while (root is DerivedHandle)
					root = ((DerivedHandle)root).RootHandle;
				return root is ReferenceHandle && parts[1] == "allInstances" ? ((ReferenceHandle)root).FindClass(parts[0]) : null;
			}
		}

		private static Type ItemType( Type listType ) {
			if (listType.IsArray)
				return listType.GetElementType();
			foreach (Type face in listType.GetInterfaces()) {
				if (face.IsGenericType && face.GetGenericTypeDefinition() == typeof(IList<>))
					return face.GetGenericArguments()[0];
			}
			return typeof(object);
		}
	}

	/// <summary>
	/// Reads and writes a property of a row's object; a write goes through the space, which records it
	/// for undo and puts the object on the dirty list.
	/// </summary>
	internal class EcoPropertyDescriptor : PropertyDescriptor
	{
		private readonly ElementHandle FHandle;
		private readonly PropertyInfo FMember;

		internal EcoPropertyDescriptor( ElementHandle handle, PropertyInfo member ) : base(member.Name, null) {
			FHandle = handle;
			FMember = member;
		}

		public override Type ComponentType {
			get {
				return FMember.DeclaringType;
			}
		}

		public override Type PropertyType {
			get {
				return FMember.PropertyType;
			}
		}

		public override bool IsReadOnly {
			get {
				return !FMember.CanWrite;
			}
		}

		public override bool CanResetValue( object component ) {
			return false;
		}

		public override void ResetValue( object component ) {
		}

		public override bool ShouldSerializeValue( object component ) {
			return false;
		}

		public override object GetValue( object component ) {
			return component == null ? null : FMember.GetValue(component, null);
		}

		public override void SetValue( object component, object value ) {
			EcoSpace space = FHandle.Space;
			if (space != null)
				space.SetMember(component, FMember, value);
			else
				FMember.SetValue(component, value, null);
			OnValueChanged(component, EventArgs.Empty);
		}
	}
}
