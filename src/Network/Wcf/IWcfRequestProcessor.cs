/*
 * WCF contract accepting batches of requests: one operation replies with responses, the other is
 * one-way with no reply.
 */
#region Using Directives

using System.ServiceModel;
using Agatha.Common;

#endregion

namespace OpenSplash.Network.Wcf
{
	[ServiceContract]
	public interface IWcfRequestProcessor
	{
		[OperationContract(Name = "ProcessRequests")]
		Response[] Process(Request[] requests);

		[OperationContract(Name = "ProcessOneWayRequests", IsOneWay = true)]
		void ProcessOneWayRequests(OneWayRequest[] requests);
	}
}
