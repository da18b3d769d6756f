/*
 * Abstract backend: LogManager holds one, passes it the log directory and asks it for loggers.
 */
namespace OpenSplash.Logging
{
	public abstract class Log
	{
		protected string logFileDirectory;

		internal virtual string LogFileDirectory {
			set {
				logFileDirectory = value;
			}
		}
		
		protected Log ()
		{
		}

		internal abstract ILogger GetLogger (System.Type type);

		internal abstract ILogger GetLogger(string name);
	}
}
