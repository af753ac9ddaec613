using System.Diagnostics;
using ACL.Sys;

namespace GarreMex.Payment.Paypal
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			// Trace output goes to the console, which shows the gateway's log lines during a test
			// run.
			Trace.Listeners.Add(new ConsoleTraceListener());
			var aa = new AppArguments(args);
			var clientID = aa["ClientID"];
			string callbackUrl;
			// Without a ClientID argument the settings from the config file are kept.
			if (clientID != null)
			{
				Config.Default = new Config
				{
					ClientID = clientID,
					Secret = aa["Secret"],
					TestMode = aa.Exists("TestMode"),
					Active = true,
					PaymentMethods = new[] { PaymentMethod.PayPalWallet, PaymentMethod.CreditCard }
				};
			}
			var bindIP = aa["listen"];
			callbackUrl = aa["callbackUrl"];
			// Serves the gateway on the given listen address; callbackUrl is what the webhook gets
			// registered for.
			PaymentEngine.TestListen(bindIP, new Gateway(), callbackUrl);
		}
	}
}
