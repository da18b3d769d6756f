/*
 * Signature of LogManager.LogAppended, which OverlayAppender raises with its recent non-debug
 * lines.
 */
namespace OpenSplash.Logging
{
	public delegate void OnLogAppended(object sender, LogAppendedEventArgs eventArgs);
}
