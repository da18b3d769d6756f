using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;

namespace OpenSplash.Logging.Mobile
{
	/// <summary>
	/// Sends formatted lines to a TCP server on a background thread. Render only queues lines, so
	/// callers never wait on the network.
	/// </summary>
	abstract class BaseNetAppender : BaseAppender
	{
		AutoResetEvent messageQueueSync;
		Queue<string> messageQueue;
		TcpClient client;
		protected abstract string Address { get; }
		protected abstract int Port { get; }

		public BaseNetAppender(LoggingContext ctx)
			: base(ctx)
		{
			//do nothing here as our address and port may depend on child class' construction
		}

		/// <summary>
		/// Subclasses must call this at the end of their own constructor, after Address, Port and
		/// Enabled are set. If Enabled is false at that point, the queue is never created.
		/// </summary>
		protected void Initialise()
		{
			if (Enabled) {
				messageQueue = new Queue<string> ();
				messageQueueSync = new AutoResetEvent (false);

				new Thread (
					ts => OpenSplash.Utils.Threading.ThreadStart (() => {
						try {
							var ip = IPAddress.Parse (Address);
							// Address must parse as an IP literal, and TcpClient connects to that
							// address itself.
							client = new TcpClient (ip.AddressFamily);
							client.Connect (ip, Port);
							LogToSocket ();
						} catch (Exception) {
							// Any failure to connect or write disables this appender, so later
							// events are dropped rather than queued.
							Enabled = false;
							//do nothing. simply ensure any socket appenders are disabled.
						}
					})
				).Start ();
			}
		}

		protected override void Render(string logString, LoggingEvent loggingEvent)
		{
			// Callers and the socket thread share the queue, so every access goes through this
			// lock.
			lock (messageQueue) {
				messageQueue.Enqueue (logString);
			}
			messageQueueSync.Set();
		}

		private void LogToSocket ()
		{
			using (var sw = new StreamWriter (client.GetStream ())) {
				while (true) {
					// Each Set wakes the thread once. The inner loop then drains everything
					// queued, so signals that come close together are not lost.
					messageQueueSync.WaitOne ();

					while (true) {
						string nextMessage;
						lock (messageQueue) {
							if (messageQueue.Count == 0)
								break;
							nextMessage = messageQueue.Dequeue ();
						}
						if (nextMessage != null) {
							sw.WriteLine (nextMessage);
							sw.Flush ();
						}
					}
				}
			}
		}
	}
}
