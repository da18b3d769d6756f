/*
 * The values are set only by the constructor; where both System and this namespace are imported,
 * the name Tuple is ambiguous.
 */
namespace OpenSplash.Utils
{
	/// <summary>
	/// Three values kept together.
	/// </summary>
	public class Tuple<T1, T2, T3>
	{
		public T1 First { get; private set; }
		public T2 Second { get; private set; }
		public T3 Third { get; private set; }

		public Tuple(T1 first, T2 second, T3 third)
		{
			First = first;
			Second = second;
			Third = third;
		}
	}
}
