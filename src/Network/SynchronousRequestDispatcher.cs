/*
 * Before requests are sent, this stamps each OpenSplash request with the player's ID, the local
 * UTC offset in whole minutes and the local time converted by DateTimeUtil.ToTimeT. One-way
 * sending is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agatha.Common;
using Hyena;
using OpenSplash.Common;
using OpenSplash.ServiceStack;

namespace OpenSplash.Network
{
	internal class SynchronousRequestDispatcher
		: RequestDispatcher
	{
		public SynchronousRequestDispatcher(IRequestProcessor requestProcessor)
			: base(requestProcessor)
		{
		}

		protected override void BeforeSendingRequests(IEnumerable<Request> requestsToProcess)
		{
			base.BeforeSendingRequests(requestsToProcess);

			foreach (var oneWayReuest in requestsToProcess.OfType<BaseOpenSplashRequest>())
			{
				oneWayReuest.PlayerID = ServiceStack.ServiceManager.PlayerService.PlayerID;

				// An offset of +5:30 gives 330, and zones west of UTC give negative values.
				oneWayReuest.UtcOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
				oneWayReuest.LocalTime = DateTimeUtil.ToTimeT(DateTime.Now);
			}
		}

		public override void Send(params OneWayRequest[] oneWayRequests)
		{
			throw new NotSupportedException();
		}
	}
}
