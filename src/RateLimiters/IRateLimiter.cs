/*
 * Rate limit check: TryProcess reports whether an amount is allowed.
 */
namespace OpenSplash.RateLimiters
{
	public interface IRateLimiter
	{
		bool TryProcess(int amount);
		bool Unlimited { get; }
	}
}
