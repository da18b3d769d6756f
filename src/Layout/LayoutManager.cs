/*
 * Loads the screen layout of faces, each holding zones, from the CoreFaceLayout and CoreZoneLayout
 * tables, caches it, and rebuilds it whenever it is saved. GetLayout builds the layout on first
 * use, and SaveLayout replaces every stored row in one transaction and then regenerates.
 * GenerateLayout builds a layout from the stored faces, or falls back to one face and one zone
 * covering the virtual desktop, and raises OnLayoutChanged only when the result differs from the
 * cached one. All of these take the same lock, which is re-entrant, so SaveLayout can call
 * GenerateLayout and LoadLayout without deadlocking. Two nested data objects map rows to and from
 * SQL parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OpenSplash.DataAccess;
using System.Reflection;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;
using OpenSplash.Utils;
using System.Drawing;

namespace OpenSplash.Layout
{
    /// <summary>
    /// Owns the data-access object for its whole lifetime and releases it through Dispose.
    /// </summary>
    public class LayoutManager : ILayoutManager, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised from GenerateLayout while the mutex is held, so a handler on the same thread can
        /// call GetLayout again, but other threads block until the handler returns.
        /// </summary>
        public event OnLayoutChangedHandler OnLayoutChanged;

        /// <summary>
        /// Created once in the constructor and shared by every query and save; disposed only by
        /// Dispose(true).
        /// </summary>
        private BaseDalc dalc;

        /// <summary>
        /// Guards both the cached layout and the shared dalc, so reads, saves and regeneration
        /// never interleave.
        /// </summary>
        private readonly object mutex = new object();

        /// <summary>
        /// Null until the first GetLayout or SaveLayout call; replaced only when a regenerated
        /// layout compares unequal.
        /// </summary>
        private ILayout layout;

        private bool disposed;

        public LayoutManager()
        {
            // The cast throws InvalidCastException if the database service returns a dalc that is
            // not a BaseDalc.
            this.dalc = (BaseDalc)OpenSplash.ServiceStack.ServiceManager.DatabaseService.CreateDalc();
        }

        ~LayoutManager()
        {
            // Passes false so the finalizer never touches dalc, which may already have been
            // finalized.
            Dispose(false);
        }

        public ILayout GetLayout()
        {
            lock (mutex)
            {
                // Lazy initialisation: the database is read on first access, not at construction.
                if (layout == null)
                    GenerateLayout();

                return layout;
            }
        }

        /// <summary>
        /// Runs the zone query once for each face row, because the inner query sits inside the
        /// select, and keeps only zones whose FaceID matches. With three faces, that is one face
        /// query plus three zone queries, each returning every zone. Zones whose FaceID matches no
        /// face are dropped. ToList forces all queries to run while the lock is held.
        /// </summary>
        private IEnumerable<IFace> LoadLayout()
        {
            lock (mutex)
            {
                return (from fdo in dalc.Query<FaceDataObject>(FaceDataObject.SelectSql, FaceDataObject.Read)
                        select new Face(fdo.FaceID, fdo.X, fdo.Y, fdo.Width, fdo.Height,
                            (from zdo in dalc.Query<ZoneDataObject>(ZoneDataObject.SelectSql, ZoneDataObject.Read)
                            where zdo.FaceID == fdo.FaceID
                            select new Zone(zdo.ZoneID, zdo.X, zdo.Y, zdo.Width, zdo.Height,
                                zdo.EnableSynchronization, zdo.SynchronizationMasterID, zdo.EnableTransitions, zdo.TransitionDurationMs)
                            as IZone)
                            .ToList())
                            as IFace)
                            .ToList();
            }
        }

        /// <summary>
        /// Replaces the whole stored layout with the given faces. An empty sequence clears both
        /// tables, so the following regeneration falls back to the default layout. The sequence is
        /// enumerated several times, so a lazy sequence is evaluated more than once.
        /// </summary>
        public void SaveLayout(IEnumerable<IFace> faces)
        {
            lock (mutex)
            {
                IDbTransaction transaction = null;
                try
                {
                    transaction = dalc.StartTransaction();

                    // Zone rows are removed before face rows, and both deletes share the
                    // transaction with the inserts, so either the old or the new layout survives,
                    // never a mix.
                    dalc.Execute(transaction, "delete from CoreZoneLayout");
                    dalc.Execute(transaction, "delete from CoreFaceLayout");

                    // Each Update is skipped when it has no rows to write.
                    if (faces.Any())
                    {
                        dalc.Update(transaction, FaceDataObject.UpdateSql,
                            faces.Select(f => new FaceDataObject
                                {
                                    FaceID = f.FaceID,
                                    PlayerID = OpenSplash.ServiceStack.ServiceManager.PlayerService.PlayerID,
                                    Height = f.Bounds.Height,
                                    Width = f.Bounds.Width,
                                    X = f.Bounds.X,
                                    Y = f.Bounds.Y,
                                } ),
                            FaceDataObject.GenerateParameters,
                            FaceDataObject.FillParameters);

                        if (faces.SelectMany(f => f.Zones).Any())
                        {
                            dalc.Update(transaction, ZoneDataObject.UpdateSql,
                                faces.SelectMany(f => f.Zones,
                                    (f, z) => new ZoneDataObject
                                    {
                                        ZoneID = z.ZoneID,
                                        FaceID = f.FaceID,
                                        Height = z.Bounds.Height,
                                        Width = z.Bounds.Width,
                                        X = z.Bounds.X,
                                        Y = z.Bounds.Y,
                                        EnableSynchronization = z.EnableSynchronization,
                                        SynchronizationMasterID = z.SynchronizationMasterID,
                                        EnableTransitions = z.EnableTransitions,
                                        TransitionDurationMs = z.TransitionDurationMs,
                                    }),
                                ZoneDataObject.GenerateParameters,
                                ZoneDataObject.FillParameters);
                        }
                    }

                    dalc.CommitTransaction(transaction);
                }
                catch
                {
                    // Any failure rolls back and rethrows with the original stack; GenerateLayout
                    // is then skipped, so the cached layout stays as it was.
                    dalc.RollbackTransaction(transaction);
                    throw;
                }

                // Runs only after a successful commit, so subscribers see the layout as it was
                // actually stored.
                GenerateLayout();
            }
        }

        /// <summary>
        /// Rebuilds the layout from storage and checks its geometry. The checks only log warnings;
        /// a layout that fails them is still used.
        /// </summary>
        protected void GenerateLayout()
        {
            lock (mutex)
            {
                var virtualDesktop = LayoutService.GetVirtualDesktop();
                var faces = LoadLayout();
                ILayout newLayout;

                if (faces.Any())
                {
                    newLayout = CreateLayout(virtualDesktop, faces);

                    // Compares against the current virtual desktop, which may be smaller than when
                    // the layout was saved.
                    if (!virtualDesktop.Contains(newLayout.Bounds))
                        logger.Warn("Generated layout appears outside the bounds of the current display");

                    if (!faces.All(f => newLayout.Bounds.Contains(f.Bounds)))
                        logger.Warn("A face appears outside the bounds of the current display");

                    faces.ForEach(f =>
                        {
                            // Zone bounds are relative to their face, so each is shifted by the
                            // face origin before the test. A face at (1920,0) of 1920x1080 with a
                            // zone at (0,0) of 960x1080 gives (1920,0,960,1080), which lies inside
                            // the face.
                            if (!f.Zones.All(z => f.Bounds.Contains(new Rectangle(f.Bounds.X + z.Bounds.X, f.Bounds.Y + z.Bounds.Y, z.Bounds.Width, z.Bounds.Height))))
                                logger.Warn("A zone appears outside the bounds of its parent");

                            // Compares every zone with every other zone of the same face, so the
                            // cost grows with the square of the zone count. Both sets of bounds
                            // are face-relative, so no offset is needed. != on the interface type
                            // is reference inequality, so two distinct zones with equal bounds
                            // also count.
                            if (f.Zones.Any(zone => f.Zones.Any(zone2 => zone != zone2 && zone.Bounds.IntersectsWith(zone2.Bounds))))
                                logger.Warn("One of more zones appears to intersect another");
                        });
                }
                else
                {
                    newLayout = CreateDefaultLayout(virtualDesktop);
                }

                // On the first call layout is null, so the new layout is taken and the event
                // fires. Afterwards, a regeneration that Layout.Equals finds equal is silent.
                if (!newLayout.Equals(layout))
                {
                    layout = newLayout;
                    RaiseOnLayoutChanged();
                }
            }
        }

        /// <summary>
        /// Sets the layout bounds from LayoutService.Accumulate over the face rectangles rather
        /// than from virtualDesktop, so a stored layout can extend beyond the current display.
        /// Virtual so subclasses can build the layout differently.
        /// </summary>
        protected virtual ILayout CreateLayout(Rectangle virtualDesktop, IEnumerable<IFace> faces)
        {
            var newLayout = new Layout(LayoutService.Accumulate(faces.Select(f => f.Bounds)));

            faces.ForEach(f =>
                {
                    newLayout.AddFace(f);
                });

            return newLayout;
        }

        /// <summary>
        /// Builds one face and one zone, both with LayoutService.DefaultID and the full desktop
        /// bounds. The zone has synchronization and transitions off, no master and a duration of 0.
        /// </summary>
        protected virtual ILayout CreateDefaultLayout(Rectangle virtualDesktop)
        {
            var newLayout = new Layout(virtualDesktop);

            newLayout.AddFace(new Face(
                LayoutService.DefaultID,
                newLayout.Bounds,
                new Zone(LayoutService.DefaultID, newLayout.Bounds, false, null, false, 0).AsEnumerable()));
     
            return newLayout;
        }

        private void RaiseOnLayoutChanged()
        {
            // With no subscribers this does nothing.
            if (OnLayoutChanged != null)
                OnLayoutChanged(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released dalc, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // The flag makes repeated calls harmless, so dalc is disposed at most once.
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.dalc != null)
                        this.dalc.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Maps CoreFaceLayout rows: Read turns a query row into an object, and GenerateParameters
        /// with FillParameters turn an object into insert parameters.
        /// </summary>
        class FaceDataObject : BaseDataObject
        {
            /// <summary>
            /// Maps each column name to its position in SelectSql, and its count sizes the value
            /// array in Read. Filled with SelectSql by PopulateSelectCache in the static
            /// constructor.
            /// </summary>
            static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();

            static string[] columns =
            {
                "FaceID",
                "PlayerID",
                "Height",
                "Width",
                "X",
                "Y",
            };

            static string tableName = "CoreFaceLayout";

            internal static string SelectSql;

            internal static string UpdateSql = @"insert or replace into CoreFaceLayout ( 
                                                    FaceID, PlayerID, Height, Width, X, Y ) values ( 
                                                    @FaceID, @PlayerID, @Height, @Width, @X, @Y )";

            internal System.Guid FaceID { get; set; }
            internal System.Guid PlayerID { get; set; }
            internal int Height { get; set; }
            internal int Width { get; set; }
            internal int X { get; set; }
            internal int Y { get; set; }

            /// <summary>
            /// Copies the whole record into an array sized by the column cache, then picks each
            /// value by its cached position, so column order in SelectSql does not matter here.
            /// </summary>
            internal static Func<IDataRecord, FaceDataObject> Read = (record) =>
            {
                object[] oa = new object[selectColumnCache.Count];
                record.GetValues(oa);

                return new FaceDataObject
                {
                    FaceID = oa.GetValue<System.Guid>(selectColumnCache["FaceID"]),
                    PlayerID = oa.GetValue<System.Guid>(selectColumnCache["PlayerID"]),
                    Height = oa.GetValue<System.Int32>(selectColumnCache["Height"]),
                    Width = oa.GetValue<System.Int32>(selectColumnCache["Width"]),
                    X = oa.GetValue<System.Int32>(selectColumnCache["X"]),
                    Y = oa.GetValue<System.Int32>(selectColumnCache["Y"]),
                };
            };

            /// <summary>
            /// Ignores instance: the parameter set depends only on the statement, and
            /// FillParameters supplies the values for each row.
            /// </summary>
            public static Func<FaceDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) =>
                new List<IDbDataParameter>()
                {
                    dalc.CreateInParameter("@FaceID", DbType.Guid),
                    dalc.CreateInParameter("@PlayerID", DbType.Guid),
                    dalc.CreateInParameter("@Height", DbType.Int32),
                    dalc.CreateInParameter("@Width", DbType.Int32),
                    dalc.CreateInParameter("@X", DbType.Int32),
                    dalc.CreateInParameter("@Y", DbType.Int32),
                };

            public static Action<FaceDataObject, IEnumerable<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                // First throws InvalidOperationException if GenerateParameters did not create a
                // parameter of this name.
                parameters.Where(p => p.ParameterName == "@FaceID").First().Value = instance.FaceID;
                parameters.Where(p => p.ParameterName == "@PlayerID").First().Value = instance.PlayerID;
                parameters.Where(p => p.ParameterName == "@Height").First().Value = instance.Height;
                parameters.Where(p => p.ParameterName == "@Width").First().Value = instance.Width;
                parameters.Where(p => p.ParameterName == "@X").First().Value = instance.X;
                parameters.Where(p => p.ParameterName == "@Y").First().Value = instance.Y;
            };

            /// <summary>
            /// Static field initializers run before this body, so columns and tableName are set
            /// when the cache and SelectSql are built.
            /// </summary>
            static FaceDataObject()
            {
                PopulateSelectCache(columns, tableName, ref selectColumnCache, ref SelectSql);
            }
        }

        /// <summary>
        /// Maps CoreZoneLayout rows in the same way as FaceDataObject, with the extra
        /// synchronization and transition settings. FaceID links each zone to its face.
        /// </summary>
        class ZoneDataObject : BaseDataObject
        {
            static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();

            static string[] columns =
            {
                "ZoneID",
                "FaceID",
                "Height",
                "Width",
                "X",
                "Y",
                "EnableSynchronization",
                "SynchronizationMasterID",
                "EnableTransitions",
                "TransitionDurationMs",
            };

            static string tableName = "CoreZoneLayout";

            internal static string SelectSql;

            internal static string UpdateSql = @"insert or replace into CoreZoneLayout ( 
                                                    ZoneID, FaceID, Height, Width, X, Y, EnableSynchronization, SynchronizationMasterID, EnableTransitions, TransitionDurationMs ) values ( 
                                                    @ZoneID, @FaceID, @Height, @Width, @X, @Y, @EnableSynchronization, @SynchronizationMasterID, @EnableTransitions, @TransitionDurationMs )";

            internal System.Guid ZoneID { get; set; }
            internal System.Guid FaceID { get; set; }
            internal int Height { get; set; }
            internal int Width { get; set; }
            internal int X { get; set; }
            internal int Y { get; set; }

            internal bool EnableSynchronization { get; set; }
            /// <summary>
            /// Nullable, so a zone can have no synchronization master; the default zone is created
            /// with null.
            /// </summary>
            internal System.Guid? SynchronizationMasterID { get; set; }
            internal bool EnableTransitions { get; set; }
            internal int TransitionDurationMs { get; set; }

            /// <summary>
            /// Follows the same cached-position scheme as FaceDataObject.Read.
            /// SynchronizationMasterID is read as Guid? so that an empty column can come back as
            /// null.
            /// </summary>
            internal static Func<IDataRecord, ZoneDataObject> Read = (record) =>
            {
                object[] oa = new object[selectColumnCache.Count];
                record.GetValues(oa);

                return new ZoneDataObject
                {
                    ZoneID = oa.GetValue<System.Guid>(selectColumnCache["ZoneID"]),
                    FaceID = oa.GetValue<System.Guid>(selectColumnCache["FaceID"]),
                    Height = oa.GetValue<System.Int32>(selectColumnCache["Height"]),
                    Width = oa.GetValue<System.Int32>(selectColumnCache["Width"]),
                    X = oa.GetValue<System.Int32>(selectColumnCache["X"]),
                    Y = oa.GetValue<System.Int32>(selectColumnCache["Y"]),

                    EnableSynchronization = oa.GetValue<System.Boolean>(selectColumnCache["EnableSynchronization"]),
                    SynchronizationMasterID = oa.GetValue<System.Guid?>(selectColumnCache["SynchronizationMasterID"]),
                    EnableTransitions = oa.GetValue<System.Boolean>(selectColumnCache["EnableTransitions"]),
                    TransitionDurationMs = oa.GetValue<System.Int32>(selectColumnCache["TransitionDurationMs"]),
                };
            };

            /// <summary>
            /// Keep these names and types in step with UpdateSql and FillParameters; a name found
            /// in only one place makes the other fail.
            /// </summary>
            public static Func<ZoneDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) =>
                new List<IDbDataParameter>()
                {
                    dalc.CreateInParameter("@ZoneID", DbType.Guid),
                    dalc.CreateInParameter("@FaceID", DbType.Guid),
                    dalc.CreateInParameter("@Height", DbType.Int32),
                    dalc.CreateInParameter("@Width", DbType.Int32),
                    dalc.CreateInParameter("@X", DbType.Int32),
                    dalc.CreateInParameter("@Y", DbType.Int32),

                    dalc.CreateInParameter("@EnableSynchronization", DbType.Boolean),
                    dalc.CreateInParameter("@SynchronizationMasterID", DbType.Guid),
                    dalc.CreateInParameter("@EnableTransitions", DbType.Boolean),
                    dalc.CreateInParameter("@TransitionDurationMs", DbType.Int32),
                };

            public static Action<ZoneDataObject, IEnumerable<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                // Each lookup scans the list by name, so the order of creation in
                // GenerateParameters does not matter.
                parameters.Where(p => p.ParameterName == "@ZoneID").First().Value = instance.ZoneID;
                parameters.Where(p => p.ParameterName == "@FaceID").First().Value = instance.FaceID;
                parameters.Where(p => p.ParameterName == "@Height").First().Value = instance.Height;
                parameters.Where(p => p.ParameterName == "@Width").First().Value = instance.Width;
                parameters.Where(p => p.ParameterName == "@X").First().Value = instance.X;
                parameters.Where(p => p.ParameterName == "@Y").First().Value = instance.Y;

                parameters.Where(p => p.ParameterName == "@EnableSynchronization").First().Value = instance.EnableSynchronization;
                parameters.Where(p => p.ParameterName == "@SynchronizationMasterID").First().Value = instance.SynchronizationMasterID;
                parameters.Where(p => p.ParameterName == "@EnableTransitions").First().Value = instance.EnableTransitions;
                parameters.Where(p => p.ParameterName == "@TransitionDurationMs").First().Value = instance.TransitionDurationMs;
            };

            /// <summary>
            /// Builds this type's column cache and SelectSql before the first Read or SelectSql
            /// access.
            /// </summary>
            static ZoneDataObject()
            {
                PopulateSelectCache(columns, tableName, ref selectColumnCache, ref SelectSql);
            }
        }
    }
}
