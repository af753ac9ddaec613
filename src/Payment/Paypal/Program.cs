/*
 * Runs the PayPal gateway as a standalone console test. When a ClientID argument is given,
 * Config.Default is replaced from the command-line arguments; otherwise the stored config is used.
 */
using System.Diagnostics;
using ALBELOR.Sys;

namespace Payment.Paypal
{
    class Program
    {
        static void Main(string[] args)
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
					PaymentMethods = new[] { PaymentMethod.SWITCH, PaymentMethod.CREDITCARD }
				};
			}
			var webListen = arguments["listen"]; 
			var callbackUrl = arguments["callbackUrl"];
			// Passes the listen address, a new gateway and the callback URL to the engine's test
			// listener.
			Engine.TestListen(webListen, new Gateway() , callbackUrl);
		}
   }
}
