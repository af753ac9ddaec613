/*
 * Wraps the PayPal Checkout SDK for one set of credentials. TestMode picks a sandbox or live
 * environment, and each call gets a new PayPalHttpClient to create, read or capture an order.
 * CreateOrder blocks on CreateOrderAsync and returns the order id and the buyer's approval link.
 * GetOrder and CaptureOrder return the raw response, which the caller reads as an Order. When
 * logging is on, each Order result is written to the trace log as JSON.
 */
using PayPalCheckoutSdk.Core;
using PayPalCheckoutSdk.Orders;
using PayPalHttp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using HttpResponse = PayPalHttp.HttpResponse;

namespace GarreMex.Payment.Paypal
{
	public class API
	{
		public string ClientId;
		public string Secret;
		public bool TestMode;

		/// <summary>
		/// logs every paypal result object to trace log
		/// </summary>
		public bool DebugOutput = true;

		public API(string clientId, string secret, bool testMode = false)
		{
			// Null credentials fail here, at construction, rather than at the first PayPal call.
			ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
			Secret = secret ?? throw new ArgumentNullException(nameof(secret));
			TestMode = testMode;
		}

		public PayPalEnvironment GetEnvironment()
		{
			return TestMode
				? new SandboxEnvironment(ClientId, Secret)
				: new LiveEnvironment(ClientId, Secret);
		}

		// Creates our HttpClient
		public HttpClient GetClient()
		{
			return new PayPalHttpClient(GetEnvironment());
		}

		// Creates our HttpClient with a refresh token
		public HttpClient GetClient(string refreshToken)
		{
			return new PayPalHttpClient(GetEnvironment(), refreshToken);
		}

		/// <summary>
		/// Waits on the async call, so a PayPal error surfaces here as an AggregateException from
		/// Result. redirectUrl is null if the order has no link with rel "approve".
		/// </summary>
		public void CreateOrder(string idPayment, string invoiceNumber, string description, decimal value, string currency, string returnUrl, out string idOrder, out string redirectUrl, PaymentMethod pm)
		{
			var order = CreateOrderAsync(idPayment: idPayment, invoiceNumber: invoiceNumber, description: description,
					value: value, currency: currency, returnUrl: returnUrl, pm: pm)
				.Result
				.Result<Order>();
			idOrder = order.Id;
			redirectUrl = GetApprovalLink(order);
		}

		private static string GetApprovalLink(Order order)
		{
			return order.Links.FirstOrDefault(l => l.Rel == "approve")?.Href;
		}

		public async Task<HttpResponse> CreateOrderAsync(string idPayment, string invoiceNumber, string description, decimal value, string currency, string returnUrl, PaymentMethod pm)
		{
			OrdersCreateRequest request = new OrdersCreateRequest();
			// Asks PayPal to return the full order in the response, which holds the links that
			// GetApprovalLink reads.
			request.Headers.Add("prefer", "return=representation");
			// The amount is formatted invariantly with two decimals: 12.5m becomes "12.50", never
			// "12,50" under a comma-decimal culture.
			request.RequestBody(new OrderRequest
			{
				CheckoutPaymentIntent = "CAPTURE",
				ApplicationContext = new ApplicationContext
				{
					LandingPage = pm == PaymentMethod.PayPalWallet ? "LOGIN": "BILLING", // both cause same dialog, what we want
					CancelUrl = returnUrl,
					ReturnUrl = returnUrl,
					UserAction = "PAY_NOW",
					ShippingPreference = "NO_SHIPPING"
				},
				PurchaseUnits = new List<PurchaseUnitRequest>
				{
					new PurchaseUnitRequest
					{
						// CustomId carries our payment id, so a later order lookup maps the PayPal
						// order back to it; Gateway reads it as TransactionInfo.ID.
						CustomId = idPayment,
						Description = description,
						InvoiceId = invoiceNumber,
						AmountWithBreakdown = new AmountWithBreakdown()
						{
							CurrencyCode = currency,
							Value = value.ToString("0.00", CultureInfo.InvariantCulture)
						},
					}
				}
			});

			var response = await GetClient().Execute(request);
			if (DebugOutput)
			{
				DebugWriteObject(response.Result<Order>());
			}
			return response;
		}

		/// <summary>
		/// Unlike the other calls, logging here is opt-in per call through debugOutput and ignores
		/// the DebugOutput field.
		/// </summary>
		public async Task<HttpResponse> GetOrder(string orderId, bool debugOutput = false)
		{
			OrdersGetRequest request = new OrdersGetRequest(orderId);

			var response = await GetClient().Execute(request);
			if (debugOutput)
			{
				DebugWriteObject(response.Result<Order>());
			}
			return response;
		}

		public async Task<HttpResponse> CaptureOrder(string OrderId)
		{
			// Construct a request object and set desired parameters
			// Here, OrdersCaptureRequest() creates a POST request to /v2/checkout/orders
			OrdersCaptureRequest request = new OrdersCaptureRequest(OrderId);
			// Requests the full order back, so the caller can read the new status and capture ids.
			request.Prefer("return=representation");
			request.RequestBody(new OrderActionRequest());
			// Call PayPal to capture an order
			var response = await GetClient().Execute(request);

			if (DebugOutput)
			{
				DebugWriteObject(response.Result<Order>());
			}
			return response;
		}

		private static void DebugWriteObject(object obj)
		{
			Trace.WriteLine(JsonConvert.SerializeObject(obj));
		}
	}
}
