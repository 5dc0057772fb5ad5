/*
 * One shared instance serves every empty sequence: MoveNext is always false, Reset does nothing,
 * and Current throws because no element ever exists.
 */
namespace Reflector.Metadata
{
	using System;
	using System.Collections;

	/// <summary>
	/// The shared enumerator of an empty collection.
	/// </summary>
	internal sealed class EmptyEnumerator : IEnumerator
	{
		private static readonly EmptyEnumerator instance = new EmptyEnumerator();

		private EmptyEnumerator()
		{
		}

		public static IEnumerator GetInstance()
		{
			return instance;
		}

		public bool MoveNext()
		{
			return false;
		}

		public void Reset()
		{
		}

		public object Current
		{
			get { throw new InvalidOperationException(); }
		}
	}
}
