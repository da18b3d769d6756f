// Stand-in for the Agatha request/response library: the request processor and the dispatcher
// that collects requests, sends them in one batch when the first response is asked for, and
// matches the responses to the requests by position.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agatha.Common
{
	public interface IRequestProcessor : IDisposable
	{
		Response[] Process(params Request[] requests);
		void ProcessOneWayRequests(params OneWayRequest[] requests);
	}

	public interface IRequestDispatcher : IDisposable
	{
		IEnumerable<Response> Responses { get; }
		void Add(Request request);
		void Add(string key, Request request);
		TResponse Get<TResponse>() where TResponse : Response;
		void Clear();
	}

	public class RequestDispatcher : IRequestDispatcher
	{
		readonly IRequestProcessor requestProcessor;
		readonly List<KeyValuePair<string, Request>> requests = new List<KeyValuePair<string, Request>>();
		Response[] responses;

		public RequestDispatcher(IRequestProcessor requestProcessor)
		{
			this.requestProcessor = requestProcessor;
		}

		public IEnumerable<Response> Responses
		{
			get {
				SendRequestsIfNeeded();
				return responses;
			}
		}

		/// <summary>A request without a key; only one of each type may be added so.</summary>
		public virtual void Add(Request request)
		{
			if (requests.Any(r => r.Key == null && r.Value.GetType() == request.GetType()))
				throw new InvalidOperationException(string.Format("A request of type {0} has already been added. Add it with a key.", request.GetType().FullName));
			requests.Add(new KeyValuePair<string, Request>(null, request));
			responses = null;
		}

		public virtual void Add(string key, Request request)
		{
			if (requests.Any(r => r.Key == key))
				throw new InvalidOperationException(string.Format("A request with the key {0} has already been added.", key));
			requests.Add(new KeyValuePair<string, Request>(key, request));
			responses = null;
		}

		public virtual TResponse Get<TResponse>() where TResponse : Response
		{
			var matching = Responses.OfType<TResponse>().ToList();
			if (matching.Count != 1)
				throw new InvalidOperationException(string.Format("{0} responses of type {1}; exactly one was expected.", matching.Count, typeof(TResponse).FullName));
			return matching[0];
		}

		public virtual void Send(params OneWayRequest[] oneWayRequests)
		{
			BeforeSendingRequests(oneWayRequests);
			requestProcessor.ProcessOneWayRequests(oneWayRequests);
		}

		public virtual void Clear()
		{
			requests.Clear();
			responses = null;
		}

		protected virtual void BeforeSendingRequests(IEnumerable<Request> requestsToProcess)
		{
		}

		void SendRequestsIfNeeded()
		{
			if (responses != null)
				return;
			var toSend = requests.Select(r => r.Value).ToArray();
			BeforeSendingRequests(toSend);
			var received = requestProcessor.Process(toSend);
			if (received == null || received.Length != toSend.Length)
				throw new InvalidOperationException(string.Format("{0} requests were sent but {1} responses came back.", toSend.Length, received == null ? 0 : received.Length));
			responses = received;
		}

		/// <summary>Forgets the requests; the request processor stays with its owner.</summary>
		public void Dispose()
		{
			Clear();
		}
	}
}
