/*
 * Base for typed WCF channel providers: subclasses supply GetChannel and Close. The endpoint
 * constructor rejects null and stores the endpoint for subclasses, while the parameterless one
 * leaves Endpoint unset.
 */
using System;
using System.Reflection;
using OpenSplash.Logging;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace OpenSplash.Network.Wcf
{
	internal abstract class BaseChannelFactory<I> 
	{
		private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		protected ChannelFactory<I> factory;

		internal abstract I GetChannel();
		internal abstract void Close();

		protected ServiceEndpoint Endpoint { get; set; }
	    protected BaseChannelFactory()
	    {
	    }

	    protected BaseChannelFactory(ServiceEndpoint endpoint)
		{				
			if (endpoint == null) 
			{
				throw new ArgumentNullException ("endpoint cannot be null");
			}

			Endpoint = endpoint;
		}
	}
}
