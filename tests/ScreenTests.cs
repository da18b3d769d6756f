/*
 * Checks what the in-process player shows by walking its Android view tree. Zones cycle their
 * designs and skip broken ones, interrupts override every zone until Regular, a stopped shell
 * ignores layout changes, and play logs reach the server. ZoneView and ShownImage return a zone's
 * view and its visible image file, or null, and the tests poll them. Two tests restore the
 * interrupt or the content and shell in finally, so later tests see the normal player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using OpenSplash.GUI;
using OpenSplash.ServiceStack;
using Xunit;

namespace OpenSplash.Tests
{
	/// <summary>
	/// What the player started through its launcher activity shows, read off the Android
	/// stand-in's views.
	/// </summary>
	public class ScreenTests
	{
		public ScreenTests()
		{
			Host.Start();
		}

		/// <summary>
		/// Depth-first, each view before its children, recursing into every ViewGroup.
		/// </summary>
		static IEnumerable<View> Tree(View view)
		{
			yield return view;
			var group = view as ViewGroup;
			if (group != null)
				for (int i = 0; i < group.ChildCount; i++)
					foreach (var child in Tree(group.GetChildAt(i)))
						yield return child;
		}

		public static GUI.android.Zone ZoneView(Guid zoneID)
		{
			return Tree(AndroidClient.MainActivity.ContentView).OfType<GUI.android.Zone>().FirstOrDefault(z => z.ZoneID == zoneID);
		}

		static string ShownImage(Guid zoneID)
		{
			var zone = ZoneView(zoneID);
			// The first visible ImageView that has a bitmap; null when the zone view is gone or
			// shows none.
			var image = zone == null ? null : Tree(zone).OfType<ImageView>().FirstOrDefault(v => v.IsShown && v.Bitmap != null);
			return image == null ? null : Path.GetFileName(image.Bitmap.Path);
		}

		[Fact]
		public void ZonesShowTheirDesignsInTurnSkippingOnesThatDoNotDecodeOrPrepare()
		{
			int clips = ServiceTests.Count(Host.ServerLog.ToString(), "play log: design " + Host.Clip);
			Wait.Until(() => ZoneView(Host.ZoneA) != null && ZoneView(Host.ZoneB) != null, 30);
			Assert.Equal("960x1080+0+0", ZoneView(Host.ZoneA).LayoutParameters.ToString());

			var seen = new List<string>();
			bool blank = false;
			// Records each change of the shown image until three are seen, and notes whether a
			// visible ImageView ever had no bitmap.
			Wait.Until(() =>
			{
				blank |= Tree(ZoneView(Host.ZoneA)).OfType<ImageView>().Any(v => v.IsShown && v.Bitmap == null);
				var shown = ShownImage(Host.ZoneA);
				if (shown != null && (seen.Count == 0 || seen.Last() != shown))
					seen.Add(shown);
				return seen.Count >= 3;
			}, 60);
			Assert.Contains("blue.png", seen);
			var blue = seen.IndexOf("blue.png");
			// Checks the neighbour of blue.png, taking the one before it when blue is last; e.g.
			// [red, blue, red] checks index 2 and [red, blue] checks index 0.
			Assert.Equal("red.png", seen[blue == seen.Count - 1 ? blue - 1 : blue + 1]);
			Assert.DoesNotContain("broken.png", seen);
			Assert.False(blank);

			// The video zone plays its clip again after the video that does not prepare.
			Wait.Until(() => ServiceTests.Count(Host.ServerLog.ToString(), "play log: design " + Host.Clip) >= clips + 2, 60);
		}

		[Fact]
		public void InterruptsShowABundleOrTheDefaultInEveryZoneUntilHidden()
		{
			Wait.Until(() => ZoneView(Host.ZoneA) != null && ZoneView(Host.ZoneB) != null, 30);
			try
			{
				var reply = JObject.Parse(Host.Manage(Host.ManagementPort, "interrupt;Override;" + Host.Id("b0", 1)));
				Assert.Equal("Executing OnZoneCommand", (string)reply["Details"]);
				Wait.Until(() => ShownImage(Host.ZoneA) == "red.png" && ShownImage(Host.ZoneB) == "red.png", 10);
				// After three seconds the override must still hold in zone A.
				System.Threading.Thread.Sleep(3000);
				Assert.Equal("red.png", ShownImage(Host.ZoneA));

				Host.Manage(Host.ManagementPort, "interrupt;Blank");
				Wait.Until(() => ShownImage(Host.ZoneA) == "Default.png" && ShownImage(Host.ZoneB) == "Default.png", 10);

				// An unknown interrupt answers Status 1 and leaves the blank state alone.
				Assert.Equal(1, (int)JObject.Parse(Host.Manage(Host.ManagementPort, "interrupt;Unknown"))["Status"]);
				Assert.Equal("Default.png", ShownImage(Host.ZoneB));
			}
			finally
			{
				// Runs even on failure, so later tests get the normal loops.
				Host.Manage(Host.ManagementPort, "interrupt;Regular");
			}

			// The loops go on: the image zone shows its images again, the video zone its video.
			Wait.Until(() => ShownImage(Host.ZoneA) == "blue.png", 30);
			// Null means no visible image, as the video zone plays its video.
			Wait.Until(() => ShownImage(Host.ZoneB) == null, 10);
		}

		[Fact]
		public void StoppedShellFollowsNoLayoutChangeUntilStartedAgain()
		{
			Wait.Until(() => ZoneView(Host.ZoneA) != null, 30);
			// Reads GUIService's private shell field through reflection.
			var shell = (GUI.android.Shell)typeof(GUIService).GetField("shell", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ServiceManager.Get<GUIService>());
			var layoutService = ServiceManager.Get<Layout.LayoutService>();
			int changes = 0;
			Layout.OnLayoutChangedHandler handler = (s, e) => changes++;
			// The layout service still announces the change while the shell is stopped, but no
			// zone view may be built.
			shell.Stop();
			layoutService.OnLayoutChanged += handler;
			try
			{
				Host.WriteContent(Host.Content(720));
				Wait.Until(() => changes == 1, 30);
				Assert.Null(ZoneView(Host.ZoneA));
			}
			finally
			{
				Host.WriteContent(Host.Content(1080));
				// Waits for the restored layout to be announced before unsubscribing and starting
				// the shell, so the last assert sees the 1080 layout.
				Wait.Until(() => changes == 2, 30);
				layoutService.OnLayoutChanged -= handler;
				shell.Start();
			}
			Assert.Equal("960x1080+0+0", ZoneView(Host.ZoneA).LayoutParameters.ToString());
		}

		[Fact]
		public void PlayLogsReachTheServerAndLastPlayTimeIsTheLastPlay()
		{
			Wait.Until(() => Host.ServerLog.ToString().Contains("play log: design " + Host.Red), 60);
			var last = DateTime.Parse((string)JObject.Parse(Host.Manage(Host.ManagementPort, "lastplaytime"))["Details"]);
			// The last play must come later than one second after startup, and not lie in the
			// future.
			Assert.True(last > ApplicationContext.Started.AddSeconds(1));
			Assert.True(last <= DateTime.Now);
		}
	}
}
