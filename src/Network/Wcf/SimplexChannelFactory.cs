/*
 * Builds a new WcfRequestProcessorClient from the endpoint's binding and address on each
 * GetChannel call. Close does nothing, so closing clients is up to callers.
 */
using System.Reflection;
using OpenSplash.Logging;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace OpenSplash.Network.Wcf
{
	internal class SimplexChannelFactory<I> : BaseChannelFactory<I> 
	{
		private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		internal SimplexChannelFactory(ServiceEndpoint endpoint)
			: base(endpoint)
		{
		}

		internal override I GetChannel()
		{
			// The cast through object compiles for any I, but it throws InvalidCastException at
			// run time if the client does not implement I.
			return (I) (object) new WcfRequestProcessorClient(this.Endpoint.Binding, this.Endpoint.Address);
		}
		
		internal override void Close()
		{
		}
	}
}
