/*
 * Exposes the application's directories as values copied from the bootstrapper's Paths and cached,
 * creating each directory the first time it is read, and builds file URIs inside the temp and
 * media directories. Each getter fills its field once and calls EnsureDirectory; later reads
 * return the cached string without touching the disk. RootDirectory is passed straight through,
 * neither cached nor created.
 */
using System;
using System.IO;
using Hyena;
using OpenSplash.Bootstrapper;

namespace OpenSplash.Environment
{
	public static class Paths
	{
		public static string RootDirectory => OpenSplash.Bootstrapper.Paths.RootDirectory;

		/// <summary>
		/// A null or empty field counts as not loaded, so if the bootstrapper returns an empty
		/// string the lookup is repeated on each read.
		/// </summary>
		static string tempDirectory, mediaDirectory, cacheDirectory, logDirectory, binDirectory, addinDirectory, etcDirectory, awaitingOverwriteDirectory;
		public static string TempDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(tempDirectory))
				{
					tempDirectory = OpenSplash.Bootstrapper.Paths.TempDirectory;
					EnsureDirectory(tempDirectory);
				}
				return tempDirectory;
			}
		}

		public static string MediaDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(mediaDirectory))
				{
					mediaDirectory = OpenSplash.Bootstrapper.Paths.MediaDirectory;
					EnsureDirectory(mediaDirectory);
				}
				return mediaDirectory;
			}
		}

		public static string CacheDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(cacheDirectory))
				{
					cacheDirectory = OpenSplash.Bootstrapper.Paths.CacheDirectory;
					EnsureDirectory(cacheDirectory);
				}
				return cacheDirectory;
			}
		}

		public static string LogDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(logDirectory))
				{
					logDirectory = OpenSplash.Bootstrapper.Paths.LogDirectory;
					EnsureDirectory(logDirectory);
				}
				return logDirectory;
			}
		}

		public static string BinaryDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(binDirectory))
				{
					binDirectory = OpenSplash.Bootstrapper.Paths.BinaryDirectory;
					EnsureDirectory(binDirectory);
				}
				return binDirectory;
			}
		}

		public static string AddinDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(addinDirectory))
				{
					addinDirectory = OpenSplash.Bootstrapper.Paths.AddinDirectory;
					EnsureDirectory(addinDirectory);
				}
				return addinDirectory;
			}
		}

		public static string EtcDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(etcDirectory))
				{
					etcDirectory = OpenSplash.Bootstrapper.Paths.EtcDirectory;
					EnsureDirectory(etcDirectory);
				}
				return etcDirectory;
			}
		}

		public static string AwaitingOverwriteDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(awaitingOverwriteDirectory))
				{
					awaitingOverwriteDirectory = OpenSplash.Bootstrapper.Paths.AwaitingOverwriteDirectory;
					EnsureDirectory(awaitingOverwriteDirectory);
				}
				return awaitingOverwriteDirectory;
			}
		}

		public static string ProgramFilesX86
		{
			get
			{
				// On Windows, a 64-bit process (pointer size 8) or a 32-bit process under WOW64
				// (PROCESSOR_ARCHITEW6432 set) reads ProgramFiles(x86); a 32-bit process on 32-bit
				// Windows reads ProgramFiles. Other platforms get an empty string.
				return PlatformDetection.IsWindows ? (8 == System.IntPtr.Size || (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))) ? System.Environment.GetEnvironmentVariable("ProgramFiles(x86)") : System.Environment.GetEnvironmentVariable("ProgramFiles") : string.Empty;
			}
		}

		public static Uri GetTempFilePath()
		{
			// Reading TempDirectory ensures the directory exists before a name is generated in it.
			return new Uri(Hyena.Paths.GetTempFileName(TempDirectory));
		}

		public static Uri RecreateTempFilePath(Guid tempFileID)
		{
			// DirectoryInfo.FullName makes the path absolute, which the Uri constructor needs. The
			// file name is the GUID's default string, so the last URI segment parses back to the
			// same GUID.
			return new Uri(Path.Combine(new DirectoryInfo(TempDirectory).FullName, tempFileID.ToString()));
		}

		public static Uri GetMediaFilePath(string filename)
		{
			// Path.Combine returns filename unchanged when it is already absolute.
			return new Uri(Path.Combine(MediaDirectory, filename));
		}

		#region Helpers
		private static void EnsureDirectory(string path)
		{
			// CreateDirectory also creates any missing parent directories.
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}
		#endregion
	}
}
