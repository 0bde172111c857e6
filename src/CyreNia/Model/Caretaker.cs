using System;
using System.Collections.Generic;

namespace CyreNia.Model
{
	/// <summary>
	/// Keeps the last stored snapshot of each object, by the object's ID: the state a project had
	/// when it was last loaded, made or saved, which later states are compared with.
	/// </summary>
	public sealed class Caretaker
	{
		private static readonly Caretaker instance = new Caretaker();

		private readonly Dictionary<Guid, IMemento> mementos = new Dictionary<Guid, IMemento>();

		private readonly object gate = new object();

		private Caretaker()
		{
		}

		/// <summary>
		/// Gets the one caretaker of the application.
		/// </summary>
		public static Caretaker Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Whether a snapshot is kept for the key.
		/// </summary>
		public bool HasKey(Guid key)
		{
			lock (gate)
			{
				return mementos.ContainsKey(key);
			}
		}

		/// <summary>
		/// The snapshot kept for the key, or null.
		/// </summary>
		public IMemento GetMemento(Guid key)
		{
			lock (gate)
			{
				IMemento memento;
				return mementos.TryGetValue(key, out memento) ? memento : null;
			}
		}

		/// <summary>
		/// Keeps the snapshot for the key, in place of any kept before.
		/// </summary>
		public void SetMemento(Guid key, IMemento memento)
		{
			if (memento == null)
				throw new ArgumentNullException("memento");
			lock (gate)
			{
				mementos[key] = memento;
			}
		}

		/// <summary>
		/// Forgets the snapshot kept for the key.
		/// </summary>
		public void RemoveMemento(Guid key)
		{
			lock (gate)
			{
				mementos.Remove(key);
			}
		}
	}
}
