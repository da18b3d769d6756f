/*
 * Stores the playlist received from the server in SQL tables and reads it back to build the spots
 * each zone plays. SavePlaylist clears the six Core tables and refills them in one transaction. It
 * does this through a generic Insert that turns a list of column descriptors into an
 * insert-or-replace command and its parameters. GenerateLoop, GetSpot and LoadDesigns read the
 * tables back and join designs with their events and content categories in memory. One mutex
 * serialises the queries and commands on the single data-access object, which the manager owns and
 * disposes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Hyena;
using OpenSplash.DataAccess;
using OpenSplash.Library;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;
using OpenSplash.Utils;

namespace OpenSplash.Playlist
{
    /// <summary>
    /// Keeps the server's playlist in the Core* playlist tables and builds the spots that the
    /// zones play from it.
    /// </summary>
    internal class PlaylistManager : IPlaylistManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created once per manager and shared by every method, so its queries and commands run
        /// under mutex.
        /// </summary>
        private readonly BaseDalc dalc = (BaseDalc)ServiceManager.DatabaseService.CreateDalc();
        private readonly object mutex = new object();
        private bool disposed;

        /// <summary>
        /// One column of a playlist table and how a row's value is read for it.
        /// </summary>
        private class Column<T>
        {
            public string Name;
            public DbType Type;
            /// <summary>
            /// Reads this column's value from a row; Insert stores a null result as DBNull.
            /// </summary>
            public Func<T, object> Value;
        }

        /// <summary>
        /// A short factory, so each column list in SavePlaylist reads as one call per column; the
        /// type argument ties the value reader to the row type.
        /// </summary>
        private static Column<T> C<T>(string name, DbType type, Func<T, object> value)
        {
            return new Column<T> { Name = name, Type = type, Value = value };
        }

        public Type DesignSelector
        {
            get { return typeof(DesignSelector); }
        }

        #region Saving

        /// <summary>
        /// Replaces the stored playlist as a whole: the loops and spots of the zones, and every
        /// design with its additional files, events and content categories, the ignorable loop's
        /// included.
        /// </summary>
        public void SavePlaylist(IEnumerable<IZoneLoop> zoneLoops)
        {
            // loops leaves out ignorable loops, while designs is drawn from the unfiltered
            // zoneLoops; both are built before the lock is taken.
            var loops = zoneLoops.Where(zl => !(zl is IgnorableZoneLoop)).ToList();
            // Only Design instances are stored; other IDesign types in a bundle are skipped. A
            // design that appears in several spots with the same DesignID and BundleID is kept
            // once, as the first one seen.
            var designs = zoneLoops.SelectMany(zl => zl.ZoneLoopSpots).SelectMany(zls => zls.Bundle).OfType<Design>()
                                   .GroupBy(d => new { d.DesignID, d.BundleID }).Select(g => g.First()).ToList();

            lock (mutex)
            {
                // The transaction starts inside the lock, so no other read or write on the shared
                // dalc can interleave with it.
                IDbTransaction transaction = dalc.StartTransaction();
                try
                {
                    // Child tables are cleared before their parents: spots before loops, and the
                    // additional files, events and categories before the designs.
                    foreach (var table in new[] { "CoreZoneLoopSpots", "CoreZoneLoops", "CoreDesignAdditionalFiles", "CoreDesignEvents", "CoreDesignContentCategories", "CoreDesigns" })
                    {
                        dalc.Execute(transaction, "delete from " + table);
                    }

                    // Parents go in before children, the reverse of the delete order; Start and
                    // End are stored as time_t values, the form GenerateLoop compares against.
                    Insert(transaction, "CoreZoneLoops", loops,
                        C<IZoneLoop>("ZoneLoopID", DbType.Guid, zl => zl.ZoneLoopID),
                        C<IZoneLoop>("ZoneID", DbType.Guid, zl => zl.ZoneID),
                        C<IZoneLoop>("Start", DbType.Int64, zl => DateTimeUtil.ToTimeT(zl.Start)),
                        C<IZoneLoop>("End", DbType.Int64, zl => DateTimeUtil.ToTimeT(zl.End)),
                        C<IZoneLoop>("LengthS", DbType.Int32, zl => zl.LengthS),
                        C<IZoneLoop>("FixedSpots", DbType.Boolean, zl => zl.FixedSpots),
                        C<IZoneLoop>("Overbookable", DbType.Boolean, zl => zl.Overbookable));

                    // Spots of ignorable loops are not stored because this draws from loops;
                    // PlayOrder takes the spot's Order, which GenerateLoop sorts by.
                    Insert(transaction, "CoreZoneLoopSpots", loops.SelectMany(zl => zl.ZoneLoopSpots),
                        C<IZoneLoopSpot>("ZoneLoopSpotID", DbType.Guid, s => s.ZoneLoopSpotID),
                        C<IZoneLoopSpot>("ZoneLoopID", DbType.Guid, s => s.ZoneLoopID),
                        C<IZoneLoopSpot>("BookingID", DbType.Guid, s => s.BookingID),
                        C<IZoneLoopSpot>("BundleID", DbType.Guid, s => s.BundleID),
                        C<IZoneLoopSpot>("LengthS", DbType.Int32, s => s.LengthS),
                        C<IZoneLoopSpot>("Start", DbType.Int64, s => DateTimeUtil.ToTimeT(s.Start)),
                        C<IZoneLoopSpot>("End", DbType.Int64, s => DateTimeUtil.ToTimeT(s.End)),
                        C<IZoneLoopSpot>("PlayOrder", DbType.Int32, s => s.Order),
                        C<IZoneLoopSpot>("Saturation", DbType.Double, s => s.Saturation),
                        C<IZoneLoopSpot>("FollowedByBookingID", DbType.Guid, s => s.FollowedByBookingID));

                    // Stretch is stored as its integer value and cast back when read; nullable
                    // values such as TriggeredByBundleID and the validity dates become DBNull in
                    // Insert.
                    Insert(transaction, "CoreDesigns", designs,
                        C<Design>("DesignID", DbType.Guid, d => d.DesignID),
                        C<Design>("BundleID", DbType.Guid, d => d.BundleID),
                        C<Design>("BundleOrder", DbType.Int32, d => d.BundleOrder),
                        C<Design>("URN", DbType.String, d => d.URN),
                        C<Design>("DurationMs", DbType.Int32, d => d.DurationMs),
                        C<Design>("Checksum", DbType.String, d => d.Checksum),
                        C<Design>("PlayToEnd", DbType.Boolean, d => d.PlayToEnd),
                        C<Design>("Volume", DbType.Int32, d => d.Volume),
                        C<Design>("Stretch", DbType.Int32, d => (int)d.Stretch),
                        C<Design>("Width", DbType.Int32, d => d.Width),
                        C<Design>("Height", DbType.Int32, d => d.Height),
                        C<Design>("TriggeredByBundleID", DbType.Guid, d => d.TriggeredByBundleID),
                        C<Design>("EnableExternalAdditionalFiles", DbType.Boolean, d => d.EnableExternalAdditionalFiles),
                        C<Design>("ExternalAdditionalFilesFolderName", DbType.String, d => d.ExternalAdditionalFilesFolderName),
                        C<Design>("DisableTransitions", DbType.Boolean, d => d.DisableTransitions),
                        C<Design>("ValidFromUtc", DbType.DateTime, d => d.ValidFromUtc),
                        C<Design>("ValidUntilUtc", DbType.DateTime, d => d.ValidUntilUtc),
                        C<Design>("Saturation", DbType.Int32, d => d.Saturation),
                        C<Design>("DesignGroup", DbType.String, d => d.DesignGroup),
                        C<Design>("DoNotPlay", DbType.Boolean, d => d.DoNotPlay));

                    // Only these six fields are stored for an additional file.
                    Insert(transaction, "CoreDesignAdditionalFiles", designs.SelectMany(d => d.DesignAdditionalFiles),
                        C<DesignAdditionalFile>("DesignAdditionalFileID", DbType.Guid, f => f.DesignAdditionalFileID),
                        C<DesignAdditionalFile>("DesignID", DbType.Guid, f => f.DesignID),
                        C<DesignAdditionalFile>("Name", DbType.String, f => f.Name),
                        C<DesignAdditionalFile>("Checksum", DbType.String, f => f.Checksum),
                        C<DesignAdditionalFile>("LastModifiedOnUtc", DbType.DateTime, f => f.LastModifiedOnUtc),
                        C<DesignAdditionalFile>("FileID", DbType.Guid, f => f.FileID));

                    Insert(transaction, "CoreDesignEvents", designs.SelectMany(d => d.DesignEvents),
                        C<IDesignEvent>("DesignEventID", DbType.Guid, e => e.DesignEventID),
                        C<IDesignEvent>("DesignID", DbType.Guid, e => e.DesignID),
                        C<IDesignEvent>("TriggerCode", DbType.String, e => e.TriggerCode),
                        C<IDesignEvent>("ActionCode", DbType.String, e => e.ActionCode),
                        C<IDesignEvent>("Params", DbType.String, e => e.Params));

                    Insert(transaction, "CoreDesignContentCategories", designs.SelectMany(d => d.DesignContentCategories),
                        C<IDesignContentCategory>("DesignContentCategoryID", DbType.Guid, c => c.DesignContentCategoryID),
                        C<IDesignContentCategory>("DesignID", DbType.Guid, c => c.DesignID),
                        C<IDesignContentCategory>("ContentCategoryID", DbType.Guid, c => c.ContentCategoryID));

                    // The commit runs only when every delete and insert has succeeded; any
                    // exception rolls them all back and is rethrown, so the previous playlist
                    // stays in place.
                    dalc.CommitTransaction(transaction);
                }
                catch
                {
                    dalc.RollbackTransaction(transaction);
                    throw;
                }
            }

            // The counts are of stored loops, ignorable ones excluded, and of distinct designs.
            logger.InfoFormat("Playlist saved: [{0}] zone loops, [{1}] designs", loops.Count, designs.Count);
        }

        /// <summary>
        /// Inserts the rows, replacing those with the same key; the table and column names are
        /// this class's own, the values go in as parameters.
        /// </summary>
        private void Insert<T>(IDbTransaction transaction, string table, IEnumerable<T> rows, params Column<T>[] columns)
        {
            // For columns A, B and C this builds: insert or replace into T ( A, B, C ) values (
            // @A, @B, @C ).
            var sql = string.Format("insert or replace into {0} ( {1} ) values ( {2} )", table,
                string.Join(", ", columns.Select(c => c.Name).ToArray()),
                string.Join(", ", columns.Select(c => "@" + c.Name).ToArray()));

            // Rows are deduplicated on the first column's value, so that column must be the key;
            // e.g. two spots with the same ZoneLoopSpotID keep only the first. createParameters
            // makes one parameter per column, named @ plus the column name, to match the
            // placeholders.
            dalc.Update(transaction, sql, rows.GroupBy(r => columns[0].Value(r)).Select(g => g.First()).ToList(),
                (row, d) => columns.Select(c => d.CreateInParameter("@" + c.Name, c.Type)).ToList(),
                (row, parameters) =>
                {
                    foreach (var c in columns)
                    {
                        // Each value is matched by parameter name, and null becomes DBNull.Value
                        // because ADO.NET treats a null Value as no value supplied rather than SQL
                        // NULL.
                        parameters.First(p => p.ParameterName == "@" + c.Name).Value = c.Value(row) ?? DBNull.Value;
                    }
                });
        }

        #endregion

        #region Spots

        /// <summary>
        /// The spots of the zone's loops that are valid now, loop by loop in order of their start,
        /// each loop's spots in their play order. A spot whose bundle has no design is left out.
        /// </summary>
        public IEnumerable<ISpot> GenerateLoop(Guid zoneID, bool isSlavePlayer)
        {
            // DateTime.Now is converted with the same DateTimeUtil.ToTimeT that SavePlaylist
            // applied to the stored Start and End values.
            var now = DateTimeUtil.ToTimeT(DateTime.Now);
            var parameters = new List<IDbDataParameter>
            {
                dalc.CreateInParameter("@ZoneID", DbType.Guid, zoneID),
                dalc.CreateInParameter("@Now", DbType.Int64, now)
            };

            lock (mutex)
            {
                // A loop and a spot are both current when Start <= now < End; e.g. with now at
                // 1000, a spot from 900 to 1000 is over and one from 1000 to 1100 is included.
                // Rows are sorted by loop start and then by PlayOrder, so loops with the same
                // start have their spots mixed by PlayOrder.
                var spots = dalc.Query(
                    @"select S.BookingID, S.BundleID, S.LengthS, S.Saturation, S.FollowedByBookingID
                      from CoreZoneLoops L inner join CoreZoneLoopSpots S on S.ZoneLoopID = L.ZoneLoopID
                      where L.ZoneID = @ZoneID and L.Start <= @Now and L.End > @Now and S.Start <= @Now and S.End > @Now
                      order by L.Start, S.PlayOrder",
                    parameters,
                    r => new
                    {
                        BookingID = r.GetValue<Guid?>("BookingID"),
                        BundleID = r.GetValue<Guid>("BundleID"),
                        LengthS = r.GetValue<int>("LengthS"),
                        Saturation = r.GetValue<double>("Saturation"),
                        FollowedByBookingID = r.GetValue<Guid?>("FollowedByBookingID")
                    }).ToList();

                // All designs are loaded and grouped by bundle; the lookup yields an empty
                // sequence for a missing bundle, and the Where below relies on that.
                var bundles = LoadDesigns().ToLookup(d => d.BundleID);

                // The result is built while the lock is held. Each Spot gets its bundle's designs
                // in BundleOrder, as LoadDesigns sorts them, and the stored double saturation
                // narrowed to float.
                return spots.Where(s => bundles[s.BundleID].Any())
                            .Select(s => (ISpot)new Spot(s.LengthS, bundles[s.BundleID], s.BookingID, (float)s.Saturation, s.FollowedByBookingID))
                            .ToList();
            }
        }

        /// <summary>
        /// A spot of the bundle's designs; null when the playlist has none.
        /// </summary>
        public ISpot GetSpot(int durationS, Guid bundleID)
        {
            lock (mutex)
            {
                // Loads every design and filters in memory; the designs keep the bundle order from
                // LoadDesigns.
                var bundle = LoadDesigns().Where(d => d.BundleID == bundleID).ToList();
                return bundle.Any() ? new Spot(durationS, bundle) : null;
            }
        }

        /// <summary>
        /// A spot of the library's default file; null when the library has none.
        /// </summary>
        public ISpot GetDefaultSpot(int durationS)
        {
            // Reads only the library service and no stored data, so the mutex is not taken.
            var library = ServiceManager.LibraryService;
            if (library == null || !library.HasDefaultFile)
            {
                return null;
            }

            // The single design built here takes the library's DefaultFileID as both design and
            // bundle id and leaves every other setting at its default, e.g. DurationMs 0 and empty
            // child lists.
            return new Spot(durationS, new IDesign[]
            {
                new Design { DesignID = LibraryService.DefaultFileID, BundleID = LibraryService.DefaultFileID, URN = library.DefaultFileURN }
            });
        }

        /// <summary>
        /// The diagnostics content: the library's default file, shown until the interrupt ends.
        /// </summary>
        public ISpot GetDiagnosticsSpot(int durationS)
        {
            return GetDefaultSpot(durationS);
        }

        /// <summary>
        /// Every stored design with its events and content categories, in bundle order.
        /// </summary>
        private List<Design> LoadDesigns()
        {
            // Events and categories are each read once and indexed by DesignID, so attaching them
            // below costs one lookup per design instead of one query per design. Each event gets
            // its own LogDesignEventHandler. Callers hold mutex, as GenerateLoop and GetSpot do.
            var events = dalc.Query("select DesignEventID, DesignID, TriggerCode, ActionCode, Params from CoreDesignEvents",
                r => (IDesignEvent)new DesignEvent
                {
                    DesignEventID = r.GetValue<Guid>("DesignEventID"),
                    DesignID = r.GetValue<Guid>("DesignID"),
                    TriggerCode = r.GetValue<string>("TriggerCode"),
                    ActionCode = r.GetValue<string>("ActionCode"),
                    Params = r.GetValue<string>("Params"),
                    DesignEventHandler = new LogDesignEventHandler()
                }).ToLookup(e => e.DesignID);

            var categories = dalc.Query("select DesignContentCategoryID, DesignID, ContentCategoryID from CoreDesignContentCategories",
                r => (IDesignContentCategory)new DesignContentCategory
                {
                    DesignContentCategoryID = r.GetValue<Guid>("DesignContentCategoryID"),
                    DesignID = r.GetValue<Guid>("DesignID"),
                    ContentCategoryID = r.GetValue<Guid>("ContentCategoryID")
                }).ToLookup(c => c.DesignID);

            // Sorted by BundleID and then BundleOrder, which gives each bundle's designs in order;
            // the first ToList reads every row before the children are attached, and additional
            // files are not read back, so they keep the constructor's empty list.
            return dalc.Query(
                @"select DesignID, BundleID, BundleOrder, URN, DurationMs, Checksum, PlayToEnd, Volume, Stretch, Width, Height,
                         TriggeredByBundleID, EnableExternalAdditionalFiles, ExternalAdditionalFilesFolderName, DisableTransitions,
                         ValidFromUtc, ValidUntilUtc, Saturation, DesignGroup, DoNotPlay
                  from CoreDesigns order by BundleID, BundleOrder",
                r => new Design
                {
                    DesignID = r.GetValue<Guid>("DesignID"),
                    BundleID = r.GetValue<Guid>("BundleID"),
                    BundleOrder = r.GetValue<int>("BundleOrder"),
                    URN = r.GetValue<string>("URN"),
                    DurationMs = r.GetValue<int>("DurationMs"),
                    Checksum = r.GetValue<string>("Checksum"),
                    PlayToEnd = r.GetValue<bool>("PlayToEnd"),
                    Volume = r.GetValue<int>("Volume"),
                    Stretch = (OpenSplash.Common.Enums.Stretch)r.GetValue<int>("Stretch"),
                    Width = r.GetValue<int>("Width"),
                    Height = r.GetValue<int>("Height"),
                    TriggeredByBundleID = r.GetValue<Guid?>("TriggeredByBundleID"),
                    EnableExternalAdditionalFiles = r.GetValue<bool>("EnableExternalAdditionalFiles"),
                    ExternalAdditionalFilesFolderName = r.GetValue<string>("ExternalAdditionalFilesFolderName"),
                    DisableTransitions = r.GetValue<bool>("DisableTransitions"),
                    ValidFromUtc = r.GetValue<DateTime?>("ValidFromUtc"),
                    ValidUntilUtc = r.GetValue<DateTime?>("ValidUntilUtc"),
                    Saturation = r.GetValue<int>("Saturation"),
                    DesignGroup = r.GetValue<string>("DesignGroup"),
                    DoNotPlay = r.GetValue<bool>("DoNotPlay")
                }).ToList()
                .Select(d =>
                {
                    // A design with no rows in a table gets an empty list, not null, because a
                    // lookup returns an empty sequence for a missing key.
                    d.DesignEvents = events[d.DesignID].ToList();
                    d.DesignContentCategories = categories[d.DesignID].ToList();
                    return d;
                }).ToList();
        }

        #endregion

        public void Dispose()
        {
            // A second call returns early, so the dalc is disposed only once.
            if (disposed)
            {
                return;
            }

            dalc.Dispose();
            disposed = true;
        }
    }
}
