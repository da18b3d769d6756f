// Stand-in for the content-management server: its content folder. The folder holds the media
// files and content.json, the description of what the server sends, written in the player's own
// wire types: Faces (with their Zones), ZoneLoops, ZoneLoopSpots, Designs (URN = a media file of
// the folder), DesignAdditionalFiles (Name = a file of the folder), DesignEvents,
// DesignContentCategories, PlayerVariables and Tasks.
// The description is read anew for each request, so an edit applies at the next check-in.
// Checksums are the files' real MD5s; a Start or End of 0 means from yesterday or for a year; a
// task's Run of 0 means now.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hyena;
using Newtonsoft.Json;
using OpenSplash.Common;

namespace SplashServer
{
	public class ContentDescription
	{
		public List<Face> Faces = new List<Face>();
		public List<ZoneLoop> ZoneLoops = new List<ZoneLoop>();
		public List<ZoneLoopSpot> ZoneLoopSpots = new List<ZoneLoopSpot>();
		public List<Design> Designs = new List<Design>();
		public List<DesignAdditionalFile> DesignAdditionalFiles = new List<DesignAdditionalFile>();
		public List<DesignEvent> DesignEvents = new List<DesignEvent>();
		public List<DesignContentCategory> DesignContentCategories = new List<DesignContentCategory>();
		public List<PlayerVariable> PlayerVariables = new List<PlayerVariable>();
		public List<OpenSplash.Common.Task> Tasks = new List<OpenSplash.Common.Task>();
	}

	public class Content
	{
		public Content(string folder)
		{
			Folder = Path.GetFullPath(folder);
		}

		public string Folder { get; private set; }

		public ContentDescription Load()
		{
			var description = JsonConvert.DeserializeObject<ContentDescription>(File.ReadAllText(Path.Combine(Folder, "content.json")));
			long from = DateTimeUtil.ToTimeT(DateTime.Now.AddDays(-1)), until = DateTimeUtil.ToTimeT(DateTime.Now.AddDays(365));
			foreach (var loop in description.ZoneLoops) {
				loop.Start = loop.Start == 0 ? from : loop.Start;
				loop.End = loop.End == 0 ? until : loop.End;
			}
			foreach (var spot in description.ZoneLoopSpots) {
				spot.Start = spot.Start == 0 ? from : spot.Start;
				spot.End = spot.End == 0 ? until : spot.End;
			}
			foreach (var design in description.Designs)
				design.Checksum = Checksum(design.URN);
			foreach (var file in description.DesignAdditionalFiles) {
				file.Checksum = Checksum(file.Name);
				file.LastModifiedOnUtc = File.GetLastWriteTimeUtc(PathOf(file.Name));
			}
			foreach (var task in description.Tasks)
				task.Run = task.Run == 0 ? DateTimeUtil.ToTimeT(DateTime.Now) : task.Run;
			return description;
		}

		/// <summary>The file that the player asks for by its ID: a design's, or an additional file's.</summary>
		public string FileOf(Guid fileID)
		{
			var description = Load();
			var design = description.Designs.FirstOrDefault(d => d.DesignID == fileID);
			if (design != null)
				return PathOf(design.URN);
			var additional = description.DesignAdditionalFiles.FirstOrDefault(f => f.FileID == fileID);
			return additional == null ? null : PathOf(additional.Name);
		}

		string PathOf(string name)
		{
			return Path.Combine(Folder, name);
		}

		string Checksum(string name)
		{
			using (var stream = File.OpenRead(PathOf(name)))
				return CryptoUtil.Md5EncodeStream(stream);
		}
	}
}
