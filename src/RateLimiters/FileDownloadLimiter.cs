namespace OpenSplash.RateLimiters
{
	/// <summary>
	/// The limit shared by all file downloads: a group of limiters, none yet, so every amount
	/// passes.
	/// </summary>
	public static class FileDownloadLimiter
	{
		private static readonly RateLimiterGroup limiters = new RateLimiterGroup();

		public static bool TryProcess(int amount)
		{
			return limiters.TryProcess(amount);
		}
	}
}
