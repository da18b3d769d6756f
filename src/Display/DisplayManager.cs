using System.Collections.Generic;
using OpenSplash.Addins;

namespace OpenSplash.Display
{
	/// <summary>
	/// One display of the player, in virtual-desktop coordinates.
	/// </summary>
	public interface IDisplay
	{
		int OriginX { get; }
		int OriginY { get; }
		int Width { get; }
		int Height { get; }
		string DeviceName { get; }
		bool Primary { get; }
	}

	/// <summary>
	/// Lists the player's displays; the platform's manager is the extension at
	/// /OpenSplash/Display/DisplayManager.
	/// </summary>
	public abstract class DisplayManager
	{
		private static DisplayManager instance;
		private static readonly object instanceMutex = new object();

		public static DisplayManager Instance
		{
			get
			{
				lock (instanceMutex)
				{
					if (instance == null)
					{
						instance = ExtensionLoader.LoadExtension<DisplayManager>("/OpenSplash/Display/DisplayManager", typeof(WindowManager.DisplayManager));
					}

					return instance;
				}
			}
		}

		public abstract IEnumerable<IDisplay> GetAllDisplays();
	}
}
