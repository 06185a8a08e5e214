// Stand-in for the object-space framework (Elrevia.Eco.*): the element wrappers through which handles
// show objects and lists of objects, and the static type of a handle.
using System;
using System.Collections;
using Elrevia.Eco.Handles;

namespace Elrevia.Eco.Interfaces
{
	public interface IUmlType
	{
		Type ObjectType { get; }
	}
}

namespace Elrevia.Eco.ObjectRepresentation
{
	using Elrevia.Eco.Interfaces;

	public interface IElement
	{
		object AsObject { get; }
		IElementCollection GetAsCollection();
	}

	public interface IObject : IElement
	{
	}

	public interface IElementCollection : IElement
	{
		IElement this[int index] { get; }
		bool SupportsAddNew { get; }
		IElement AddNew();
	}

	public interface IStaticContext
	{
		IUmlType StaticUmlType { get; }
	}

	internal class ObjectElement : IObject
	{
		private readonly object FObject;

		internal ObjectElement( object o ) {
			FObject = o;
		}

		public object AsObject {
			get {
				return FObject;
			}
		}

		public IElementCollection GetAsCollection() {
			return new ElementCollection(new ArrayList(new object[] { FObject }), null, FObject.GetType(), null);
		}
	}

	/// <summary>
	/// A list of objects; AddNew creates an object of the element type in the space and, for the list
	/// of an association, adds it to the owner's list.
	/// </summary>
	internal class ElementCollection : IElementCollection
	{
		private readonly IList FList;
		private readonly EcoSpace FSpace;
		private readonly Type FElementType;
		private readonly object FOwner;

		internal ElementCollection( IList list, EcoSpace space, Type elementType, object owner ) {
			FList = list;
			FSpace = space;
			FElementType = elementType;
			FOwner = owner;
		}

		public object AsObject {
			get {
				return FList;
			}
		}

		public IElementCollection GetAsCollection() {
			return this;
		}

		public IElement this[int index] {
			get {
				return new ObjectElement(FList[index]);
			}
		}

		public bool SupportsAddNew {
			get {
				return FSpace != null && !FList.IsFixedSize && FElementType.GetConstructor(Type.EmptyTypes) != null;
			}
		}

		public IElement AddNew() {
			return new ObjectElement(FSpace.AddNew(FList, FElementType, FOwner));
		}
	}

	internal class UmlClass : IUmlType
	{
		private readonly Type FType;

		internal UmlClass( Type type ) {
			FType = type;
		}

		public Type ObjectType {
			get {
				return FType;
			}
		}
	}
}
