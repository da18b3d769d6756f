/*
 * A list used as a stack with a fixed size: pushing at Limit drops the oldest item at index 0, so
 * with limit 5 the sixth push evicts the first. Stack lists items oldest first, while Peek and Pop
 * act on the newest item and throw when the list is empty.
 */
using System.Collections.Generic;

namespace OpenSplash.Logging.Mobile
{
	class LimitedStack<T>
	{
		public int Limit { get; private set; }

		List<T> stack;
		public IEnumerable<T> Stack
		{
			get
			{
				return stack;
			}
		}

		public LimitedStack(int limit = 5)
		{
			Limit = limit;
			stack = new List<T>(limit);
		}

		public void Push(T item)
		{
			if (stack.Count == Limit) {
				stack.RemoveAt (0);
			}

			stack.Add(item);
		}

		public T Peek()
		{
			return stack[stack.Count - 1];
		}

		public void Pop()
		{
			stack.RemoveAt (stack.Count - 1);
		}

		public int Count
		{
			get
			{
				return stack.Count;
			}
		}
	}
}
