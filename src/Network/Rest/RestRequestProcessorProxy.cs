/*
 * Packs Agatha requests into a single BatchRequest with one slot for each request kind. It sends
 * the batch as XML through XmlServiceClient and unpacks the BatchResponse into a Response array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agatha.Common;
using OpenSplash.Network.Wcf;
using Bradevik.ServiceStack.ServiceClient.Web;
using OpenSplash.Common;
using Elnero.Splash.Player.Common.Mobile;
using Bradevik.ServiceStack.Service;

namespace OpenSplash.Network.Rest
{
    class RestRequestProcessorProxy : IWcfRequestProcessor
    {
        XmlServiceClient xmlClient;
        public RestRequestProcessorProxy(Uri endpointAddress)
        {
        xmlClient = new XmlServiceClient(endpointAddress.ToString());
        }

        public Response[] Process(params Request[] requests)
        {
            var responses = new List<Response>(requests.Count());
            var batchReq = new BatchRequest();

	    // Each of the six kinds is optional, but Single throws InvalidOperationException if a kind
	    // appears twice. Requests of any other type are dropped.
	    if (requests.OfType<PlayerRequest>().Any())
		batchReq.PlayerRequest = requests.OfType<PlayerRequest>().Single();
            if (requests.OfType<LayoutRequest>().Any())
                batchReq.LayoutRequest = requests.OfType<LayoutRequest>().Single();
            if (requests.OfType<PlaylistRequest>().Any())
                batchReq.PlaylistRequest = requests.OfType<PlaylistRequest>().Single();
            if (requests.OfType<LibraryRequest>().Any())
                batchReq.LibraryRequest = requests.OfType<LibraryRequest>().Single();
            if (requests.OfType<EventLogRequest>().Any())
                batchReq.EventLogRequest = requests.OfType<EventLogRequest>().Single();
            if (requests.OfType<TaskRequest>().Any())
                batchReq.TaskRequest = requests.OfType<TaskRequest>().Single();

            // One POST carries the whole batch, and XmlServiceClient names the URL after
            // BatchRequest.
            var batchRes = xmlClient.Send<BatchResponse>(batchReq);

            // The result always has six entries in this fixed order, whatever the input order.
            // Requests [Layout, Player] give responses [Player, Layout, Playlist, Library,
            // EventLog, Task], and each slot holds whatever the reply carried for that kind.
            responses.Add(batchRes.PlayerResponse);
            responses.Add(batchRes.LayoutResponse);
            responses.Add(batchRes.PlaylistResponse);
            responses.Add(batchRes.LibraryResponse);
            responses.Add(batchRes.EventLogResponse);
            responses.Add(batchRes.TaskResponse);

            return responses.ToArray();
        }

        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            throw new NotImplementedException();
        }
    }
}
