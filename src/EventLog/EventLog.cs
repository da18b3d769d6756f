/*
 * Holds one event log entry, whose setters are internal to the assembly, and estimates its stored
 * size.
 */
using OpenSplash.Logging;
using OpenSplash.IO;
using OpenSplash.ServiceStack;

using System;
using System.Linq.Expressions;

namespace OpenSplash.EventLog
{
	internal class EventLog : IEventLog
	{
		public Guid EventID { get; internal set; }
		public Guid SourceID { get; internal set; }
		public Log Log { get; internal set; }
		public Level Level { get; internal set; }
		public Int32 Code { get; internal set; }
		public String Data { get; internal set; }
		public String Exception { get; internal set; }
		public DateTime LoggedUtc { get; internal set; }
		
		internal int DataSizeInBytes
		{
			get
			{
				// Example: Data "abc" adds 6 UTF-16 bytes and an empty Exception adds 0, giving
				// 58.
				int size = 52; //16 + 16 + 4 + 4 + 4 + 8
				size += string.IsNullOrEmpty(this.Data) ? 0 : System.Text.Encoding.Unicode.GetByteCount(this.Data);
				size += string.IsNullOrEmpty(this.Exception) ? 0 : System.Text.Encoding.Unicode.GetByteCount(this.Exception);
				return size;
			}
		}
	}
}
