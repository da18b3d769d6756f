// Stand-in for the Agatha request/response library: the request and response base types as
// data contracts. Request and Response name their concrete subclasses, from this assembly and
// from the assemblies that ClientConfiguration registers, as known types, so that a batch of
// them crosses WCF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Agatha.Common
{
	[DataContract]
	[KnownType("GetKnownTypes")]
	public abstract class Request
	{
		static IEnumerable<Type> GetKnownTypes()
		{
			return KnownTypes.Of(typeof(Request));
		}
	}

	[DataContract]
	public abstract class OneWayRequest : Request
	{
	}

	[DataContract]
	[KnownType("GetKnownTypes")]
	public class Response
	{
		[DataMember]
		public ExceptionInfo Exception { get; set; }

		[DataMember]
		public ExceptionType ExceptionType { get; set; }

		[DataMember]
		public bool IsCached { get; set; }

		static IEnumerable<Type> GetKnownTypes()
		{
			return KnownTypes.Of(typeof(Response));
		}
	}

	public enum ExceptionType
	{
		None,
		Business,
		Security,
		EarlierRequestAlreadyFailed,
		Unknown
	}

	[DataContract]
	public class ExceptionInfo
	{
		public ExceptionInfo() { }

		public ExceptionInfo(Exception exception)
		{
			Message = exception.Message;
			Type = exception.GetType().FullName;
			StackTrace = exception.StackTrace;
		}

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public string Type { get; set; }

		[DataMember]
		public string StackTrace { get; set; }
	}

	static class KnownTypes
	{
		static readonly List<Assembly> assemblies = new List<Assembly> { typeof(KnownTypes).Assembly };

		internal static void Register(Assembly assembly)
		{
			lock (assemblies)
				if (!assemblies.Contains(assembly))
					assemblies.Add(assembly);
		}

		static IEnumerable<Type> Types(Assembly assembly)
		{
			try {
				return assembly.GetTypes();
			} catch (ReflectionTypeLoadException ex) {
				return ex.Types.Where(t => t != null);
			}
		}

		internal static IEnumerable<Type> Of(Type baseType)
		{
			lock (assemblies)
				return assemblies.SelectMany(a => Types(a))
					.Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition && t != baseType && baseType.IsAssignableFrom(t))
					.ToList();
		}
	}

	/// <summary>
	/// Names the assembly that holds the requests and responses, and the container type.
	/// </summary>
	public class ClientConfiguration
	{
		readonly Assembly requestsAndResponsesAssembly;

		public ClientConfiguration(Assembly requestsAndResponsesAssembly, Type containerImplementation)
		{
			this.requestsAndResponsesAssembly = requestsAndResponsesAssembly;
			ContainerImplementation = containerImplementation;
		}

		public Type ContainerImplementation { get; private set; }

		public void Initialize()
		{
			KnownTypes.Register(requestsAndResponsesAssembly);
		}
	}
}

namespace Agatha.TinyIoC
{
	/// <summary>The container type that ClientConfiguration is given.</summary>
	public class Container
	{
	}
}
