// Stand-in for the object-space framework (Elrevia.Eco.*): its service contracts and the in-memory
// services of an EcoSpace (undo blocks, dirty list, and a store in process memory per EcoSpace type).
using System;
using System.Collections;
using System.Collections.Generic;
using Elrevia.Eco.Handles;

namespace Elrevia.Eco.Services
{
	public interface IEcoServiceProvider
	{
		object GetEcoService(Type serviceType);
	}

	public interface IUndoService
	{
		IList UndoList { get; }
		void StartUndoBlock();
		void UndoLatest();
		void ClearAllUndoBlocks();
	}

	public interface IDirtyListService
	{
		IList AllDirtyObjects();
	}

	public interface IPersistenceService
	{
		void UpdateDatabaseWithList(IList objects);
	}

	/// <summary>
	/// Each change records how to revert it in the open block; StartUndoBlock closes that block when it
	/// holds entries, UndoLatest reverts the newest block, and ClearAllUndoBlocks drops every block
	/// without reverting it.
	/// </summary>
	internal class UndoService : IUndoService
	{
		private List<Action> FOpenBlock = new List<Action>();
		private readonly ArrayList FClosedBlocks = new ArrayList();

		public IList UndoList {
			get {
				return ArrayList.ReadOnly(FClosedBlocks);
			}
		}

		public void StartUndoBlock() {
			if (FOpenBlock.Count > 0) {
				FClosedBlocks.Add(FOpenBlock);
				FOpenBlock = new List<Action>();
			}
		}

		public void UndoLatest() {
			StartUndoBlock();
			if (FClosedBlocks.Count == 0)
				return;
			List<Action> block = (List<Action>)FClosedBlocks[FClosedBlocks.Count - 1];
			FClosedBlocks.RemoveAt(FClosedBlocks.Count - 1);
			for (int i = block.Count - 1; i >= 0; i--)
				block[i]();
		}

		internal void Record(Action revert) {
			FOpenBlock.Add(revert);
		}

		public void ClearAllUndoBlocks() {
			FOpenBlock.Clear();
			FClosedBlocks.Clear();
		}
	}

	internal class DirtyListService : IDirtyListService
	{
		private readonly ArrayList FObjects = new ArrayList();

		public IList AllDirtyObjects() {
			return new ArrayList(FObjects);
		}

		internal void Add(object o) {
			if (o != null && !FObjects.Contains(o))
				FObjects.Add(o);
		}

		internal void Remove(object o) {
			FObjects.Remove(o);
		}

		internal void Clear() {
			FObjects.Clear();
		}
	}

	/// <summary>
	/// Writes objects of its space into the store of the space's type: an object still in the space is
	/// stored with its values, one that has left it is removed from the store.
	/// </summary>
	internal class PersistenceService : IPersistenceService
	{
		private readonly EcoSpace FSpace;

		internal PersistenceService(EcoSpace space) {
			FSpace = space;
		}

		public void UpdateDatabaseWithList(IList objects) {
			foreach (object o in objects)
				FSpace.Save(o);
		}
	}
}
