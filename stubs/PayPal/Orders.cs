// Stand-in for PayPal's client package PayPalCheckoutSdk (namespace Orders), which no registry here serves:
// only the requests and fields that the gateways use. Field names turn into PayPal's snake_case names.
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using PayPalHttp;

namespace PayPalCheckoutSdk.Orders
{
	public class OrdersCreateRequest : HttpRequest
	{
		public OrdersCreateRequest() : base("/v2/checkout/orders", HttpMethod.Post)
		{
		}
	}

	public class OrdersGetRequest : HttpRequest
	{
		public OrdersGetRequest(string orderId) : base("/v2/checkout/orders/" + Uri.EscapeDataString(orderId), HttpMethod.Get)
		{
		}
	}

	public class OrdersCaptureRequest : HttpRequest
	{
		public OrdersCaptureRequest(string orderId) : base("/v2/checkout/orders/" + Uri.EscapeDataString(orderId) + "/capture", HttpMethod.Post)
		{
		}

		public void Prefer(string value)
		{
			Headers["Prefer"] = value;
		}
	}

	public class OrderRequest
	{
		[JsonProperty("intent")]
		public string CheckoutPaymentIntent { get; set; }
		public ApplicationContext ApplicationContext { get; set; }
		public List<PurchaseUnitRequest> PurchaseUnits { get; set; }
	}

	public class ApplicationContext
	{
		public string LandingPage { get; set; }
		public string CancelUrl { get; set; }
		public string ReturnUrl { get; set; }
		public string UserAction { get; set; }
		public string ShippingPreference { get; set; }
	}

	public class PurchaseUnitRequest
	{
		public string CustomId { get; set; }
		public string Description { get; set; }
		public string InvoiceId { get; set; }
		[JsonProperty("amount")]
		public AmountWithBreakdown AmountWithBreakdown { get; set; }
	}

	public class AmountWithBreakdown
	{
		public string CurrencyCode { get; set; }
		public string Value { get; set; }
	}

	public class OrderActionRequest
	{
	}

	/// <summary>
	/// This stub's order keeps just these four fields of PayPal's answer; the SDK's Order also
	/// carries others, such as intent and payer.
	/// </summary>
	public class Order
	{
		public string Id { get; set; }
		public string Status { get; set; }
		public List<LinkDescription> Links { get; set; }
		public List<PurchaseUnit> PurchaseUnits { get; set; }
	}

	public class LinkDescription
	{
		public string Href { get; set; }
		public string Rel { get; set; }
	}

	public class PurchaseUnit
	{
		public string CustomId { get; set; }
		[JsonProperty("amount")]
		public AmountWithBreakdown AmountWithBreakdown { get; set; }
		public PaymentCollection Payments { get; set; }
	}

	public class PaymentCollection
	{
		public List<Capture> Captures { get; set; }
	}

	public class Capture
	{
		public string Id { get; set; }
	}
}
