/*
 * Runs the gateway as a standalone test listener, with tracing to the console. A ClientID argument
 * replaces the stored config with one built from the arguments that offers both wallet and credit
 * card. TestMode is set only by the presence of its flag.
 */
using System.Diagnostics;
using ACL.Sys;

namespace GarreMex.Payment.Paypal
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			Trace.Listeners.Add(new ConsoleTraceListener());
			var arguments = new AppArguments(args);
			var clientID = arguments["ClientID"];
			if (clientID != null)
			{
				Config.Default = new Config
				{
					ClientID = clientID,
					Secret = arguments["Secret"],
					TestMode = arguments.Exists("TestMode"),
					Active = true,
					PaymentMethods = new[] { PaymentMethod.PayPalWallet, PaymentMethod.CreditCard }
				};
			}
			var bindIP = arguments["listen"];
			var callbackUrl = arguments["callbackUrl"];
			PaymentEngine.TestListen(bindIP, new Gateway(), callbackUrl);
		}
	}
}
