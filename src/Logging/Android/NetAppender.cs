/*
 * Supplies BaseNetAppender with a server address and port read from the app's default shared
 * preferences, together with the enable flag, then starts the socket sender.
 */
using System;
using Android.Preferences;

namespace OpenSplash.Logging.Android
{
	class NetAppender : Mobile.BaseNetAppender
	{
		string address;
		protected override string Address
		{
			get
			{
				return address;
			}
		}

		int port;
		protected override int Port
		{
			get
			{
				return port;
			}
		}
		
		public NetAppender(Mobile.LoggingContext ctx)
			:base(ctx)
		{
			var pref = PreferenceManager.GetDefaultSharedPreferences(LogManager.Context);

			// Preferences hold strings, so a value Convert can't parse throws here, inside the
			// constructor.
			Enabled = Convert.ToBoolean(pref.GetString("OpenSplash.Logging.iOS.Log.EnableRemoteLog", "false"));
			address = pref.GetString("OpenSplash.Logging.iOS.Log.LogServerIP", "192.168.100.141");
			port = Convert.ToInt32(pref.GetString("OpenSplash.Logging.iOS.Log.LogServerPort", "13000"));

			Initialise ();
		}
	}
}
