/*
 * Downloads one server file in numbered chunks through a request processor shared by every
 * instance, appending each chunk to a temp file and saving progress after every chunk to the
 * CorePartialDownloads table so a later run can resume. Start checks the state and then runs
 * DownloadFileInternal on the calling thread, which raises the started, progress, finished,
 * stopped or error events as it goes. Stop sets a flag that the chunk loop polls between chunks.
 * On the last chunk the temp file becomes the target and its progress row is deleted.
 */
using Agatha.Common;
using OpenSplash.Addins;
using OpenSplash.Common;
using OpenSplash.DataAccess;
using OpenSplash.Download;
using OpenSplash.Environment;
using OpenSplash.IO;
using OpenSplash.Network;
using OpenSplash.Network.Wcf;
using OpenSplash.Tasks;
using OpenSplash.Utils;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Hyena.Data.Sqlite;
using Hyena;
using System.Data;
using OpenSplash.ServiceStack;
using OpenSplash.RateLimiters;

namespace OpenSplash.Download
{
	class RequestProcessorFileDownloader : BaseFileDownloader
	{
		/// <summary>
		/// Created once in the static constructor; each dispatcher built below wraps this same
		/// instance.
		/// </summary>
		static IRequestProcessor requestProcessor;

		public bool Busy => this.busy;

		/// <summary>
		/// Re-read from configuration on every access, with "2097152" passed as the fallback
		/// argument; Convert.ToInt32 throws if the stored text is not an integer.
		/// </summary>
		private int CurrentMaxChunkSize => Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network.Wcf", "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxArrayLength", "2097152"));

		public override IFileDownload FileDownload
		{
			get { return this.fileDownload; }
			// Assignment succeeds only while no download is held; once a non-null download is set,
			// any further set throws.
			set
			{
				if (this.fileDownload == null)
					this.fileDownload = value;
				else
					throw new InvalidOperationException("RequestProcessorFileDownloader is not reusable");
			}
		}

		public override bool Cancelled => this.cancelled;

		/// <summary>
		/// Runs once, before first use: the Agatha client configuration must be initialized before
		/// the processor extension is loaded with RequestProcessorWcfAgent and the configured
		/// default endpoint URL.
		/// </summary>
		static RequestProcessorFileDownloader()
		{
			Agatha.Common.ClientConfiguration configuration = new Agatha.Common.ClientConfiguration(typeof(BaseOpenSplashRequest).Assembly, typeof(Agatha.TinyIoC.Container));
			configuration.Initialize();

			requestProcessor = ExtensionLoader.LoadExtension<IRequestProcessor>(
				"/OpenSplash/Download/RequestProcessor",
				typeof(RequestProcessorWcfAgent),
				ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.DefaultEndpointUrl"), false);
		}

		private IFileDownload fileDownload;
		private bool busy;
		private bool stopped, cancelled;

		public RequestProcessorFileDownloader(IFileDownload download)
			: base(download)
		{ }

		/// <summary>
		/// Checks run in order: a download must be set, none may be running, and its status must
		/// still be NotStarted, so a finished, failed or cancelled download cannot be started
		/// again. Start returns only after the download ends, stops or fails.
		/// </summary>
		public override void Start()
		{
			if (this.FileDownload == null)
				throw new InvalidOperationException("Cannot start a null file download");

			if (this.Busy)
				throw new InvalidOperationException("Already downloading a file");

			if (this.FileDownload.Status != FileDownloadStatus.NotStarted)
				throw new InvalidOperationException("File download in an invalid state");

			this.busy = true;
			this.stopped = false;
			this.cancelled = false;

			this.DownloadFileInternal();
		}

		private void DownloadFileInternal()
		{
			// A fresh temp path is the default; it is replaced below when a matching partial
			// download exists.
			var path = OpenSplash.Environment.Paths.GetTempFilePath();

			FileRequest request = new FileRequest()
			{
				FileID = this.FileDownload.File.FileID,
				ChunkSize = this.CurrentMaxChunkSize,
			};

			// Disposed in the finally block, whichever way the download ends.
			var dalc = (BaseDalc)ServiceManager.DatabaseService.CreateDalc();
			// Every stored row is loaded and filtered in memory by server file ID; if several rows
			// match, the first one wins.
			var partialDownload = dalc.Query<PartialDownloadDataObject>(
                PartialDownloadDataObject.SelectSql,
                PartialDownloadDataObject.Read)
                .Where(x => x.ServerFileID == this.FileDownload.File.FileID)
                .FirstOrDefault();

			if (partialDownload != null)
			{
                logger.Info(string.Format("Resuming download for file '{0}' that had been partially downloaded as Temp File '{1}'. Downloaded so far: {2} bytes. Resuming from Chunk Index {3}.", 
                    partialDownload.ServerFileID,
                    partialDownload.TempFileID,
                    partialDownload.BytesDownloaded,
                    partialDownload.CurrentChunkIndex));

				// A resume is trusted only if the temp file's size equals the recorded byte count.
				// Example: a row of 4194304 bytes at chunk index 2 with a 4194304-byte file sets
				// BytesDownloaded to 4194304 and asks for chunk 2 next. On a mismatch the file is
				// deleted and the request keeps its initial chunk index.
				path = OpenSplash.Environment.Paths.RecreateTempFilePath(partialDownload.TempFileID);
				var fileSize = OpenSplash.IO.File.GetSize(path);
				if (fileSize == partialDownload.BytesDownloaded)
				{
					this.FileDownload.BytesDownloaded = partialDownload.BytesDownloaded;
					request.ChunkIndex = partialDownload.CurrentChunkIndex;
				}
				else
				{
                    logger.Info(string.Format("File size mismatch for file '{0}' that had been partially downloaded as Temp File '{1}'. Cached size: {2} bytes. File size: {3}. Temp file will be deleted and download will restart.",
                        partialDownload.ServerFileID,
                        partialDownload.TempFileID,
                        partialDownload.BytesDownloaded,
                        fileSize));

					OpenSplash.IO.File.Delete(path);
				}
			}

			Exception exception = null;

			try
			{
				using (SynchronousRequestDispatcher dispatcher = new SynchronousRequestDispatcher(requestProcessor))
				{
					// The request is queued once here; each Get in the loop sends whatever request
					// is queued.
					dispatcher.Add(request);

					this.FileDownload.Started = DateTime.Now;
					this.RaiseOnStarted();

					// This check comes after the started event, so an existing target gives
					// started then finished with no bytes fetched.
					if (OpenSplash.IO.File.Exists(this.FileDownload.File.Target))
					{
                        logger.Warn(string.Format("File '{0}' already exist on disk.", this.FileDownload.File.Target));

						this.FileDownload.Status = FileDownloadStatus.Completed;
						this.FileDownload.Completed = DateTime.Now;
						this.RaiseOnFinished();

						return;
					}

					bool lastChunk = false;
					while (lastChunk != true)
					{
						// Waits in one-second sleeps until the limiter admits one unit or Stop is
						// called; a chunk already requested always completes first.
						while (!FileDownloadLimiter.TryProcess(1) && !this.stopped)
						{ System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1)); }

						if (!this.stopped)
						{
							FileResponse response = dispatcher.Get<FileResponse>();

							// The thrown exception is caught by the outer catch, which raises the
							// error event.
							if (response.HasError)
							{
								exception = new Exception(string.Format("Unexpected error of type [{0}] in server response ([{1}])", Enum.GetName(typeof(ExceptionType), response.ExceptionType), response.Exception.Message));
								this.FileDownload.Status = FileDownloadStatus.Failed;
								throw exception;
							}
							else
							{
								using (var s = new System.IO.MemoryStream(response.Bytes))
								{
									// Writing at the current byte offset lets a resumed download
									// continue where the temp file ends.
									DownloadManagerFileHelper.AppendStreamToFile(s, (int)this.FileDownload.BytesDownloaded, response.Length, path.LocalPath);
								}
								this.FileDownload.BytesDownloaded += response.Bytes.Length;

								this.RaiseOnProgressChanged();

								// The next chunk's request replaces the old one before the row is
								// saved, so the row stores the index still to fetch. Example:
								// after chunk 0 of 2097152 bytes it holds 2097152 bytes and chunk
								// index 1.
								request.ChunkIndex++;
								dispatcher.Clear();
								dispatcher.Add(request);
								lastChunk = response.LastChunk;

								// The last path segment must parse as a GUID, as a name from
								// RecreateTempFilePath does; otherwise the Guid constructor throws
								// and the download fails through the catch.
								var part = new PartialDownloadDataObject
								{
									TempFileID = new Guid(path.Segments.Last()),
									ServerFileID = this.FileDownload.File.FileID,
									BytesDownloaded = this.FileDownload.BytesDownloaded,
									CurrentChunkIndex = request.ChunkIndex
								};

								dalc.Update<PartialDownloadDataObject>(PartialDownloadDataObject.UpdateSql, new List<PartialDownloadDataObject> { part }, PartialDownloadDataObject.GenerateParameters, PartialDownloadDataObject.FillParameters);
							}
						}
						else
						{
							// After a Stop the status is Cancelled but lastChunk stays false, so
							// the temp file and its progress row remain for a later resume.
							this.FileDownload.Status = FileDownloadStatus.Cancelled;
							this.RaiseOnStopped();
							break;
						}
					}

					if (lastChunk)
					{
						// If another process placed the target meanwhile, the temp file is deleted
						// instead of moved, and the download is still reported complete.
						if (!OpenSplash.IO.File.Exists(this.FileDownload.File.Target))
						{
							// The target's directory is created first so the move has somewhere to
							// land.
							OpenSplash.IO.Directory.Create(System.IO.Path.GetDirectoryName(this.FileDownload.File.Target.LocalPath));
							OpenSplash.IO.File.Move(path, this.FileDownload.File.Target);
						}
						else
						{
							this.CleanTempFile(path);
						}

						this.FileDownload.Status = FileDownloadStatus.Completed;
						this.FileDownload.Completed = DateTime.Now;

						var tempFileID = new Guid(path.Segments.Last());

						// Removing this temp file's row stops a later lookup from resuming a
						// finished download.
						dalc.Execute("delete from CorePartialDownloads where TempFileID = @TempFileID", new List<IDbDataParameter>
						{
							dalc.CreateInParameter("@TempFileID", DbType.Guid, tempFileID)
						});

						this.RaiseOnFinished();
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception, including the server error above, is turned into Failed status
				// and an error event instead of reaching the caller; the temp file and its row
				// stay in place.
				this.FileDownload.Status = FileDownloadStatus.Failed;
				this.RaiseOnError(ex);
			}
			finally
			{
				// Runs on every exit path, including the early return and the stop break.
				this.busy = false;
				dalc.Dispose();
			}
		}

		public override void Stop()
		{
			// Because Start blocks, the call has to come from another thread or from a handler of
			// an event the loop raises.
			if (this.Busy) this.stopped = true;
			else throw new InvalidOperationException("Not downloading a file");
		}

		public override void Cancel()
		{
			// Only sets the flag read by Cancelled; it leaves the download's status as it is, and
			// the next Start resets it.
			if (!this.Busy) this.cancelled = true;
			else throw new InvalidOperationException("Downloading a file");
		}

		private void CleanTempFile(Uri path)
		{
			if (OpenSplash.IO.File.Exists(path))
			{
				try
				{
					OpenSplash.IO.File.Delete(path);
				}
				catch (Exception ex)
				{
					// A failed delete is logged and swallowed, so the completed download still
					// reports success.
					logger.Warn("Error deleting temp file", ex);
				}
			}
		}

		/// <summary>
		/// Row mapping for CorePartialDownloads, with the SQL text and the delegates the dalc needs
		/// to read and write it.
		/// </summary>
		class PartialDownloadDataObject
		{
			internal Guid TempFileID { get; set; }
			internal Guid ServerFileID { get; set; }
			internal long BytesDownloaded { get; set; }
			internal int CurrentChunkIndex { get; set; }

			internal static string SelectSql = @"select TempFileID, ServerFileID, BytesDownloaded, CurrentChunkIndex from CorePartialDownloads";

			internal static string UpdateSql = @"insert or replace into CorePartialDownloads (
			                                         TempFileID,  ServerFileID,  BytesDownloaded,  CurrentChunkIndex ) values ( 
			                                        @TempFileID, @ServerFileID, @BytesDownloaded, @CurrentChunkIndex )";

			internal static Func<IDataRecord, PartialDownloadDataObject> Read = (IDataRecord record) =>
			{
				return new PartialDownloadDataObject
				{
					TempFileID = record.GetValue<Guid>("TempFileID"),
					ServerFileID = record.GetValue<Guid>("ServerFileID"),
					BytesDownloaded = record.GetValue<long>("BytesDownloaded"),
					CurrentChunkIndex = record.GetValue<int>("CurrentChunkIndex")
				};
			};

			/// <summary>
			/// Creates the four parameters without values; FillParameters then finds each one by
			/// name with First(), which throws if a name here does not match.
			/// </summary>
			public static Func<PartialDownloadDataObject, IDalc, IEnumerable<IDbDataParameter>>GenerateParameters = (PartialDownloadDataObject instance, IDalc dalc) =>
			{
				return new List<IDbDataParameter>
				{
					dalc.CreateInParameter("@TempFileID", DbType.Guid),
					dalc.CreateInParameter("@ServerFileID", DbType.Guid),
					dalc.CreateInParameter("@BytesDownloaded", DbType.Int64),
					dalc.CreateInParameter("@CurrentChunkIndex", DbType.Int32)
				};
			};
			
			public static Action<PartialDownloadDataObject, IEnumerable<IDbDataParameter>> FillParameters = (PartialDownloadDataObject instance, IEnumerable<IDbDataParameter> parameters) =>
			{
				parameters.Where(p => p.ParameterName == "@TempFileID").First().Value = instance.TempFileID;
				parameters.Where(p => p.ParameterName == "@ServerFileID").First().Value = instance.ServerFileID;
				parameters.Where(p => p.ParameterName == "@BytesDownloaded").First().Value = instance.BytesDownloaded;
				parameters.Where(p => p.ParameterName == "@CurrentChunkIndex").First().Value = instance.CurrentChunkIndex;
			};
		}
	}
}
