// Stand-in for the content-management server that players check in with. It hosts the player's
// own WCF contract (IWcfRequestProcessor) with the binding the player's RequestProcessorWcfAgent
// builds, at http://127.0.0.1:<port>/SplashPlayerService.svc, and serves a content folder:
//   mono SplashServer.exe <port> <content folder>
// It prints what each check-in uploads and runs until it is stopped (Ctrl+C or end of input).
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using OpenSplash.Common;
using OpenSplash.Network.Wcf;

namespace SplashServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2) {
				Console.Error.WriteLine("usage: mono SplashServer.exe <port> <content folder>");
				return 2;
			}

			using (var host = Start(int.Parse(args[0]), args[1], Console.Out)) {
				Console.Out.WriteLine("Serving {0} at {1}", args[1], host.BaseAddresses[0]);
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
				stop.WaitOne();
			}
			return 0;
		}

		/// <summary>
		/// Hosts the server on 127.0.0.1 at the port; what it receives is written to the log.
		/// </summary>
		public static ServiceHost Start(int port, string contentFolder, System.IO.TextWriter log)
		{
			new Agatha.Common.ClientConfiguration(typeof(BaseOpenSplashRequest).Assembly, typeof(Agatha.TinyIoC.Container)).Initialize();

			var address = new Uri(string.Format("http://127.0.0.1:{0}/SplashPlayerService.svc", port));
			var host = new ServiceHost(new RequestProcessor(new Content(contentFolder), log), address);
			var binary = new BinaryMessageEncodingBindingElement();
			binary.ReaderQuotas.MaxArrayLength = int.MaxValue;
			binary.ReaderQuotas.MaxStringContentLength = int.MaxValue;
			binary.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
			var transport = new HttpTransportBindingElement { MaxReceivedMessageSize = int.MaxValue, KeepAliveEnabled = false };
			host.AddServiceEndpoint(typeof(IWcfRequestProcessor), new CustomBinding(binary, transport), "");
			host.Open();
			return host;
		}
	}
}
