using System;
using System.IO;

namespace OpenSplash.IO
{
	/// <summary>
	/// File operations on local file URIs.
	/// </summary>
	public static class File
	{
		public static bool Exists(Uri uri)
		{
			return System.IO.File.Exists(uri.LocalPath);
		}

		public static Stream OpenRead(Uri uri)
		{
			return System.IO.File.OpenRead(uri.LocalPath);
		}

		/// <summary>
		/// Opens the file for writing, creating its folder; with overwrite an existing file is
		/// emptied first, otherwise writing goes on at its end.
		/// </summary>
		public static Stream OpenWrite(Uri uri, bool overwrite)
		{
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(uri.LocalPath));
			return new FileStream(uri.LocalPath, overwrite ? FileMode.Create : FileMode.Append, FileAccess.Write);
		}

		public static void Delete(Uri uri)
		{
			System.IO.File.Delete(uri.LocalPath);
		}

		/// <summary>
		/// Moves the file, replacing whatever the target held.
		/// </summary>
		public static void Move(Uri source, Uri target)
		{
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target.LocalPath));
			if (System.IO.File.Exists(target.LocalPath))
				System.IO.File.Delete(target.LocalPath);
			System.IO.File.Move(source.LocalPath, target.LocalPath);
		}

		public static void Copy(Uri source, Uri target, bool overwrite)
		{
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target.LocalPath));
			System.IO.File.Copy(source.LocalPath, target.LocalPath, overwrite);
		}

		public static long GetSize(Uri uri)
		{
			return new FileInfo(uri.LocalPath).Length;
		}
	}

	/// <summary>
	/// Folder operations on local paths.
	/// </summary>
	public static class Directory
	{
		public static bool Exists(string path)
		{
			return System.IO.Directory.Exists(path);
		}

		public static void Create(string path)
		{
			System.IO.Directory.CreateDirectory(path);
		}

		public static void Delete(string path, bool recursive)
		{
			System.IO.Directory.Delete(path, recursive);
		}

		public static string[] GetFiles(string path)
		{
			return System.IO.Directory.GetFiles(path);
		}

		public static string[] GetDirectories(string path)
		{
			return System.IO.Directory.GetDirectories(path);
		}
	}

	public static class StreamAssist
	{
		/// <summary>
		/// Copies the source to the target from their current positions; closeSource closes the
		/// source afterwards.
		/// </summary>
		public static void Save(Stream source, Stream target, bool closeSource)
		{
			source.CopyTo(target);
			target.Flush();
			if (closeSource)
				source.Close();
		}
	}
}
