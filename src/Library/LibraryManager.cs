/*
 * Keeps the local media library in step with the design list held in a SQLite store. It tracks
 * which design files and external additional files the database expects, and which files are on
 * disk along with their MD5 hashes. It queues downloads for anything that is missing. Initialise
 * loads the play log upload mark, clears temp files, unpacks the default media item, hashes the
 * media directory and runs a full refresh, then hooks the download, check-in and play log upload
 * events. Refresh rebuilds the expected manifests, checks hashes, purges unused files and starts
 * downloads, all under one mutex that the event handlers share. External additional files are
 * staged per folder in a temp directory with a control file, and are moved into the media
 * directory once every listed file is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Hyena;
using Mono.Data.Sqlite;
using OpenSplash.Download;
using OpenSplash.IO;
using OpenSplash.Library;
using OpenSplash.Logging;
using OpenSplash.Network;
using OpenSplash.Playlist;
using OpenSplash.Utils;
using OpenSplash.Environment;
using System.Data;
using OpenSplash.DataAccess;
using System.IO;
using System.Reflection;

namespace OpenSplash.Library
{
	/// <summary>
	/// Manages the storage and validation of <see cref="IDesignFile">media</see>
	/// and <see cref="IPlayLog">play log</see> files
	/// </summary>
	internal class LibraryManager : ILibaryManager, IDisposable
	{
		/// <summary>
		/// Row shape for CoreDesigns: a design's ID, its URN and its expected checksum. The URN is
		/// matched against the file URNs that GetURN builds from paths in the media directory.
		/// </summary>
		private class DesignFileDataObject : BaseDataObject
		{
			/// <summary>
			/// Maps each column name to its position in the value array that Read fills. It is
			/// shared by all instances and is filled once, in the static constructor.
			/// </summary>
			private static System.Collections.Generic.Dictionary<string, int> selectColumnCache = new System.Collections.Generic.Dictionary<string, int>();
			private static System.String[] columns = {"DesignID","URN","Checksum"};
			private static string tableName = "CoreDesigns";

			internal static string SelectSql;
			internal static Func<IDataRecord, DesignFileDataObject> Read;

			#region Properties

			internal System.Guid DesignID { get; set; }
			internal System.String URN { get; set; }
			internal System.String Checksum { get; set; }

			#endregion

			static DesignFileDataObject() {
				
                // Read is assigned before the cache is populated. That works because the lambda
                // looks up positions only when it runs. The value array is sized to the cache
                // count, so each cached position is a valid index into it.
                Read = (record) => {
                    object[] values = new object[selectColumnCache.Count];
                    record.GetValues(values);
                    return new DesignFileDataObject()
                    {
						DesignID = values.GetValue<System.Guid>(selectColumnCache["DesignID"]),
						URN = values.GetValue<System.String>(selectColumnCache["URN"]),
						Checksum = values.GetValue<System.String>(selectColumnCache["Checksum"])
					};
                };
				PopulateSelectCache(DesignFileDataObject.columns, tableName, ref selectColumnCache, ref SelectSql);
            }																										
		}

		/// <summary>
		/// Row shape for an additional file joined with its design's external-files settings. The
		/// last two properties come from CoreDesigns, not from CoreDesignAdditionalFiles.
		/// </summary>
		private class DesignAdditionalFileDataObject : BaseDataObject
		{
			private static System.Collections.Generic.Dictionary<string, int> selectColumnCache = new System.Collections.Generic.Dictionary<string, int>();
			private static System.String[] columns = {"DesignAdditionalFileID","DesignID","Name","Checksum","LastModifiedOnUtc","FileID"};
			private static string tableName = "CoreDesignAdditionalFiles";

			internal static string SelectSql;
			internal static Func<IDataRecord, DesignAdditionalFileDataObject> Read;

			#region Properties

			internal System.Guid DesignAdditionalFileID { get; set; }
			internal System.Guid DesignID { get; set; }
			internal System.String Name { get; set; }
			internal System.String Checksum { get; set; }
			internal System.DateTime LastModifiedOnUtc { get; set; }
			internal System.Guid FileID { get; set; }
			internal System.Boolean EnableExternalAdditionalFiles { get; set; }
			internal System.String ExternalAdditionalFilesFolderName { get; set; }

			#endregion

			static DesignAdditionalFileDataObject() {	
                Read = (record) => {
                    object[] values = new object[selectColumnCache.Count];
                    record.GetValues(values);
                    return new DesignAdditionalFileDataObject()
                    {
                        DesignAdditionalFileID = values.GetValue<System.Guid>(selectColumnCache["DesignAdditionalFileID"]),
                        DesignID = values.GetValue<System.Guid>(selectColumnCache["DesignID"]),
                        Name = values.GetValue<System.String>(selectColumnCache["Name"]),
                        Checksum = values.GetValue<System.String>(selectColumnCache["Checksum"]),
                        LastModifiedOnUtc = values.GetValue<System.DateTime>(selectColumnCache["LastModifiedOnUtc"]),
                        FileID = values.GetValue<System.Guid>(selectColumnCache["FileID"]),
                        EnableExternalAdditionalFiles = values.GetValue<System.Boolean>(selectColumnCache["EnableExternalAdditionalFiles"]),
                        ExternalAdditionalFilesFolderName = values.GetValue<System.String>(selectColumnCache["ExternalAdditionalFilesFolderName"])
                    };
                };

				PopulateSelectCache(DesignAdditionalFileDataObject.columns, tableName, ref selectColumnCache, ref SelectSql);
				// The two joined design columns take the next two positions after those
				// PopulateSelectCache added, which matches their place after the DAF columns in
				// the select built below. Read needs both keys, or its dictionary lookups throw.
				selectColumnCache.Add("EnableExternalAdditionalFiles", selectColumnCache.Count);
				selectColumnCache.Add("ExternalAdditionalFilesFolderName", selectColumnCache.Count);

				// The default select is replaced here. Each base column gets the DAF alias (for
				// example DAF.DesignID), so the inner join with CoreDesigns, which also has a
				// DesignID column, has no ambiguous names.
				List<string> fullColumns = new List<string>();
				for (int i = 0; i <= DesignAdditionalFileDataObject.columns.Length - 1; i++)
				{
					fullColumns.Add(string.Format("DAF.{0}", DesignAdditionalFileDataObject.columns[i]));
				}

				SelectSql = string.Format("select {0}", string.Join(",", fullColumns.ToArray()));
				SelectSql = string.Format("{0}, D.EnableExternalAdditionalFiles, D.ExternalAdditionalFilesFolderName ", SelectSql);
				SelectSql = string.Format("{0} from {1} DAF inner join CoreDesigns D on D.DesignID = DAF.DesignID", SelectSql, tableName);				

			}																		
		}
		
		/// <summary>
		/// Row shape for CorePlayLog. Played holds the play time as a time_t count produced by
		/// Hyena.DateTimeUtil.
		/// </summary>
		private class PlayLogDataObject : BaseDataObject
		{
			private static System.Collections.Generic.Dictionary<string, int> selectColumnCache = new System.Collections.Generic.Dictionary<string, int>();
			private static string[] columns = {"PlayerID","DesignID","BookingID","Played"};
			private static string tableName = "PlayLogDataObject";

			internal static string SelectSql;
			internal static string UpdateSql;
			internal static Func<IDataRecord, PlayLogDataObject> Read;
			public static Func<PlayLogDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters;
			public static Action<PlayLogDataObject, IEnumerable<IDbDataParameter>> FillParameters;

			#region Properties

			internal System.Guid PlayerID  { get; set; }
			internal System.Guid DesignID  { get; set; }
			internal Nullable<System.Guid> BookingID  { get; set; }
			internal long Played  { get; set; }

			#endregion

			static PlayLogDataObject() {
                Read = (record) => {
                    object[] values = new object[selectColumnCache.Count];
                    record.GetValues(values);
                    return new PlayLogDataObject()
                    {
                        PlayerID = values.GetValue<System.Guid>(selectColumnCache["PlayerID"]),
                        DesignID = values.GetValue<System.Guid>(selectColumnCache["DesignID"]),
                        BookingID = values.GetValue<System.Nullable<System.Guid>>(selectColumnCache["BookingID"]),
                        Played = values.GetValue<long>(selectColumnCache["Played"])
                    };
                };

				// GenerateParameters only builds the four typed parameters, without values.
				// FillParameters then sets them by name for each instance, so the names in both
				// lambdas must match or First throws.
				PlayLogDataObject.GenerateParameters = (PlayLogDataObject instance, IDalc dalc) => {
				    return  new List<IDbDataParameter>() {
                        dalc.CreateInParameter("@PlayerID", DbType.Guid), 
                        dalc.CreateInParameter("@DesignID", DbType.Guid), 
                        dalc.CreateInParameter("@BookingID", DbType.Guid),
                        dalc.CreateInParameter("@Played", DbType.Int64)
                    };
                };
                
				PlayLogDataObject.FillParameters  = (PlayLogDataObject instance, IEnumerable<System.Data.IDbDataParameter> parameters) => {
					parameters.Where(p => p.ParameterName == "@PlayerID").First().Value = instance.PlayerID;
					parameters.Where(p => p.ParameterName == "@DesignID").First().Value = instance.DesignID;
					parameters.Where(p => p.ParameterName == "@BookingID").First().Value = instance.BookingID;
					parameters.Where(p => p.ParameterName == "@Played").First().Value = instance.Played;
				};

				// Uses SQLite's insert or replace, so a row that collides with an existing key
				// replaces that row instead of failing.
				PlayLogDataObject.UpdateSql = @"insert or replace into CorePlayLog ( 
                                                    PlayerID, DesignID, BookingID, Played  ) values ( 
                                                    @PlayerID, @DesignID, @BookingID, @Played )";

				PopulateSelectCache(PlayLogDataObject.columns, tableName, ref selectColumnCache, ref SelectSql);
			}																		
		}	
	
		/// <summary>
		/// Time of the newest acknowledged play log upload. LoadPlayLogs returns only logs played
		/// at or after it; while it is null, the DateTime default is used instead.
		/// </summary>
		private System.DateTime? lastPlayLogUpload;
		/// <summary>
		/// Set by UnpackDefaultMediaFile to the default item's file name, which also serves as its
		/// URN. It is null after a failed unpack.
		/// </summary>
		private string defaultFileName;
		private string defaultFileHash;
        private BaseDalc dalc;

		/// <summary>
		/// Maps each URN to the file found in the media directory. A null value means the file was
		/// found but its hashing request has not stored a result yet.
		/// </summary>
		private Dictionary<string, IDesignFile> manifestFiles = new Dictionary<string, IDesignFile>();
		/// <summary>
		/// Designs the database expects, keyed by DesignID, plus the default file under
		/// LibraryService.DefaultFileID.
		/// </summary>
		private Dictionary<Guid, IDesignFile> manifestDesigns = new Dictionary<Guid, IDesignFile>();
		/// <summary>
		/// External additional files the database expects, keyed by FileID, which is also the ID a
		/// finished download reports to ProcessMediaFile.
		/// </summary>
		private Dictionary<Guid, IDesignAdditionalFile> manifestDesignAdditionalFiles = new Dictionary<Guid, IDesignAdditionalFile>();
		/// <summary>
		/// Set on each SavePlayLog call with a play log, even when the write then fails, and
		/// returned by GetLastPlayTime.
		/// </summary>
		private DateTime lastPlayTime = DateTime.Now;
		/// <summary>
		/// Guards the three manifests, the play log mark and the database calls, both in event
		/// handlers and in public calls.
		/// </summary>
		private readonly object mutex = new object();
		private static readonly ILogger logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public LibraryManager()
        {			
			this.dalc = (BaseDalc)ServiceStack.ServiceManager.DatabaseService.CreateDalc();
        }

		/// <summary>
		/// The finalizer passes false, so the database access object is not touched from
		/// finalization.
		/// </summary>
		~LibraryManager()
		{
			Dispose(false);
		}		

		/// <summary>
		/// Gets a value indicating whether there is a 
		/// <see cref="OpenSplash.Library.LibraryManager.DefaultFileURN">default file</see> available.
		/// </summary>
		public bool HasDefaultFile
		{
			get
			{
				return !String.IsNullOrEmpty(this.defaultFileName);
			}
		}

		/// <summary>
		/// Gets the URN of the 
		/// <see cref="OpenSplash.Library.LibraryManager.HasDefaultFile">default file</see>.
		/// </summary>
		public string DefaultFileURN
		{
			get
			{
				return this.defaultFileName;
			}
		}
        																																										
		/// <summary>
		/// Completes any required initialisation for the library.
		/// </summary>
		/// <remarks>
		/// This method should be called once service startup has completed 
		/// (<see cref="OpenSplash.ServiceStack.Services.Health"/>)
		/// </remarks>
		public void Initialise()
		{
			// The stored value is a time_t count; ToDateTime turns it back into the upload mark
			// that LoadPlayLogs filters on.
			this.lastPlayLogUpload = Hyena.DateTimeUtil.ToDateTime(this.dalc.Query<Int64>("select value from CoreMetadata where Property = @Property",
				OpenSplash.Utils.Extensions.AsEnumerable<IDbDataParameter>(dalc.CreateInParameter("@Property", DbType.String,"LibraryManager.LastPlayLogUpload"))));

			//If we are not currently download any files then we should purge and temp files that may be taking up space
			long partialDownloadsLen = this.dalc.Query<Int64>("select count(*) from CorePartialDownloads");

			logger.Info(string.Format("There are {0} partial downloads", partialDownloadsLen));

			if(partialDownloadsLen == 0)
			{
				this.PurgeTempDirectory();
			}

			// The default file is unpacked before the disk scan so that it lands in manifestFiles,
			// and before Refresh so that RefreshDesignManifest can add it as a design.
			this.UnpackDefaultMediaFile();
			this.RefreshFileManifest();
			// This first refresh also compares on-disk hashes with design checksums; refreshes
			// after check-ins skip that check.
			this.Refresh(true);

			// Each finished download goes to ProcessMediaFile, which either hashes a design file
			// into the manifest or checks the staging folder of an additional file.
			ServiceStack.ServiceManager.DownloadService.OnFileDownloaded += delegate(object s, FileDownloadEventArgs a)
			{
				//a complete design file has been downloaded, the manifest needs 
				//to be updated
				this.ProcessMediaFile(a.File.FileID);
			};

			ServiceStack.ServiceManager.NetworkService.OnCheckedIn += delegate(object s, CheckedInEventArgs a)
			{
				// A failed check-in leaves the manifests as they are.
				if (!a.HasError)
				{
					this.Refresh();
				}
			};

			// Called with the time_t of the last uploaded play. Only a newer time moves the mark,
			// so repeated or stale callbacks change nothing.
			ServiceStack.ServiceManager.LibraryService.OnPlayLogUploaded = delegate(long played)
			{
			    lock(mutex)
			    {  
                    DateTime dt = Hyena.DateTimeUtil.FromTimeT(played);

                    if(dt > this.lastPlayLogUpload.GetValueOrDefault())
                    {
                        this.lastPlayLogUpload = dt;

						// Stores the mark in CoreMetadata so that the next Initialise resumes from
						// it.
						this.dalc.Execute("insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )", 
							new List<IDbDataParameter>() {
								dalc.CreateInParameter("@Property", DbType.String, "LibraryManager.LastPlayLogUpload"),
								dalc.CreateInParameter("@Value", DbType.String, played) });

						// Deletes rows whose Played is among the 1000 oldest values below the
						// mark, so the table shrinks in steps over repeated uploads.
						this.dalc.Execute("delete from CorePlayLog where Played in (select Played from CorePlayLog where Played < @Played order by Played limit 1000)",
							new List<IDbDataParameter>() {
								dalc.CreateInParameter("@Played", DbType.Int64, played) });
                    }
                }
			};
		}

        /// <summary>
        /// Returns true when URN is a key of manifestFiles, including a file still being hashed. If
        /// an external folder name is given, the media directory must also have a top-level folder
        /// matching that name's first path segment, ignoring case.
        /// </summary>
        public bool IsDesignOnDisk(string URN, string externalAdditionalFilesFolderName)
        {
            logger.Debug("Looking if design is on disk");

            lock(mutex)
            {	
                if (!manifestFiles.ContainsKey(URN))
                {
                    logger.Debug("Done looking if design is on disk");
                    return false;
                }

                //If there were external files to package with the design make sure they also exist
                if (!string.IsNullOrEmpty(externalAdditionalFilesFolderName))
                {
                    // For example, Promo\Spring becomes Promo/Spring, giving the segment promo; a
                    // media folder path ending in /Promo also reduces to promo, so the two match.
                    string[] dirs = externalAdditionalFilesFolderName.Replace('\\', '/').Split(new char[] { '/' });
                    string dir = dirs[0].ToLower();

                    List<string> localdirs = System.IO.Directory.GetDirectories(Environment.Paths.MediaDirectory).Select(x => x.Replace(Environment.Paths.MediaDirectory, string.Empty).Trim(new char[] { '/', '\\' }).ToLower()).ToList();

                    if (!localdirs.Contains(dir))
                    {
                        logger.Debug("Done looking if design is on disk");
                        return false;
                    }
                }
            }

			logger.Debug("Done looking if design is on disk");
            return true;
        }

        /// <summary>
        /// Writes a <see cref="IPlayLog">play log</see> to the library.
        /// </summary>
        /// <remarks>The play log will be marked for the next upload</remarks>
        /// <param name="playLog">The playlog to write</param>
        public void SavePlayLog(IPlayLog playLog)
        {
            logger.Debug("Saving playlog");
            if (playLog != null)
            {
                // Updated before the write, so the last play time moves even if storing the log
                // fails.
                lastPlayTime = DateTime.Now;

                // Write errors are logged and swallowed, and the caller is not told about them.
                try
                {
                    lock(mutex)
					{	
                        this.dalc.Update<PlayLogDataObject>(PlayLogDataObject.UpdateSql, new List<PlayLogDataObject>() { new PlayLogDataObject()
                            {
                                // PlayerID comes from the player service, not from the play log.
                                // Played is converted to time_t so it can be compared with the
                                // upload mark.
                                PlayerID = ServiceStack.ServiceManager.PlayerService.PlayerID,
						        DesignID = playLog.DesignID,
						        BookingID = playLog.BookingID,						        
						        Played = Hyena.DateTimeUtil.ToTimeT(playLog.Played)
                            }}, PlayLogDataObject.GenerateParameters, PlayLogDataObject.FillParameters);
					}
                }
                catch (Exception e)
                {
                    logger.Warn("Error writing playlog", e);
                }
            }
            logger.Debug("Done saving playlog");
        }

		/// <summary>
		/// Loads <see cref="IPlayLog">play logs</see> from the library.
		/// </summary>
		/// <returns>
		/// An enumeration of <see cref="IPlayLog">playlogs</see> which have 
		/// not yet been marked as uploaded
		/// </returns>
		public IEnumerable<IPlayLog> LoadPlayLogs()
		{
            lock(mutex)
            {		
				// Selects logs played at or after the upload mark, so a play at exactly the mark
				// time is returned again. Results are mapped to PlayLog and ordered by play time,
				// oldest first. The select lists its columns in the same order as the columns
				// array.
				return this.dalc.Query<PlayLogDataObject>("select PlayerID, DesignID, BookingID, Played from CorePlayLog where Played >= @Played", 
					OpenSplash.Utils.Extensions.AsEnumerable<IDbDataParameter>(dalc.CreateInParameter("@Played", DbType.Int64, Hyena.DateTimeUtil.ToTimeT(this.lastPlayLogUpload.GetValueOrDefault()))), PlayLogDataObject.Read)
                    .Select(pldo => (IPlayLog)new PlayLog(pldo.DesignID, Hyena.DateTimeUtil.ToDateTime(pldo.Played), pldo.BookingID)).OrderBy(pldo => pldo.Played);
            }						
		}

		public void Refresh()
		{
			this.Refresh(false);
		}

		/// <summary>
		/// Rebuilds the expected design manifest, optionally drops on-disk files whose hash matches
		/// no design with the same URN, rebuilds the additional file manifest, purges unused files
		/// and queues downloads. Because of this order, a file dropped here is queued for download
		/// again in the same pass.
		/// </summary>
		private void Refresh(bool hashCheck)
		{
			logger.Debug("LibraryManager Refresh started");
			lock (mutex)
			{
				logger.Debug("LibraryManager RefreshDesignManifest");
				this.RefreshDesignManifest();

				if (hashCheck)
				{
					List<IDesignFile> removeList = new List<IDesignFile>();
					// Files still being hashed have null values and are skipped. A file is dropped
					// only when at least one design names its URN and none of those designs has a
					// matching checksum; a URN that no design names is left for PurgeMediaFiles.
					foreach (KeyValuePair<string, IDesignFile> mf in this.manifestFiles.Where(x => x.Value != null))
                    {
                        List<IDesignFile> designfiles = this.manifestDesigns.Values.Where(d => d.URN == mf.Value.URN).ToList();

                        if (designfiles.Count > 0 && !designfiles.Any(x => x.Checksum == mf.Value.Checksum))
						{
							logger.WarnFormat("Existing file failed hash check [{0}]. File will be deleted.", mf.Value.URN);
							removeList.AddRange(designfiles);
					    }						
					}

					// Deletes the file and removes its manifest key by the design's URN, which is
					// the same URN as the file that failed.
					removeList.ForEach(i =>
					{
						this.PurgeFile(LibraryService.DesignPath(i.URN));
						this.manifestFiles.Remove(i.URN);
					});
				}

				logger.Debug("LibraryManager RefreshDesignAdditionalFileManifest");
				this.RefreshDesignAdditionalFileManifest();
 
				logger.Debug("LibraryManager Refresh PurgeMediaFiles");
				this.PurgeMediaFiles();
				logger.Debug("LibraryManager Refresh ProcessDownloads");
				this.ProcessDownloads();
			}
			logger.Debug("LibraryManager Refresh Done");
		}

		/// <summary>
		/// Queues downloads for designs missing from disk, and stages external additional files in
		/// folders under the temp path, one control file per folder.
		/// </summary>
		private void ProcessDownloads()
		{
			lock (mutex)
			{
				if (this.manifestDesigns.Any()) //There may not area any designs available
				{			
					// Null manifest entries become stub DesignFiles carrying only the URN, so the
					// URN comparer treats them as present. A design is queued only when no on-disk
					// file has its URN, and Except yields each URN once.
					foreach (var item in this.manifestDesigns.Values.Except(this.manifestFiles.Select(x => x.Value ?? new DesignFile { URN = x.Key }), OpenSplash.Utils.ProjectionEqualityComparer<IDesignFile>.Create(df => df.URN)))
					{
						IFile download = new OpenSplash.Download.File(item.DesignID, LibraryService.DesignPath(item.URN),FileType.Media);
						ServiceStack.ServiceManager.DownloadService.DownloadFile(download);
					}
				}

				if (this.manifestDesignAdditionalFiles.Any()) //There may not be any additional file records
				{
					var tasks = new List<IDesignAdditionalFile>();

					foreach (var download in this.manifestDesignAdditionalFiles.Values)
					{
						// An additional file identical to a hashed main design file (same URN and
						// checksum) is skipped, as is any URN already queued, so each URN is
						// staged at most once per pass.
						IDesignFile designFile = manifestFiles.Values.Where(x => x != null && x.URN == download.URN && x.Checksum == download.Checksum).FirstOrDefault();
						
						//the file represents a main design file, we will not treat it as an external additional file for download purposes
						if (designFile == null && tasks.Where(x => x.URN == download.URN).FirstOrDefault() == null)
						{
							tasks.Add(download);
						}
					}

					if (tasks.Any())
					{
						// Groups the files by the part of the URN before the first directory
						// separator; for example, with / as the separator, promo/clip.mp4 falls
						// under promo.
						var files =  tasks.GroupBy(x => x.URN.Substring(0, x.URN.IndexOf(Path.DirectorySeparatorChar)));
						foreach (var directory in files)
						{										
							// A control file left by an earlier pass limits the group to the URNs
							// it still lists, so a file removed from it (for example after a
							// failed download) is not staged in this pass.
							var controlFile = GetControlFileUri(directory.Key);
							var controlFileContent = ReadControlFileContent(controlFile);

							if (controlFileContent != null)
							{
								foreach (var file in directory)
								{
									if (!controlFileContent.Contains(file.URN))
									{
										tasks.Remove(file);
									}
								}
							}

							// The control file is then rewritten with every distinct URN in the
							// group.
							WriteContentFileContent(controlFile, directory.Select(x => x.URN).Distinct().ToList());
						}

						// Downloads go to the temp staging path. A file already present there is
						// not fetched again, and a failed download calls
						// AdditionalFileDownloadFailure.
						foreach(IDesignAdditionalFile item in tasks)
						{
							IFile download = new FileWithDesignAdditionalFile(item.FileID, LibraryService.DesignTempPath(item.URN), FileType.Media,item);

							if (!OpenSplash.IO.File.Exists(download.Target))
							{
								ServiceStack.ServiceManager.DownloadService.DownloadFile(download, true,AdditionalFileDownloadFailure);
							}
						}

						// files is a deferred GroupBy, so this loop regroups tasks as they stand
						// after the removals above. Each folder is checked here in case all of its
						// files were already staged.
						foreach (var directory in files)
						{
							var controlFile = GetControlFileUri(directory.Key);
							var controlFileContent = ReadControlFileContent(controlFile);

							CheckForAllFilesDownloaded(directory.Key, controlFile, controlFileContent);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the control file as raw UTF-16 code units, two bytes per char, the way
		/// WriteContentFileContent writes them, and splits the text on the platform newline.
		/// Returns null when the file is missing or empty.
		/// </summary>
		private List<string> ReadControlFileContent(System.Uri controlFile)
		{
			if (OpenSplash.IO.File.Exists(controlFile))
			{
				string line = string.Empty;

				using (Stream stream = OpenSplash.IO.File.OpenRead(controlFile))
				{
					byte[] bytes = new byte[stream.Length];
					stream.Read(bytes, 0, bytes.Length);

					char[] chars = new char[bytes.Length / 2];
					Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);

					line = new string(chars);
				}

				if (!string.IsNullOrEmpty(line))
				{
					// Each line was written with AppendLine, so the last element is an empty
					// string; CheckForAllFilesDownloaded skips empty entries.
					return Regex.Split(line, System.Environment.NewLine).ToList<string>();
				}
			}

			return null;
		}

		/// <summary>
		/// Writes one URN per line by copying the string's chars straight into bytes. For example,
		/// with a one-char newline, the single line ab becomes three chars and six bytes.
		/// </summary>
		private void WriteContentFileContent(System.Uri controlFile, List<string> lines)
		{
			StringBuilder sb = new StringBuilder();

			foreach (string line in lines)
			{
				sb.AppendLine(line);
			}

			byte[] bytes = new byte[sb.ToString().Length * 2];
			Buffer.BlockCopy(sb.ToString().ToCharArray(), 0, bytes, 0, bytes.Length);

			// Make sure the directory exists
			string parentDirectory = Path.GetDirectoryName(controlFile.LocalPath);
			if (!OpenSplash.IO.Directory.Exists(parentDirectory))
			{
				OpenSplash.IO.Directory.Create(parentDirectory);
			}

			using (Stream stream = OpenSplash.IO.File.OpenWrite(controlFile, true))
			{
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Runs when an additional file's download fails. It removes the first matching line from
		/// the folder's control file, rewrites the file and rechecks the folder, so the remaining
		/// files can still be moved once they are present.
		/// </summary>
		private void AdditionalFileDownloadFailure(OpenSplash.Download.IFile file)
		{
			lock(mutex)
			{
				FileWithDesignAdditionalFile download = file as FileWithDesignAdditionalFile;

				if (download != null)
				{
					IDesignAdditionalFile daf = download.DesignAdditionalFile;

					string directory = daf.URN.Substring(0, daf.URN.IndexOf(Path.DirectorySeparatorChar));
					var controlFile = GetControlFileUri(directory);
					var controlFileContent = ReadControlFileContent(controlFile);

					if (controlFileContent != null)
					{
						bool found = false;

						for (int i = 0; i < controlFileContent.Count; i++)
						{
							if (controlFileContent[i] == daf.URN)
							{
								controlFileContent.RemoveAt(i);
								logger.InfoFormat("Removed {0} from the control file", daf.URN);
								found = true;
								break;
							}
						}

						if (!found)
						{
							logger.InfoFormat("Failed to remove {0} from the control file because it was not present", daf.URN);
						}						

						WriteContentFileContent(controlFile, controlFileContent);
						CheckForAllFilesDownloaded(directory, controlFile, controlFileContent);
					}
				}
			}
		}

		/// <summary>
		/// Each staging folder holds one control file listing the URNs expected in it.
		/// </summary>
		private static System.Uri GetControlFileUri(string directory)
		{		
			return LibraryService.DesignTempPath(Path.Combine(directory, "@@@CONTROL@@@.txt"));
		}

		/// <summary>
		/// Rebuilds manifestDesigns from CoreDesigns, keeping the first row for each DesignID, then
		/// adds the default file when one was unpacked.
		/// </summary>
		private void RefreshDesignManifest()
		{
			lock(mutex)
			{	
				this.manifestDesigns.Clear();

				List<DesignFileDataObject> designFileData = this.dalc.Query<DesignFileDataObject>(DesignFileDataObject.SelectSql, DesignFileDataObject.Read).ToList();

				foreach (DesignFileDataObject design in designFileData)
				{
					if (!manifestDesigns.ContainsKey(design.DesignID))
					{
						manifestDesigns.Add(design.DesignID, new DesignFile()
						{
							DesignID = design.DesignID,
							URN = design.URN,
							Checksum = design.Checksum
						});
					}
				}

				if (this.HasDefaultFile)
				{
					manifestDesigns.Add(LibraryService.DefaultFileID, new DesignFile()
					{
						DesignID = LibraryService.DefaultFileID,
						URN = this.defaultFileName,
						Checksum = this.defaultFileHash
					});
				}
			}
		}

		/// <summary>
		/// Rebuilds manifestDesignAdditionalFiles from the join, keeping only rows whose design
		/// enables external files and the first row for each FileID. The URN is the external folder
		/// name combined with the file-name part of Name; for example, folder promo and Name
		/// x/clip.mp4 give promo joined with clip.mp4.
		/// </summary>
		private void RefreshDesignAdditionalFileManifest()
		{
			lock(mutex)
			{				
				this.manifestDesignAdditionalFiles.Clear();

				List<DesignAdditionalFileDataObject> files = this.dalc.Query<DesignAdditionalFileDataObject>(DesignAdditionalFileDataObject.SelectSql, DesignAdditionalFileDataObject.Read).ToList();

				if (files.Any()) // There may not be any additional files
				{
					// Only external additional files count.  Additional files directly 
					// associated with the design will have already been processed								
					foreach (var additionalFile in files.Where(x => x.EnableExternalAdditionalFiles))
					{
						if (!this.manifestDesignAdditionalFiles.ContainsKey(additionalFile.FileID))
						{
							var file = new DesignAdditionalFile()
							{
								DesignAdditionalFileID = additionalFile.DesignAdditionalFileID,
								DesignID = additionalFile.DesignID,
								Name = additionalFile.Name,
								Checksum = additionalFile.Checksum,
								FileID = additionalFile.FileID,
								LastModifiedOnUtc = additionalFile.LastModifiedOnUtc,
								EnableExternalAdditionalFiles = additionalFile.EnableExternalAdditionalFiles,
								ExternalAdditionalFilesFolderName = additionalFile.ExternalAdditionalFilesFolderName,
								URN = Path.Combine(additionalFile.ExternalAdditionalFilesFolderName, Path.GetFileName(additionalFile.Name))
							};

							this.manifestDesignAdditionalFiles.Add(additionalFile.FileID, file);
						}
					}
				}
			}
		}

		/// <summary>
		/// Recursively lists every file under directory: a folder's own files first, then each
		/// subfolder's files.
		/// </summary>
		private IEnumerable<string> GetFiles(string directory)
		{
			List<string> files = new List<string>();

			files.AddRange(OpenSplash.IO.Directory.GetFiles(directory));

			foreach (string item in OpenSplash.IO.Directory.GetDirectories(directory))
			{
				files.AddRange(this.GetFiles(item));
			}

			return files;
		}

		/// <summary>
		/// Turns a full path into a URN by removing the media directory path and any leading
		/// slashes; for example, /media/promo/a.png with media directory /media gives promo/a.png.
		/// </summary>
		private string GetURN(string file)
		{
			string urn = file.Replace(OpenSplash.Environment.Paths.MediaDirectory, string.Empty);
			urn = urn.TrimStart(new char[] { '/', '\\' });

			return urn;
		}

		/// <summary>
		/// Lists the media directory and records each file's URN with a null value, then queues one
		/// hashing request per file that replaces the null with a DesignFile holding the file's
		/// length and MD5. The new dictionary replaces manifestFiles right after ProcessAsync is
		/// called, and its entries stay null until their request stores a result.
		/// </summary>
		private void RefreshFileManifest()
		{
			IEnumerable<string> designPaths = this.GetFiles(OpenSplash.Environment.Paths.MediaDirectory);
			Dictionary<string, IDesignFile> onDisk = new Dictionary<string, IDesignFile>();

			if (designPaths.Any())
			{                
				logger.Info("Building file manifest. This may take some time.");
				int numFiles = 0;
				// Files named location.xml are left out of the manifest. They are still hashed
				// below, but the ContainsKey check discards the result.
				designPaths.Where(x => x.IndexOf("location.xml") == -1).ForEach(file => onDisk.Add(this.GetURN(file), null));

				var rp = new OpenSplash.Utils.RequestProcessor();
				designPaths.ForEach(file =>
				{
					// Each request gets a unique key from the running counter.
					rp.AddRequest((numFiles++).ToString(), delegate
					{
						System.Uri path = new System.Uri(file);
						var design = new DesignFile()
						{
							URN = this.GetURN(file),
							Length = (int)OpenSplash.IO.File.GetSize(path)
						};

						logger.InfoFormat("Hashing file [{0}]", design.URN);
						using (System.IO.Stream design_file = OpenSplash.IO.File.OpenRead(path))
						{
							design.Checksum = Hyena.CryptoUtil.Md5EncodeStream(design_file);
														
						}

						// The lock keeps the hashing requests from writing the dictionary at the
						// same time as each other or as code reading the manifest.
						lock (mutex)
						{
							if (onDisk.ContainsKey(design.URN))
							{
								onDisk[design.URN] = design;
							}
						}
					});
				});

				rp.ProcessAsync();
			}

            lock(mutex)
            {	
                this.manifestFiles.Clear();
                this.manifestFiles = onDisk;
            }
		}

		/// <summary>
		/// Handles a finished download whose ID may be a DesignID or an additional file's FileID. A
		/// design file is hashed and added to manifestFiles only when its checksum matches;
		/// otherwise it is deleted. An additional file triggers a check of its staging folder.
		/// </summary>
		private void ProcessMediaFile(Guid mediaID)
		{
			lock(mutex)
			{	
				IDesignFile design = null;
				IDesignAdditionalFile additionalFile = null;

				if (this.manifestDesigns.ContainsKey(mediaID))
				{
					design = this.manifestDesigns[mediaID];
				}

				if (this.manifestDesignAdditionalFiles.ContainsKey(mediaID))
				{
					additionalFile = this.manifestDesignAdditionalFiles[mediaID];
				}

				if (design != null)
				{
					System.Uri path = LibraryService.DesignPath(design.URN);

					 ((DesignFile)design).Length = (int)OpenSplash.IO.File.GetSize(path);

					 logger.Info("Hashing downloaded file. This may take some time.");
					 string hash;
                     using (System.IO.Stream design_file = OpenSplash.IO.File.OpenRead(path))
                     {
                        hash = Hyena.CryptoUtil.Md5EncodeStream(design_file);

                     }
					 logger.Info("Downloaded file hashed");

					// Make sure the file downloaded is valid
					if (!string.IsNullOrEmpty(design.Checksum) && design.Checksum == hash)
					{
						if (manifestFiles.ContainsKey(design.URN))
						{
							this.manifestFiles[design.URN] = design;
						}
						else
						{
							this.manifestFiles.Add(design.URN, design);
						}
					}
					else
					{
						logger.WarnFormat("Downloaded file failed hash check [{0}]. File will be deleted.", design.DesignID);
						this.PurgeFile(path);
					}					
				}

				//Handle any additional files
				if (additionalFile != null)
				{
					// Only URNs with a folder part have a staging folder to check.
					if (additionalFile.URN.IndexOf(Path.DirectorySeparatorChar) > -1)
					{
						string directory = additionalFile.URN.Substring(0, additionalFile.URN.IndexOf(Path.DirectorySeparatorChar));
												
						var controlFile = GetControlFileUri(directory);
						var controlFileContent = ReadControlFileContent(controlFile);

						CheckForAllFilesDownloaded(directory, controlFile, controlFileContent);
					}		
				}
			}
		}

		/// <summary>
		/// Once every listed URN's file name (the part after the first separator) is present in the
		/// staging folder, ignoring case, moves the folder into the media directory; empty lines
		/// are skipped. Each file is copied over any existing target, hashed and put into
		/// manifestFiles, and then the staging folder is deleted. Does nothing while the folder
		/// does not exist.
		/// </summary>
		private void CheckForAllFilesDownloaded(string directory, System.Uri controlFileUri, List<string> lines)
		{
			if (!OpenSplash.IO.Directory.Exists(Path.GetDirectoryName(controlFileUri.LocalPath)))
			{
				return;
			}

			var files = OpenSplash.IO.Directory.GetFiles(Path.GetDirectoryName(controlFileUri.LocalPath));
			bool allFilesDownloaded = true;

			foreach (string item in lines)
			{
				if (!string.IsNullOrEmpty(item))
				{
					// For example, promo/a.png with / as the separator gives a.png, which is
					// compared with the bare names of the staged files.
					string filename = item.Substring(item.IndexOf(Path.DirectorySeparatorChar) + 1);

					if (!files.Any(x => Path.GetFileName(x).ToLower() == filename.ToLower()))
					{
						allFilesDownloaded = false;
						break;
					}
				}
			}

			if (allFilesDownloaded)
			{
				//move all the temporary files to the appropriate directory
				OpenSplash.IO.Directory.Create(LibraryService.DesignPath(directory).LocalPath);

				foreach (var file in files)
				{
					var targetFile = Path.GetFileName(file);

					// The control file is not copied; it is removed together with the staging
					// folder.
					if (targetFile != Path.GetFileName(controlFileUri.LocalPath))
					{
						var source = new System.Uri(file);						
						var target = LibraryService.DesignPath(Path.Combine(directory, targetFile));
						OpenSplash.IO.File.Copy(source, target, true);

						var design = new OpenSplash.Library.DesignFile();
						design.URN = GetURN(target.LocalPath);
						design.Length = (int)OpenSplash.IO.File.GetSize(target);

						using (System.IO.Stream design_file = OpenSplash.IO.File.OpenRead(target))
						{
							design.Checksum = Hyena.CryptoUtil.Md5EncodeStream(design_file);
						}

						if (this.manifestFiles.ContainsKey(design.URN))
						{
							this.manifestFiles[design.URN] = design;
						}
						else
						{
							this.manifestFiles.Add(design.URN, design);
						}
					}
				}

				OpenSplash.IO.Directory.Delete(Path.GetDirectoryName(controlFileUri.LocalPath),true);
			}
		}

		/// <summary>
		/// Deletes only the files directly inside the temp directory; subfolders are left alone.
		/// </summary>
		private void PurgeTempDirectory()
		{
			System.IO.Directory.GetFiles(OpenSplash.Environment.Paths.TempDirectory).ForEach(f => 
			{
				this.PurgeFile(new System.Uri(f));
			});
		}

		/// <summary>
		/// Logs the error and returns false instead of throwing, so callers count, and remove from
		/// the manifest, only files that were actually deleted.
		/// </summary>
		private bool PurgeFile(System.Uri path)
		{
			try
			{
                OpenSplash.IO.File.Delete(path);//delete the old file
                return true;
			}
			catch (Exception e)
			{
				logger.Warn("Error deleting temp file", e);
			}

			return false;
		}

		/// <summary>
		/// Same as PurgeFile, but deletes a directory and everything in it.
		/// </summary>
		private bool PurgeDirectory(string name)
		{
			try
			{
				OpenSplash.IO.Directory.Delete(name, true);
				return true;
			}
			catch (Exception e)
			{
				logger.Warn("Error deleting temp directory", e);
			}

			return false;				
		}
		
        /// <summary>
        /// Compares URNs with both slash kinds treated alike, so promo\a.png equals promo/a.png.
        /// GetHashCode normalises the same way, so Except groups equal names together.
        /// </summary>
        class FolderNameComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return x.Replace('\\', '/') == y.Replace('\\', '/');
            }

            public int GetHashCode(string obj)
            {
                return obj == null ? 0 : obj.Replace('\\', '/').GetHashCode();
            }
        }

		/// <summary>
		/// Deletes hashed files that no expected design or additional file names, and top-level
		/// media folders that no external folder name starts with. It runs only when the expected
		/// URN set has more than three entries; otherwise every file is kept.
		/// </summary>
		private void PurgeMediaFiles()
		{
			int purgedFiles = 0;
			int purgedDirectories = 0;

			lock(mutex)
			{
				var manifest = this.manifestDesigns.Values.Select(x => x.URN).Union(this.manifestDesignAdditionalFiles.Values.Select(x => x.URN));
                //If there aren't any records we will just keep all the files in the manifest
                if (manifest.Count() > 3)
				{
                    // Files still being hashed are never purged here.
                    var unusedFiles = this.manifestFiles.Values.Where(x => x != null).Select(x => x.URN).Except(manifest, new FolderNameComparer()).ToList();
                    var unusedAutoGeneratedFileKeys = this.manifestFiles.Values.Where(x => x != null).Select(x => x.URN).Where(x => !x.Contains("autogenerated")).Select(x => x.Split(new Char[] { '.' })[0]).ToList();

                    foreach (string unusedFile in unusedFiles)
                    {
                        if (unusedFile.Contains("autogenerated") && unusedAutoGeneratedFileKeys.Any(x => unusedFile.Contains(x)))
                        {
                            logger.Warn("File " + unusedFile + " has been kept because it is dependant on an active design");
                            continue;
                        }

                        // A manifest key is removed only after its file has been deleted.
                        if (this.PurgeFile(LibraryService.DesignPath(unusedFile)))
                        {
                            purgedFiles++;
                            this.manifestFiles.Remove(unusedFile);
                        }
                    }

					var localDirs = OpenSplash.IO.Directory.GetDirectories(OpenSplash.Environment.Paths.MediaDirectory);

					var usedDir = this.manifestDesignAdditionalFiles.Values.Select(y => y.ExternalAdditionalFilesFolderName).Distinct().ToList();

					foreach (string directory in localDirs)
					{
						string directoryURN = GetURN(directory);

						// A folder is kept when some external folder name starts with its URN; the
						// prefix test is case-sensitive.
						if (!usedDir.Any(fileDirectory => fileDirectory.StartsWith(directoryURN)))
						{
							if (this.PurgeDirectory(directory))
							{
								purgedDirectories++;
							}
						}
					}

					if (purgedFiles > 0)
					{
						logger.InfoFormat("Purged [{0}] unused files",purgedFiles);
					}

					if(purgedDirectories > 0)
					{
						logger.InfoFormat("Purged [{0}] unused directories", purgedDirectories);
					}
                }
                else
                {
                    logger.InfoFormat("Design list was empty. {0} files will be kept until the next checkin provides an updated list of Designs.", this.manifestFiles.Count);
                    
                }
					
			}
		}

		/// <summary>
		/// Copies the default media item into the design path under its file name. It uses the
		/// configured file, or the embedded resource ending in Default.png when no setting is given
		/// or the configured file is missing, then stores that name and its MD5. Any failure leaves
		/// defaultFileName null, so HasDefaultFile returns false.
		/// </summary>
		private void UnpackDefaultMediaFile()
		{
			string setting = ServiceStack.ServiceManager.ConfigurationService.GetValue("OpenSplash.Library", "LibraryManager.DefaultMediaItem");

			string name = null;
			System.Uri path = null;
			Stream source = null;		
			Stream target = null;

			try
			{
				if (String.IsNullOrEmpty(setting) || !OpenSplash.IO.File.Exists(new System.Uri(setting)))
				{
					name = "Default.png";
					path = LibraryService.DesignPath(name);

					// First throws when no embedded resource ends with the name, and the catch
					// below handles that.
					string source_name = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.EndsWith(name)).First();
					source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(source_name);
				}
				else
				{
					name = System.IO.Path.GetFileName(setting);
					path = LibraryService.DesignPath(name);

					source = OpenSplash.IO.File.OpenRead(new System.Uri(setting));
				}

				using (target = OpenSplash.IO.File.OpenWrite(path, true))
				{
					StreamAssist.Save(source, target, false);
				}

				this.defaultFileName = name;

                using (System.IO.Stream design_file = OpenSplash.IO.File.OpenRead(path))
                {
                    this.defaultFileHash = Hyena.CryptoUtil.Md5EncodeStream(design_file);

                }
			}
			catch (Exception e)
			{
				logger.Warn("Error unpacking default media file", e);
				this.defaultFileName = null;
			}
			finally
			{
				// The source stream is closed here on every path; the target stream has also been
				// closed by the using block above.
				if (source != null)
					source.Dispose();

				if (target != null)
					target.Dispose();
			}
		}

		public DateTime GetLastPlayTime()
		{
			return lastPlayTime;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		bool disposed;

		/// <summary>
		/// Only the first call does anything, and the database access object is disposed only on
		/// the explicit path, never from the finalizer.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				// Clean up managed resources
				if (this.dalc != null)
				{
					this.dalc.Dispose();
				}
			}

			disposed = true;
		}
	}
}
