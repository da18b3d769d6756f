/*
 * Fronts a library manager that Initialise loads as an extension, and forwards play-log saving,
 * design lookups, refresh and last-play-time queries to it. Initialise must run before any
 * forwarding member, because libraryManager stays null until then. As a request/response service,
 * GetRequest packs stored play logs, oldest first, into a LibraryRequest kept under a configured
 * byte budget. OnResponse raises OnPlayLogUploaded with the response's Played value when the
 * response reports no error. Dispose releases the manager once.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using OpenSplash.Common;
using OpenSplash.Environment;
using OpenSplash.Addins;
using OpenSplash.ServiceStack;
using Agatha.Common;
using Hyena;
using OpenSplash.Logging;
using System.Threading;

#endregion

namespace OpenSplash.Library
{
    public class LibraryService : IInitialiseService, IRequestResponseService, IDisposable
    {
        #region Constants and Fields

        // Read-only Fields
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Fields
        private ILibaryManager libraryManager;
        private bool disposed;

        /// <summary>
        /// Called from OnResponse with the Played value of a LibraryResponse that has no error; it
        /// stays silent when nothing is attached.
        /// </summary>
        internal Action<long> OnPlayLogUploaded;

        /// <summary>
        /// SavePlayLog drops any log whose DesignID equals this value, so such plays are never
        /// stored or uploaded.
        /// </summary>
        public static readonly Guid DefaultFileID    = new Guid("1941ee9d-aec7-469c-a438-d5abb25db769");

        public static readonly Guid UnsynchronizedBundleID    = new Guid("a71f63a3-712f-46ad-bac3-aeefb5c6a571");

        /// <summary>
        /// always overlay the interrupt splash, this is a hack.
        /// </summary>
        public static readonly Guid InterruptBundleID      = new Guid("0a063e83-b4c6-4183-bce5-691fe0d73e37");

        public bool HasDefaultFile
        {
            get
            {
                return libraryManager.HasDefaultFile;
            }
        }

        public string DefaultFileURN
        {
            get
            {
                return libraryManager.DefaultFileURN;
            }
        }

        #endregion

        #region IService Members
        /// <summary>
        /// Finalizes an instance of the LibraryService class.
        /// </summary>
        ~LibraryService()
        {
            Dispose(false);
        }

        /// <summary>
        ///   Gets ServiceName.
        /// </summary>
        string IService.ServiceName
        {
            get
            {
                return "OpenSplash.Library.LibraryService";
            }
        }

        #endregion

        #region IInitialisableService Members

        public void Initialise()
        {
            // Every forwarding member of this class dereferences libraryManager, so each one
            // throws until this assignment has run.
            libraryManager = ExtensionLoader.LoadExtension<ILibaryManager>("/OpenSplash/Library/LibraryManager", typeof(LibraryManager));

            libraryManager.Initialise();
        }

        #endregion

        public void Refresh()
        {
            // Adding refresh step to be performed in background thread. Reduces time for "catch-up".
            System.Threading.ThreadPool.QueueUserWorkItem(ts =>
            {
                // Runs on a thread-pool thread, so Refresh returns at once and callers get no
                // signal when the refresh finishes.
                libraryManager.Refresh();
            });
        }

        #region IRequestResponseService Members

        Request IRequestResponseService.GetRequest()
        {
            var playlogs = libraryManager.LoadPlayLogs().ToList();

            // The value is read as a byte count, defaulting to 10240. Convert.ToInt32 throws if
            // the configured text is not an integer.
            var maxPopUploadSizeBytes = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Library", "LibraryService.MaxPlayLogUploadB", "10240")); //Default 10KB

            // Filled as a side effect of the TakeWhile predicate below. oPlaylog is lazy and is
            // enumerated only once at the ToList in the request; a second enumeration would keep
            // adding to these counts.
            var groups = new Dictionary<KeyValuePair<Guid, Guid?>, int>(); // key-value: {DesignID, BookingID}, count

            // count the number of tuples and draw logs up to set max post size.
            var oPlaylog = playlogs.OrderBy(x => x.Played).TakeWhile((pl) =>
            {
                var kvp = new KeyValuePair<Guid, Guid?>(pl.DesignID, pl.BookingID);

                // add up the grouping
                if (groups.ContainsKey(kvp))
                {
                    groups[kvp] = groups[kvp] + 1;
                }
                else
                {
                    groups.Add(kvp, 1);
                }

                // The size is an estimate: 32 bytes per distinct (DesignID, BookingID) pair plus 8
                // bytes per log. With the default 10240 and a single pair, the 1276th log gives 32
                // + 10208 = 10240, so it is refused and 1275 logs are sent.
                var groupsBytes = (groups.Count() * 32); // Guid 16bytes + nullable Guid 16 bytes = 32bytes per grouping.
                var logsBytes = groups.Values.Sum() * 8; // long = 8bytes per log.

                var currentPostSizeBytes = groupsBytes + logsBytes;

                // TakeWhile stops at the first log that reaches the limit, and that log is left
                // out. The count for its group has already been raised, but nothing reads it
                // afterwards.
                if (currentPostSizeBytes >= maxPopUploadSizeBytes)
                {
                    // we exceed our preset max post size. Stop adding.
                    return false;
                }

                return true;
            });

            // Logs are sorted before GroupBy, so the Played list of each group is in chronological
            // order. Each time is converted with DateTimeUtil.ToTimeT.
            var request = new LibraryRequest()
            {
                PlayLogs = oPlaylog.OrderBy(pl => pl.Played).GroupBy(pl => new { pl.DesignID, pl.BookingID }).Select(pl => new OpenSplash.Common.PlayLog()
                {
                    DesignID =  pl.Key.DesignID,
                    BookingID = pl.Key.BookingID, 
                    Played = pl.Select(x => DateTimeUtil.ToTimeT(x.Played)).ToList()
                }).ToList()
            };

            return request;
        }

        void IRequestResponseService.OnResponse(Response response)
        {
            var playResponse = response as LibraryResponse;

            // Playlogs are reported as uploaded only when the response carries no error.
            if (!playResponse.HasError)
            {
                if (OnPlayLogUploaded != null)
                {
                    OnPlayLogUploaded(playResponse.Played);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Saves the play log unless it belongs to the default file.
        /// </summary>
        public void SavePlayLog(IPlayLog playLog)
        {
            if (playLog.DesignID != LibraryService.DefaultFileID)
            {
                libraryManager.SavePlayLog(playLog);
            }
        }

        public bool IsDesignOnDisk(string URN, string externalAdditionalFilesFolderName)
        {
            return libraryManager.IsDesignOnDisk(URN, externalAdditionalFilesFolderName);
        }

        #endregion

        /// <summary>
        /// Returns the media file path for the specified design URN.
        /// </summary>
        /// <returns>
        /// The media file path.
        /// </returns>
        /// <param name='URN'>
        /// The design URN.
        /// </param>
        public static Uri DesignPath(string URN)
        {
            return OpenSplash.Environment.Paths.GetMediaFilePath(URN);
        }

        public static Uri DesignTempPath(string URN)
        {
            // Uses the URN as a file name directly under the temp directory.
            return new Uri(System.IO.Path.Combine(OpenSplash.Environment.Paths.TempDirectory, URN));
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The manager has already been released, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. The manager is disposed only when
        /// disposing is true, and never from the finalizer path.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (libraryManager != null)
                    {
                        libraryManager.Dispose();
                    }
                }

                this.disposed = true;
            }
        }

        public DateTime GetLastPlayTime()
        {
            // Also serves the management "lastplaytime" command.
            return libraryManager.GetLastPlayTime();
        }
    }
}
