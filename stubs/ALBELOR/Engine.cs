// Stand-in for the payment engine's side (namespace Payment for program one, GarreMex.Payment for program
// two), which can't be had here: the tools that the gateways call, and the engine's test listener, which
// serves a gateway on this machine. The compile constant ACL chooses the namespace and the engine's name.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
#if ACL
using ACL.Net;

namespace GarreMex.Payment
#else
using ALBELOR.Net;

namespace Payment
#endif
{
	public interface IGateway
	{
		bool Active { get; }
		PaymentMethod[] PaymentMethods { get; }
		string Name { get; }
		string ProviderCode { get; }
		Action<TransactionInfo> OnTransaction { set; }
#if ACL
		TransactionResult StartPayment(StartPaymentRequest request);
#else
		void StartPayment(StartPaymentRequest request);
#endif
		HttpResponse HandleCallback(HttpRequest request);
	}

	public class StartPaymentRequest
	{
		public string IdPayment;
		public PaymentInfo Info = new PaymentInfo();
		public string CallbackUrl;
		public string ReturnUrl;
		public string ForwardUrl;

		/// <summary>
		/// Where the buyer is sent on.
		/// </summary>
		public void Forward(string url)
		{
			ForwardUrl = url;
		}
	}

	public static class Tools
	{
		/// <summary>
		/// etc/name.json under the program's folder.
		/// </summary>
		public static string GetFullEtcPath(string name)
		{
			return System.IO.Path.Combine(AppContext.BaseDirectory, "etc", name + ".json");
		}

		public static string GetCallbackUrlWithBase64ReturnUrlParameter(StartPaymentRequest request)
		{
			var returnUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ReturnUrl));
			return request.CallbackUrl + (request.CallbackUrl.Contains('?') ? "&" : "?") + "returnUrl=" + Uri.EscapeDataString(returnUrl);
		}

		public static HttpResponse ForwardToBase64ReturnUrlParameter(HttpRequest request)
		{
			return HttpResponse.Redirect(Encoding.UTF8.GetString(Convert.FromBase64String(request["returnUrl"])));
		}

#if ACL
		public static decimal GetAmountFromString(string amount, decimal factor)
		{
			return decimal.Parse(amount, CultureInfo.InvariantCulture) * factor;
		}
#else
		public static decimal GetAmountFromString(string amount)
		{
			return decimal.Parse(amount, CultureInfo.InvariantCulture);
		}
#endif
	}

#if ACL
	public static class PaymentEngine
#else
	public static class Engine
#endif
	{
		/// <summary>
		/// The latest transaction that the gateway reported for each payment ID.
		/// </summary>
		static readonly ConcurrentDictionary<string, TransactionInfo> Reported = new ConcurrentDictionary<string, TransactionInfo>();

		/// <summary>
		/// Serves the gateway on http://listen/ (host:port), each request on its own thread, until the
		/// process ends.
		/// </summary>
		public static void TestListen(string listen, IGateway gateway, string callbackUrl)
		{
			listen ??= "127.0.0.1:8080";
			callbackUrl ??= $"http://{listen}/callback";
			gateway.OnTransaction = info =>
			{
				Trace.WriteLine("engine: transaction " + JsonConvert.SerializeObject(info, new StringEnumConverter()));
				Reported[info.ID] = info;
			};
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://{listen}/");
			listener.Start();
			Trace.WriteLine($"engine: {gateway.Name} listening on http://{listen}/, callback {callbackUrl}");
			while (true)
			{
				var context = listener.GetContext();
				new Thread(() => Handle(context, gateway, listen, callbackUrl)) { IsBackground = true }.Start();
			}
		}

		static void Handle(HttpListenerContext context, IGateway gateway, string listen, string callbackUrl)
		{
			var response = context.Response;
			HttpResponse answer;
			try
			{
				answer = Answer(new HttpRequest(context.Request), context.Request.Url.AbsolutePath, gateway, listen, callbackUrl);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("engine: " + ex);
				response.StatusCode = 500;
				answer = new HttpResponse(ex.Message);
			}
			if (answer.Location != null)
				response.Redirect(answer.Location);
			response.ContentType = "text/html; charset=utf-8";
			var body = Encoding.UTF8.GetBytes(answer.Text ?? "");
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}

		static HttpResponse Answer(HttpRequest request, string path, IGateway gateway, string listen, string callbackUrl)
		{
			if (path == new Uri(callbackUrl).AbsolutePath)
				return gateway.HandleCallback(request);
			if (path == "/start")
				return Start(request, gateway, listen, callbackUrl);
			if (path == "/return")
			{
				var id = request["id"];
				return new HttpResponse(id != null && Reported.TryGetValue(id, out var info)
					? $"payment {id}: {info.State} {info.Amount.ToString(CultureInfo.InvariantCulture)} {info.Currency}, transaction {info.TransactionID}"
					: $"payment {id}: no transaction reported yet");
			}
			var methods = string.Concat(gateway.PaymentMethods.Select(m => $"<option>{m}</option>"));
			return new HttpResponse($"<html><body><h1>{gateway.Name}</h1><p>{gateway.Name} is {(gateway.Active ? "active" : "inactive")}</p>"
				+ "<form action=\"/start\">amount <input name=\"amount\" value=\"10.00\"> currency <input name=\"currency\" value=\"EUR\">"
				+ " description <input name=\"description\" value=\"Test payment\">"
#if ACL
				+ " invoice number <input name=\"invoice\">"
#endif
				+ $" <select name=\"method\">{methods}</select> <button>Pay</button></form></body></html>");
		}

		static HttpResponse Start(HttpRequest request, IGateway gateway, string listen, string callbackUrl)
		{
			if (!gateway.Active)
				return new HttpResponse($"{gateway.Name} is inactive: no payment can start");
			var start = new StartPaymentRequest { IdPayment = Guid.NewGuid().ToString("N"), CallbackUrl = callbackUrl };
			start.ReturnUrl = $"http://{listen}/return?id={start.IdPayment}";
			start.Info.Amount = decimal.Parse(request["amount"], CultureInfo.InvariantCulture);
			start.Info.Currency = request["currency"];
			start.Info.Description = request["description"];
#if ACL
			start.Info.InvoiceNumber = request["invoice"];
#endif
			start.Info.PaymentMethod = Enum.Parse<PaymentMethod>(request["method"]);
			gateway.StartPayment(start);
			return HttpResponse.Redirect(start.ForwardUrl);
		}
	}
}
