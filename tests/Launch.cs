using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Paypal.Tests
{
	/// <summary>
	/// A program of this repository, built beside the tests and started as a process of its own.
	/// </summary>
	sealed class Launch : IDisposable
	{
		/// <summary>
		/// Four levels above the test output folder, which is the repository root when tests sit at
		/// tests/bin/Configuration/net10.0.
		/// </summary>
		static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
		/// <summary>
		/// The name of the folder above the output folder, such as Debug, so the launched program
		/// must be built in the same configuration.
		/// </summary>
		static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
		readonly Process Process;
		readonly StringBuilder Output = new StringBuilder();

		public Launch(string folder, string name, IDictionary<string, string> environment, params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add(Path.Combine(Root, folder, "bin", Configuration, "net10.0", name + ".dll"));
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			foreach (var variable in environment)
				start.Environment[variable.Key] = variable.Value;
			Process = Process.Start(start);
			// The two streams raise events on their own threads, so both append under the same
			// lock that Log takes.
			Process.OutputDataReceived += (_, line) => { lock (Output) Output.AppendLine(line.Data); };
			Process.ErrorDataReceived += (_, line) => { lock (Output) Output.AppendLine(line.Data); };
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
		}

		public string Log
		{
			get { lock (Output) return Output.ToString(); }
		}

		public static string FreeUrl()
		{
			var socket = new TcpListener(IPAddress.Loopback, 0);
			socket.Start();
			var port = ((IPEndPoint)socket.LocalEndpoint).Port;
			socket.Stop();
			return "http://127.0.0.1:" + port;
		}

		/// <summary>
		/// Waits until the check holds, for 30 seconds at the most.
		/// </summary>
		public static async Task Eventually(Func<Task<bool>> check, string what)
		{
			// 300 tries with 100 ms between them give the 30 seconds.
			for (var tries = 0; tries < 300; tries++)
			{
				try
				{
					if (await check())
						return;
				}
				catch (HttpRequestException)
				{
				}
				await Task.Delay(100);
			}
			Assert.Fail("timed out waiting for " + what);
		}

		public void Dispose()
		{
			// Passing true ends the whole process tree, along with any children that dotnet
			// started.
			Process.Kill(true);
			Process.WaitForExit();
		}
	}

	/// <summary>
	/// The PayPal stand-in server on a loopback port, for all tests; each test has an account of its own.
	/// </summary>
	public sealed class PaypalServer : IDisposable
	{
		public readonly string Url = Launch.FreeUrl();
		readonly Launch Server;

		public PaypalServer()
		{
			Server = new Launch("stubs/PaypalServer", "PaypalServer", new Dictionary<string, string>(), "--urls", Url);
			var client = new HttpClient();
			Launch.Eventually(async () => (await client.GetAsync(Url + "/v1/notifications/webhooks")).StatusCode == HttpStatusCode.Unauthorized, "the PayPal stand-in").Wait();
		}

		public void Dispose()
		{
			Server.Dispose();
		}
	}
}
