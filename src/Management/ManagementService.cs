/*
 * Reads the management settings from configuration. When an IP address and a numeric port are both
 * set, it starts a ManagementServer with the configured scheme and credentials. Interrupt commands
 * from the server are passed on as OnInterruptCommand with a bundle Guid. The constructor
 * registers an event-log source under EventSourceID. Dispose stops the server if one was started.
 */
#region Using Directives

using System.Net;
using System;
using OpenSplash.ServiceStack;
using OpenSplash.Library;
using Newtonsoft.Json;
using System.Threading;

#endregion

namespace OpenSplash.Management
{
    public class ManagementService : IInitialiseService, IDisposable
    {
        private ManagementServer _server;
        private Thread threadHttpServer;
        
        internal static readonly Guid EventSourceID = new Guid("C104FAC7-D5C7-4166-8C01-262785D8E5BC");

        public event Action<InterruptState, Guid> OnInterruptCommand;

        public ManagementService()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, ((IService)this).ServiceName);
        }

        #region IService Members

        /// <summary>
        ///   Gets ServiceName.
        /// </summary>
        string IService.ServiceName
        {
            get
            {
                return "OpenSplash.Management.ManagementService";
            }
        }

        #endregion

        #region IInitialiseService Members

        /// <summary>
        ///   Initialises the <see cref = "ManagementService" />.
        /// </summary>
        void IInitialiseService.Initialise()
        {
            string ip = ServiceManager.ConfigurationService.GetValue("OpenSplash.Management", "OpenSplash.Management.IPAddress", string.Empty);
            string port = ServiceManager.ConfigurationService.GetValue("OpenSplash.Management", "OpenSplash.Management.Port", string.Empty);
            string username = ServiceManager.ConfigurationService.GetValue("OpenSplash.Management", "OpenSplash.Management.Username", string.Empty);
            string password = ServiceManager.ConfigurationService.GetValue("OpenSplash.Management", "OpenSplash.Management.Password", string.Empty);
            string authenScheme = ServiceManager.ConfigurationService.GetValue("OpenSplash.Management", "OpenSplash.Management.AuthenticationScheme", AuthenticationSchemes.Anonymous.ToString());

            // Matched ignoring case. An unrecognised scheme name throws here, before any server is
            // created.
            AuthenticationSchemes selectedScheme = (AuthenticationSchemes)Enum.Parse(typeof(AuthenticationSchemes), authenScheme, true);

            int p;

            // Without an address or a valid port no server is created, _server stays null, and
            // Dispose skips it.
            if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(port) && int.TryParse(port, out p))
            {
                _server = new ManagementServer(selectedScheme,username, password);
                _server.OnInterruptCommand += _server_OnInterruptCommand;
                _server.Start(ip, p);
            }
        }

        #endregion

        /// <summary>
        /// Whenever the third request field is empty or does not parse as a Guid, the bundle falls
        /// back to LibraryService.InterruptBundleID.
        /// </summary>
        private void _server_OnInterruptCommand(InterruptState state, string option)
        {
            // check valid guid is used or if option is empty.

            Guid bundleId = LibraryService.InterruptBundleID;

            if (!string.IsNullOrEmpty(option))
            {
                // The Guid constructor throws on malformed text, and that case falls back to
                // InterruptBundleID.
                try { bundleId = new Guid(option); }
                catch { bundleId = LibraryService.InterruptBundleID; }
            }

            if (OnInterruptCommand != null)
            {
                OnInterruptCommand(state, bundleId);
            }
        }

        /// <summary>
        ///   Disposes the <see cref = "ManagementService" />.
        /// </summary>
        public void Dispose()
        {
            if (this._server != null)
            {
                this._server.Stop();
            }

            if (threadHttpServer != null && threadHttpServer.IsAlive)
            {
                threadHttpServer.Join();
            }
        }
    }
}
