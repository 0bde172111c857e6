using System;

namespace CyreNia.Model
{
	/// <summary>
	/// A snapshot of an object's state, compared by value with a later one.
	/// </summary>
	public interface IMemento
	{
		/// <summary>
		/// The object the snapshot was taken of, or <see cref="Guid.Empty"/>.
		/// </summary>
		Guid Id { get; }
	}
}
