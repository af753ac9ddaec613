using ALBELOR.Net;
using Newtonsoft.Json.Linq;
using PayPal.Api;
using PayPalCheckoutSdk.Orders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Order = PayPalCheckoutSdk.Orders.Order;

namespace Payment.Paypal
{
	/// <summary>
	/// Connects PayPal to the payment engine. StartPayment makes sure the webhook is registered,
	/// creates an order and forwards the buyer to PayPal's approval page. Buyer returns and webhook
	/// posts both arrive at HandleCallback, which finds the order ID and calls
	/// CheckOrderAndCaptureIfPossible. That method allows only one thread at a time per order,
	/// reads the order, captures it when it is approved, and reports every state except Pending
	/// through OnTransaction. OnTransaction must be set before callbacks arrive, because it is
	/// invoked without a null check. The API instance is created lazily from Config.Default.
	/// </summary>
	public class Gateway: IGateway
	{
		private API _APIInstance;
		/// <summary>
		/// Caches the last webhook URL registered with PayPal, so later payments with the same URL
		/// skip the remote lookup.
		/// </summary>
		private static string RegisteredWebhookUrl;
		/// <summary>
		/// Used when a payment request has no currency of its own.
		/// </summary>
		public string Currency = "EUR";

		public override string ToString()
		{
			return Name;
		}

		public bool Active
		{
			get
			{
				return Config.Default.Active;
			}
		}

		public PaymentMethod[] PaymentMethods
		{
			get
			{
				// Falls back to SWITCH alone when the config lists no methods.
				return Config.Default.PaymentMethods ?? new[] { PaymentMethod.SWITCH };
			}
		}

		public string Name
		{
			get
			{
				return "PayPal";
			}
		}

		public string ProviderCode
		{
			get
			{
				return "paypal";
			}
		}

		public Action<TransactionInfo> OnTransaction
		{
			private get;
			set;
		}
		
		private API APIInstance
		{
			get
			{
				return _APIInstance ?? (_APIInstance = new API(Config.Default.ClientID, Config.Default.Secret, Config.Default.TestMode));
			}
		}
		
		/// <summary>
		/// Any unknown status maps to Pending, so it causes no event and only a trace line.
		/// </summary>
		static TransactionState GetStateFromOrderStatus(string status)
		{
			switch (status)
			{
				case "CREATED":
					return TransactionState.Pending;
				case "SAVED":
					return TransactionState.Pending;
				case "APPROVED":
					return TransactionState.Authorized;
				case "VOIDED":
					return TransactionState.Canceled;
				case "COMPLETED":
					return TransactionState.Captured;
			default:
				Trace.WriteLine("paypal: unknown status " + status);
					return TransactionState.Pending;
			}
		}
		void CapturePaymentIfAuthorized(string orderId)
		{
			// The order is read first so that an order that is already completed or voided is
			// never sent to capture.
			var transaction = TransactionFromOrder(APIInstance.GetOrder(orderId).Result.Result<Order>());
			if(transaction.State== TransactionState.Authorized)
			{
				Trace.WriteLine($"paypal: start capture {orderId} payment {transaction.ID} amount {transaction.Amount} {transaction.Currency}");
				transaction = TransactionFromOrder(APIInstance.CaptureOrder(orderId).Result.Result<Order>());
				Trace.WriteLine($"paypal: done capture {orderId} payment {transaction.ID} status {transaction.State} amount {transaction.Amount} {transaction.Currency}");
			}
			else
			{
				Trace.WriteLine($"paypal: no capture {orderId} payment {transaction.ID} status {transaction.State} amount {transaction.Amount} {transaction.Currency}");
				// already captured, and reported, by an earlier check
				if(transaction.State== TransactionState.Captured)
					return;
			}
			// Pending states fire no event; captured (by this check), authorized (when capture did
			// not finish) and canceled do.
			if(transaction.State!= TransactionState.Pending)
			{
				OnTransaction(transaction);
			}
		}
		public void StartPayment(StartPaymentRequest request)
		{
			// Registration happens before the order is created, so notifications for the order
			// have a target.
			RegisterWebHook(request.CallbackUrl);

			var paymentInfo = request.Info;
			string returnUrl = Tools.GetCallbackUrlWithBase64ReturnUrlParameter(request);
			
			// The payment currency overrides the gateway default; IdPayment becomes the order's
			// CustomId and later comes back as TransactionInfo.ID.
			APIInstance.CreateOrder(request.IdPayment, paymentInfo.Description, paymentInfo.Amount, paymentInfo.Currency?? Currency, returnUrl, out var transactionId, out var redirectUrl, paymentInfo.PaymentMethod);
			request.Forward(redirectUrl);
		}
		
		public HttpResponse HandleCallback(HttpRequest request)
		{
			Trace.WriteLine($"callback {request.Method} {request.FullRequestLine} from ip {request.RemoteIP} {request.ForwardedFor}");
			var data = request.ContentText;
			if(data!= null)
			{
				Trace.WriteLine("paypal: webhook content " + data );
				// A request with a body is treated as a webhook; one without a body is treated as
				// the buyer returning from PayPal.
				var webhookEvent = JsonFormatter.ConvertFromJson<PayPal.Api.WebhookEvent>(data);
				Trace.WriteLine($"paypal: webhook event {webhookEvent.event_type} id {webhookEvent.id} {webhookEvent.resource_type}");
				var resource = webhookEvent.resource as JObject;
				// Order events carry the order ID as the resource id, and capture events carry it
				// under related_ids. Other resource types give null, which the check ignores.
				var orderId = webhookEvent.resource_type switch
				{
					"checkout-order" => resource["id"]?.ToString(),
					"capture" => resource["supplementary_data"]?["related_ids"]?["order_id"]?.ToString(),
					_ => null
				};
				CheckOrderAndCaptureIfPossible(orderId);
				// Webhooks get "ok" even when the check failed, because
				// CheckOrderAndCaptureIfPossible catches and only logs its errors.
				return new HttpResponse("ok");
			}
			// On the buyer's return, the token parameter is used as the order ID.
			var orderIdFromReturnToken = request["token"];
			CheckOrderAndCaptureIfPossible(orderIdFromReturnToken);
			// The buyer is sent on to the return URL that StartPayment encoded into the callback
			// URL.
			return Tools.ForwardToBase64ReturnUrlParameter(request);
		}
		/// <summary>
		/// Holds the IDs of orders currently being checked; the set itself is the monitor used for
		/// waiting and pulsing.
		/// </summary>
		static readonly HashSet<string> OrderIDsInCheck = new HashSet<string>();
		/// <summary>
		/// Used only to serialize webhook registration.
		/// </summary>
		static readonly object Lock = new object();
		void CheckOrderAndCaptureIfPossible(string orderId)
		{
			if (orderId == null)
				return;

			// the same order could be received twice from return and callback which could potentially fire twice
			// in case of concurrent requests, the second would have to wait until processing of the first is done
			// and then skip capture at the end of this method, because the finished order would have already been captured
			// so this second request should also fire no event
			lock (OrderIDsInCheck)
			{
				// Add fails while another thread holds this ID; Wait releases the lock until a
				// PulseAll, then the loop tries again.
				while(!OrderIDsInCheck.Add(orderId))
				{
					Trace.WriteLine("paypal: waiting for other thread for orderid " + orderId);
					Monitor.Wait(OrderIDsInCheck);
				}
			}
			try
			{
				CapturePaymentIfAuthorized(orderId);
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"paypal: error checking and capturing order {orderId}: {ex}");
			}
			finally
			{
				// Runs even after an exception, so waiting threads are always woken and the ID is
				// freed.
				lock (OrderIDsInCheck)
				{
					OrderIDsInCheck.Remove(orderId);
					Monitor.PulseAll(OrderIDsInCheck);
				}
			}
		}

		static TransactionInfo TransactionFromOrder(Order order)
		{
			// Orders created here have exactly one purchase unit, so only the first is read.
			var purchaseUnit = order.PurchaseUnits[0];
			var amountBreakdown = purchaseUnit.AmountWithBreakdown;
			return new TransactionInfo
			{
				ID = purchaseUnit.CustomId,
				TransactionID = order.Id,
				State = GetStateFromOrderStatus(order.Status),
				Amount = Tools.GetAmountFromString(amountBreakdown.Value),
				Currency = amountBreakdown.CurrencyCode
			};
		}

		public static void RegisterWebHook(string url)
		{
			if (RegisteredWebhookUrl == url)
				return;
			lock(Lock)
			{
				// Checked again inside the lock, so a thread that waited here does not register
				// the same URL a second time.
				if (RegisteredWebhookUrl == url)
					return;
				var mode = Config.Default.TestMode ? "sandbox":"live";
				var sdkConfig = ConfigManager.GetConfigWithDefaults(new Dictionary<string, string>() { { "mode", mode } });
				// Webhook management uses the older PayPal REST SDK with its own OAuth token, in
				// the same mode as the orders API.
				var apiContext = new APIContext(new OAuthTokenCredential(Config.Default.ClientID, Config.Default.Secret, sdkConfig).GetAccessToken()) { Config = sdkConfig };
				var hooks = Webhook.GetAll(apiContext);
				var webhook = hooks.webhooks.FirstOrDefault(h => h.url == url);
				if (webhook != null)
				{
					RegisteredWebhookUrl = url;
					Trace.WriteLine($"paypal: existing webhook {webhook.id} for {url} in mode {mode}");
					return;
				}
				// With no exact URL match, every webhook on the account is deleted before the new
				// one is created.
				foreach (var hook in hooks.webhooks)
				{
					Trace.WriteLine($"paypal: cleanup stale webhook {hook.id} for {hook.url} on events {string.Join("|", hook.event_types.Select(h => h.name))}");
					hook.Delete(apiContext);
				}
				// "*" subscribes the hook to all event types; HandleCallback ignores events it
				// cannot link to an order.
				webhook = new Webhook { url = url, event_types = new List<WebhookEventType>{ new WebhookEventType { name = "*" } } };
				Trace.WriteLine($"paypal: trying to create hook for {url} in mode {mode} (has to be https!)");
				webhook = webhook.Create(apiContext);
				Trace.WriteLine($"paypal: new webhook {webhook.id} for {url} in mode {mode}");
				RegisteredWebhookUrl = url;
			}
		}
	}
}
