/*
 * Implements the PayPal payment gateway on top of API. StartPayment first makes sure a webhook is
 * registered for the callback URL, then creates an order and forwards the buyer to its approval
 * link. HandleCallback takes either a webhook POST or the buyer's return GET and extracts the
 * order id. It then runs a per-order check that fetches the order, captures it if approved and
 * reports any non-waiting state through OnTransaction. The set of order ids in check and the
 * registered webhook URL are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using ACL.Net;
using Newtonsoft.Json.Linq;
using PayPal.Api;
using PayPalCheckoutSdk.Orders;
using Order = PayPalCheckoutSdk.Orders.Order;

namespace GarreMex.Payment.Paypal
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public class Gateway : IGateway
	{
		private API _APIInstance;
		private static string RegisteredWebhookUrl;

		public string Currency = "EUR";

		public override string ToString()
		{
			return Name;
		}

		public bool Active => Config.Default.Active;
		/// <summary>
		/// If no methods are configured, only the PayPal wallet is offered.
		/// </summary>
		public PaymentMethod[] PaymentMethods => Config.Default.PaymentMethods ?? new[] { PaymentMethod.PayPalWallet };
		public string Name => "PayPal";
		public string ProviderCode => "paypal";
		public Action<TransactionInfo> OnTransaction { private get; set; }

		private static readonly HashSet<string> OrderIDsInCheck = new HashSet<string>();
		private static readonly object Lock = new object();

		/// <summary>
		/// Created once from Config.Default on first use, so later changes to the config's
		/// credentials or test mode do not reach this instance.
		/// </summary>
		private API APIInstance => _APIInstance ?? (_APIInstance = new API(Config.Default.ClientID, Config.Default.Secret, Config.Default.TestMode));

		/// <summary>
		/// Any status not listed, such as "PAYER_ACTION_REQUIRED", is logged and treated as
		/// Waiting.
		/// </summary>
		private static TransactionState GetStateFromOrderStatus(string status)
		{
			switch (status)
			{
				case "CREATED":
					return TransactionState.Waiting; // not authorized
				case "SAVED":
					return TransactionState.Waiting; // not authorized
				case "APPROVED":
					return TransactionState.Authorized; // not really, but what we use
				case "VOIDED":
					return TransactionState.Cancel;
				case "COMPLETED":
					return TransactionState.Paid;
			}
			Trace.WriteLine("paypal: unknown status " + status);
			return TransactionState.Waiting;
		}

		private void CapturePaymentIfAuthorized(string orderId)
		{
			// The order is fetched first, so capture is attempted only on an approved order and
			// not on one that is created, completed or voided.
			var transactionInfo = TransactionFromOrder(APIInstance.GetOrder(orderId).Result.Result<Order>());
			if (transactionInfo.State == TransactionState.Authorized)
			{
				Trace.WriteLine($"paypal: start capture {orderId} payment {transactionInfo.ID} amount {transactionInfo.Amount} {transactionInfo.Currency}");
				transactionInfo = TransactionFromOrder(APIInstance.CaptureOrder(orderId).Result.Result<Order>());
				Trace.WriteLine($"paypal: done capture {orderId} payment {transactionInfo.ID} status {transactionInfo.State} amount {transactionInfo.Amount} {transactionInfo.Currency}");
			}
			else
			{
				Trace.WriteLine($"paypal: no capture {orderId} payment {transactionInfo.ID} status {transactionInfo.State} amount {transactionInfo.Amount} {transactionInfo.Currency}");
				// already captured, and reported, by an earlier check
				if (transactionInfo.State == TransactionState.Paid)
				{
					return;
				}
			}
			// Waiting states are not reported, so the handler only hears of authorized, paid (once,
			// by the check that captured it) or cancelled payments.
			if (transactionInfo.State != TransactionState.Waiting)
			{
				OnTransaction(transactionInfo);
			}
		}

		public TransactionResult StartPayment(StartPaymentRequest request)
		{
			// Returns at once when this URL is already registered, so every payment can call it
			// cheaply.
			RegisterWebHook(request.CallbackUrl);
			var paymentInfo = request.Info;
			var url = Tools.GetCallbackUrlWithBase64ReturnUrlParameter(request);

			APIInstance.CreateOrder(idPayment: request.IdPayment, invoiceNumber: paymentInfo.InvoiceNumber,
					description: paymentInfo.Description, value: paymentInfo.Amount, currency: paymentInfo.Currency ?? Currency,
					returnUrl: url,
					idOrder: out var idOrder, redirectUrl: out var redirectUrl,
					paymentInfo.PaymentMethod);
			request.Forward(redirectUrl);
			// The payment outcome arrives later, through HandleCallback and OnTransaction.
			return new TransactionDelegated(null);
		}

		public HttpResponse HandleCallback(HttpRequest request)
		{
			Trace.WriteLine($"callback {request.Method} {request.FullRequestLine} from ip {request.RemoteIP} {request.ForwardedFor}");
			var content = request.ContentText;
			// content is null if:
			//	- GET returning from paypal site. uses ['token']=order id, the order is checked and captured if approved
			if (content != null)
			{
				Trace.WriteLine("paypal: webhook content " + content);

				var evt = JsonFormatter.ConvertFromJson<WebhookEvent>(content);
				Trace.WriteLine($"paypal: webhook event {evt.event_type} id {evt.id} {evt.resource_type}");

				// Only two resource types yield an order id. A checkout-order resource is the
				// order itself, and a capture links back to it through
				// supplementary_data.related_ids.order_id. Any other event gives null, which the
				// check ignores.
				var detail = evt.resource as JObject;
				string orderId;
				switch (evt.resource_type)
				{
					case "checkout-order":
						orderId = detail["id"]?.ToString();
						break;

					case "capture":
						orderId = detail["supplementary_data"]?["related_ids"]?["order_id"]?.ToString();
						break;

					default:
						orderId = null;
						break;
				}
				CheckOrderAndCaptureIfPossible(orderId);
				// always return ok, even when no order id
				return new HttpResponse("ok");
			}
			else
			{
				var orderId = request["token"]; // order id from paypal
				CheckOrderAndCaptureIfPossible(orderId);
				// Sends the buyer back to the return URL that StartPayment encoded into the
				// callback URL.
				return Tools.ForwardToBase64ReturnUrlParameter(request);
			}
		}

		private void CheckOrderAndCaptureIfPossible(string orderId)
		{
			if (orderId == null)
			{
				return;
			}

			// Checks are serialized per order id. A second webhook or return for the same order
			// waits here until the first one finishes, so one order is never captured twice at
			// once. Different orders proceed in parallel.
			lock (OrderIDsInCheck)
			{
				while (!OrderIDsInCheck.Add(orderId))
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
				// Errors are only logged, so a webhook still gets its "ok" answer and the return
				// GET is still forwarded.
				Trace.WriteLine($"paypal: error checking and capturing order {orderId}: {ex}");
			}
			finally
			{
				lock (OrderIDsInCheck)
				{
					OrderIDsInCheck.Remove(orderId);
					// Wakes every waiter. Each retries Add, only a waiter for the freed id gets
					// through, and waiters for other ids go back to waiting.
					Monitor.PulseAll(OrderIDsInCheck);
				}
			}
		}

		private TransactionInfo TransactionFromOrder(Order order)
		{
			// Only the first purchase unit is read, which matches the single unit CreateOrderAsync
			// sends. TransactionID stays null while the order has no payments.
			PurchaseUnit purchase = order.PurchaseUnits[0];
			AmountWithBreakdown amount = purchase.AmountWithBreakdown;

			return new TransactionInfo
			{
				ID = purchase.CustomId,
				TransactionID = purchase.Payments?.Captures[0].Id,
				ProviderCode = this.ProviderCode,
				State = GetStateFromOrderStatus(order.Status),
				Amount = Tools.GetAmountFromString(amount.Value, 1m),
				Currency = amount.CurrencyCode
			};
		}

		public static void RegisterWebHook(string url)
		{
			// The unlocked check avoids taking the lock on every payment. It is repeated inside
			// the lock in case another thread registered the URL meanwhile.
			if (RegisteredWebhookUrl == url)
			{
				return;
			}

			lock (Lock)
			{
				if (RegisteredWebhookUrl == url)
				{
					return;
				}

				// Webhooks use the older PayPal.Api SDK, with its own OAuth token obtained from
				// the same credentials and mode.
				var mode = Config.Default.TestMode ? "sandbox" : "live";
				var sdkConfig = ConfigManager.GetConfigWithDefaults(new Dictionary<string, string> { { "mode", mode } });
				var apiContext = new APIContext(
					new OAuthTokenCredential(Config.Default.ClientID, Config.Default.Secret, sdkConfig).GetAccessToken()
				)
				{
					Config = sdkConfig
				};
				var webhooks = Webhook.GetAll(apiContext);
				var webhook = webhooks.webhooks.FirstOrDefault(h => h.url == url);
				if (webhook != null)
				{
					RegisteredWebhookUrl = url;
					Trace.WriteLine($"paypal: existing webhook {webhook.id} for {url} in mode {mode}");
					return;
				}

				// Every other webhook on the account is deleted before the new one is created, so
				// only the current callback URL receives events.
				foreach (var hook in webhooks.webhooks)
				{
					Trace.WriteLine($"paypal: cleanup stale webhook {hook.id} for {hook.url} on events {string.Join("|", hook.event_types.Select(h => h.name))}");
					hook.Delete(apiContext);
				}

				// The "*" event type subscribes to all events; HandleCallback picks out the
				// relevant ones by resource type.
				webhook = new Webhook
				{
					url = url,
					event_types = new List<WebhookEventType>
						{ new WebhookEventType { name = "*"} }
				};
				Trace.WriteLine($"paypal: trying to create hook for {url} in mode {mode} (has to be https!)");
				webhook = webhook.Create(apiContext);
				Trace.WriteLine($"paypal: new webhook {webhook.id} for {url} in mode {mode}");
				// Set only after Create succeeds, so a failed creation is tried again on the next
				// payment.
				RegisteredWebhookUrl = url;
			}
		}
	}
}
