/*
 * Combines limiters so that the group is unlimited only when all of them are. TryProcess asks each
 * limited member in turn and stops with false at the first refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSplash.RateLimiters
{
	class RateLimiterGroup : IRateLimiter
	{
		public void Add (IRateLimiter limiter)
		{
			if (limiter == null)
				throw new ArgumentNullException ("limiter cannot be null");
			
			limiters.Add (limiter);
		}

		public bool Unlimited
		{
			get 
			{
				return limiters.All (l => l.Unlimited);
			}
		}

		public bool TryProcess (int amount)
		{
			foreach (var limiter in limiters) {
				if (!limiter.Unlimited && !limiter.TryProcess (amount))
					return false;
			}

			return true;
		}

		List<IRateLimiter> limiters = new List<IRateLimiter> ();
	}
}
