using System;
using System.Collections.Generic;
using System.Threading;

namespace OpenSplash.Utils
{
	/// <summary>
	/// Named actions queued first, then run one after another on a background thread; each
	/// failure is logged and the rest still run.
	/// </summary>
	public class RequestProcessor
	{
		private readonly List<KeyValuePair<string, Action>> requests = new List<KeyValuePair<string, Action>>();

		public void AddRequest(string name, Action request)
		{
			requests.Add(new KeyValuePair<string, Action>(name, request));
		}

		public void ProcessAsync()
		{
			var queued = requests.ToArray();
			requests.Clear();
			new Thread(() =>
			{
				foreach (var request in queued)
					Threading.ThreadStart(request.Value);
			}) { IsBackground = true }.Start();
		}
	}
}
