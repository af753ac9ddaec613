/*
 * Wraps the PayPal Checkout SDK order calls: creating an order to capture later, reading an order,
 * and capturing it. Each call builds a fresh PayPalHttpClient from ClientId, Secret and TestMode,
 * so changing those fields affects the next request. CreateOrder is a blocking wrapper that
 * returns the new order ID and the buyer's approval link. When debug output is on, each returned
 * order is written to Trace as JSON.
 */
using System.Diagnostics;
using PayPalCheckoutSdk.Orders;
using PayPalCheckoutSdk.Core;
using PayPalHttp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;

namespace Payment.Paypal
{
	public class API
	{
		public string ClientId;
		public string Secret;
		/// <summary>
		/// Picks the PayPal environment: false means live, true means sandbox.
		/// </summary>
		public bool TestMode;
		/// <summary>
		/// Controls tracing for CreateOrderAsync and CaptureOrder; GetOrder uses its own parameter
		/// instead.
		/// </summary>
		public bool DebugOutput = true;

		public API(string clientId, string secret, bool testMode = false)
		{
			ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
			Secret = secret ?? throw new ArgumentNullException(nameof(secret));
			TestMode = testMode;
		}

		public PayPalEnvironment GetEnvironment()
		{
			if (!TestMode)
				return new LiveEnvironment(ClientId, Secret);
			else
				return new SandboxEnvironment(ClientId, Secret);
		}

		public HttpClient GetClient()
		{
			return new PayPalHttpClient(GetEnvironment());
		}

		public HttpClient GetClient(string refreshToken)
		{
			return new PayPalHttpClient(GetEnvironment(), refreshToken);
		}

		/// <summary>
		/// Blocks on CreateOrderAsync. idOrder is PayPal's order ID, not the caller's orderId,
		/// which travels as CustomId.
		/// </summary>
		public void CreateOrder(string orderId, string description, decimal value, string currency, string returnUrl, out string idOrder, out string redirectUrl, PaymentMethod pm)
		{
			Order result = CreateOrderAsync(orderId, description, value, currency, returnUrl, pm).Result.Result<Order>();
			idOrder = result.Id;
			
			redirectUrl = GetApprovalLink(result);
		}

		static string GetApprovalLink(Order order)
		{
			// Gives null when the response has no link with rel "approve".
			return order.Links.FirstOrDefault(l => l.Rel == "approve")?.Href;
		}

		public async Task<HttpResponse> CreateOrderAsync(string orderId, string description, decimal value, string currency, string returnUrl, PaymentMethod pm)
		{
			var orderRequest = new OrderRequest()
			{
				CheckoutPaymentIntent = "CAPTURE",
				ApplicationContext = new ApplicationContext()
				{
					LandingPage = (pm== PaymentMethod.SWITCH)? "LOGIN":"BILLING",
					CancelUrl = returnUrl,
					ReturnUrl = returnUrl,
					UserAction = "PAY_NOW",
					ShippingPreference = "NO_SHIPPING"
				},
				PurchaseUnits = new List<PurchaseUnitRequest>()
				{
					new PurchaseUnitRequest()
					{
						// The caller's ID is stored here so it can be read back from the order
						// later.
						CustomId = orderId,
						Description = description,		
						AmountWithBreakdown = new AmountWithBreakdown
						{
							CurrencyCode = currency,
							Value = value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
						}
					}
				}
			};

			var request = new OrdersCreateRequest();
			// Asks PayPal to return the full order so that Result<Order> has its links and
			// purchase units.
			request.Headers.Add("prefer", "return=representation");
			request.RequestBody(orderRequest);
			var response = await GetClient().Execute(request);
			if (DebugOutput)
				DebugWriteObject(response.Result<Order>());
			return response;
		}

		/// <summary>
		/// debugOutput defaults to false and ignores the DebugOutput field.
		/// </summary>
		public async Task<HttpResponse> GetOrder(string orderId, bool debugOutput= false)
		{
			var request = new OrdersGetRequest(orderId);
			var response = await GetClient().Execute(request);
			if (debugOutput)
				DebugWriteObject(response.Result<Order>());
			return response;
		}

		public async Task<HttpResponse> CaptureOrder(string OrderId)
		{
			var request = new OrdersCaptureRequest(OrderId);
			// Requests the full order back so that callers can read its status and purchase units
			// after capture.
			request.Prefer("return=representation");
			request.RequestBody(new OrderActionRequest());
			var response = await GetClient().Execute(request);
			if (DebugOutput)
				DebugWriteObject(response.Result<Order>());
			return response;
		}

		static void DebugWriteObject(object obj)
		{
			Trace.WriteLine(JsonConvert.SerializeObject(obj));
		}
	}
}
