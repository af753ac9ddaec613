using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Paypal.Tests
{
	/// <summary>
	/// Each job run for both programs, started through their Main, as the buyer, PayPal and the shop's
	/// operator do it: HTTP to the program's listener, and the PayPal stand-in server.
	/// </summary>
	public class GatewayTests : IClassFixture<PaypalServer>, IDisposable
	{
		/// <summary>
		/// Run tells the two programs apart by the word GarreMex in the path, so the second entry
		/// is program two.
		/// </summary>
		public static readonly TheoryData<string> Programs = new TheoryData<string> { "src/Payment/Paypal", "src/GarreMex/Payment/Paypal" };

		/// <summary>
		/// Redirects are not followed, so Location can read each 302 and the tests walk the buyer's
		/// hops one by one.
		/// </summary>
		static readonly HttpClient Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
		readonly PaypalServer Paypal;
		readonly string ClientId = Guid.NewGuid().ToString("N");
		/// <summary>
		/// The file gets its own new temp folder, which Dispose deletes whole.
		/// </summary>
		readonly string ConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Paypal.json");
		string Url;
		string Callback;
		// what differs between the programs: the wallet and card methods, the captured state, the invoice number sent
		string Wallet;
		string Card;
		string Paid;
		string Invoice;

		public GatewayTests(PaypalServer paypal)
		{
			Paypal = paypal;
		}

		public void Dispose()
		{
			// The folder is deleted only when the file was written. A test whose program wrote
			// nothing leaves no folder to remove.
			if (File.Exists(ConfigPath))
				Directory.Delete(Path.GetDirectoryName(ConfigPath), true);
		}

		/// <summary>
		/// Starts the program on a new port and waits for its page; args given override the defaults.
		/// </summary>
		Launch Run(string program, params string[] args)
		{
			// Program one has no invoice field on its start form, so its order's invoice_id is
			// expected to be null, while program two expects INV-1.
			var two = program.Contains("GarreMex");
			(Wallet, Card, Paid, Invoice) = two ? ("PayPalWallet", "CreditCard", "Paid", "INV-1") : ("SWITCH", "CREDITCARD", "Captured", null);
			Url = Launch.FreeUrl();
			Callback = Url + "/callback";
			var environment = new Dictionary<string, string> { ["PAYPAL_API_URL"] = Paypal.Url, ["PAYMENT_PAYPAL_CONFIG"] = ConfigPath };
			// src/GarreMex/Payment/Paypal builds GarreMex.Payment.Paypal.dll
			var launch = new Launch(program, program.Substring(4).Replace('/', '.'), environment,
				new[] { "listen=" + Url.Substring(7), "callbackUrl=" + Callback }.Concat(args).ToArray());
			// The wait blocks on a check that the page at / answers with a 2xx status, so no test
			// reaches a listener that is not yet serving.
			Launch.Eventually(async () => (await Browser.GetAsync(Url + "/")).IsSuccessStatusCode, program).Wait();
			return launch;
		}

		Launch RunWithAccount(string program, params string[] args)
		{
			// This is the same account that PaypalApi uses, so the program's orders and webhooks
			// land where the test can read them. Extra args come after these and so override them.
			return Run(program, new[] { "ClientID=" + ClientId, "Secret=secret", "TestMode" }.Concat(args).ToArray());
		}

		string StartUrl(string method)
		{
			// invoice=INV-1 is always sent, but only program two's engine reads it.
			return Url + "/start?amount=12.34&currency=EUR&description=Test+payment&invoice=INV-1&method=" + method;
		}

		static string Location(HttpResponseMessage response)
		{
			// HttpStatusCode.Redirect is 302 Found. Any other status fails the test before the
			// header is read.
			Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
			return response.Headers.Location.ToString();
		}

		/// <summary>
		/// Starts a payment on the program's page; answers the order's id, from PayPal's approve link.
		/// </summary>
		async Task<string> StartPayment(string method)
		{
			var approve = Location(await Browser.GetAsync(StartUrl(method)));
			Assert.StartsWith(Paypal.Url + "/checkoutnow?token=", approve);
			// The order id is everything after the first '=', so ".../checkoutnow?token=ABC" gives
			// ABC.
			return approve.Substring(approve.IndexOf('=') + 1);
		}

		/// <summary>
		/// The buyer approves on PayPal's page, which sends the buyer back to the callback.
		/// </summary>
		async Task<string> Approve(string orderId)
		{
			return Location(await Browser.GetAsync(Paypal.Url + "/checkoutnow?token=" + orderId));
		}

		static string ReturnUrlIn(string callback)
		{
			// This reverses Tools.GetCallbackUrlWithBase64ReturnUrlParameter: the parser
			// URL-decodes the value, and base64 decoding gives back the engine's /return?id=...
			// address.
			var returnUrl = HttpUtility.ParseQueryString(new Uri(callback).Query)["returnUrl"];
			return Encoding.UTF8.GetString(Convert.FromBase64String(returnUrl));
		}

		/// <summary>
		/// A call of the test's own to PayPal's API, on the test's account.
		/// </summary>
		async Task<JsonNode> PaypalApi(HttpMethod method, string path, JsonNode body = null)
		{
			var basic = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":secret")));
			var token = await Send(HttpMethod.Post, "/v1/oauth2/token", basic, new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" }));
			return await Send(method, path, new AuthenticationHeaderValue("Bearer", (string)token["access_token"]), body == null ? null : Json(body));

			async Task<JsonNode> Send(HttpMethod method, string path, AuthenticationHeaderValue authorization, HttpContent content)
			{
				var request = new HttpRequestMessage(method, Paypal.Url + path) { Content = content };
				request.Headers.Authorization = authorization;
				var response = await Browser.SendAsync(request);
				// Any status other than 2xx throws here, so a missing order or a refused token
				// fails the test at the call.
				response.EnsureSuccessStatusCode();
				return JsonNode.Parse(await response.Content.ReadAsStringAsync());
			}
		}

		async Task<JsonArray> Webhooks()
		{
			return (await PaypalApi(HttpMethod.Get, "/v1/notifications/webhooks"))["webhooks"].AsArray();
		}

		static StringContent Json(JsonNode body)
		{
			return new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
		}

		async Task<string> Notice(string resourceType, JsonNode resource)
		{
			var notice = new JsonObject { ["id"] = "WH-TEST", ["event_type"] = "TEST", ["resource_type"] = resourceType, ["resource"] = resource };
			var answer = await Browser.PostAsync(Callback, Json(notice));
			// The callback answers 200 even for a notice it ignores; callers then compare the body
			// with "ok".
			Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
			return await answer.Content.ReadAsStringAsync();
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task PageShowsTheGatewayAndTheMethodsOfTheArguments(string program)
		{
			using var launched = RunWithAccount(program);
			var page = await Browser.GetStringAsync(Url + "/");
			Assert.Contains("PayPal is active", page);
			// The page lists one option per payment method, wallet first and then card.
			Assert.Contains($"<option>{Wallet}</option><option>{Card}</option>", page);
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task PaymentIsApprovedCapturedAndShownOnReturn(string program)
		{
			using var launched = RunWithAccount(program);
			var orderId = await StartPayment(Wallet);
			// Starting the first payment also registered exactly one webhook on the test's
			// account, at the program's callback URL.
			Assert.Equal(Callback, (string)Assert.Single(await Webhooks())["url"]);
			var order = await PaypalApi(HttpMethod.Get, "/v2/checkout/orders/" + orderId);
			// A wallet payment asks for the LOGIN landing page; the card test expects BILLING.
			Assert.Equal("LOGIN", (string)order["application_context"]["landing_page"]);
			var unit = order["purchase_units"][0];
			// The order carries the start form's values, with the amount as the string "12.34".
			Assert.Equal(("12.34", "EUR", "Test payment", Invoice), ((string)unit["amount"]["value"], (string)unit["amount"]["currency_code"], (string)unit["description"], (string)unit["invoice_id"]));

			var callback = await Approve(orderId);
			var returnUrl = Location(await Browser.GetAsync(callback));
			// The callback sends the buyer on to the return URL it carried. That URL's id is the
			// engine's payment id, which the gateway stored as the order's custom_id.
			Assert.Equal(ReturnUrlIn(callback), returnUrl);
			Assert.EndsWith("?id=" + (string)unit["custom_id"], returnUrl);
			// The return page shows the state reported to the engine: Captured for program one,
			// Paid for program two.
			Assert.Contains($": {Paid} 12.34 EUR", await Browser.GetStringAsync(returnUrl));
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task WithoutSecretStartAnswersTheMissingArgumentAndSendsNothing(string program)
		{
			// Without Secret, an ArgumentNullException is thrown, whose message starts with "Value
			// cannot be null". The engine's listener turns it into a 500 that carries this
			// message.
			using var launched = Run(program, "ClientID=" + ClientId, "TestMode");
			var answer = await Browser.GetAsync(StartUrl(Wallet));
			Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
			Assert.Contains("Value cannot be null", await answer.Content.ReadAsStringAsync());
			// No webhook exists afterwards, so the failure came before the webhook was registered.
			Assert.Empty(await Webhooks());
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task NoticeAloneCapturesAnApprovedOrderAndOtherResourcesAreIgnored(string program)
		{
			using var launched = RunWithAccount(program);
			// A card payment asks for the BILLING landing page.
			var orderId = await StartPayment(Card);
			Assert.Equal("BILLING", (string)(await PaypalApi(HttpMethod.Get, "/v2/checkout/orders/" + orderId))["application_context"]["landing_page"]);
			// A "sale" notice is answered "ok" but leaves no capture trace for the order.
			Assert.Equal("ok", await Notice("sale", new JsonObject { ["id"] = orderId }));
			Assert.DoesNotContain("capture " + orderId, launched.Log);
			var capture = new JsonObject { ["id"] = "CAPTURE-1", ["supplementary_data"] = new JsonObject { ["related_ids"] = new JsonObject { ["order_id"] = orderId } } };
			Assert.Equal("ok", await Notice("capture", capture));
			await Launch.Eventually(() => Task.FromResult(launched.Log.Contains("no capture " + orderId)), "the order's check");

			// the buyer approves and never comes back
			var returnUrl = ReturnUrlIn(await Approve(orderId));
			await Launch.Eventually(async () => (await Browser.GetStringAsync(returnUrl)).Contains($": {Paid} 12.34 EUR"), "the capture");
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task ReturnAndNoticeAtOnceCaptureTheOrderOnce(string program)
		{
			using var launched = RunWithAccount(program);
			var orderId = await StartPayment(Wallet);
			// a notice before the approval is checked, and captures nothing
			Assert.Equal("ok", await Notice("checkout-order", new JsonObject { ["id"] = orderId }));
			var callback = await Approve(orderId);
			// The return is started but not awaited, so it runs at the same time as the three
			// notices below.
			var returned = Browser.GetAsync(callback);
			// The notice before approval, these three and the return make the five checks counted
			// below.
			var notices = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => Notice("checkout-order", new JsonObject { ["id"] = orderId })));
			Assert.All(notices, answer => Assert.Equal("ok", answer));
			Assert.Contains($": {Paid} 12.34 EUR", await Browser.GetStringAsync(Location(await returned)));
			// each of the five checks ends in one of these traces
			await Launch.Eventually(() => Task.FromResult(Regex.Matches(launched.Log, $"(done|no) capture {orderId}|capturing order {orderId}").Count >= 5), "the checks' traces");
			// Only one of the concurrent checks starts the capture.
			Assert.Single(Regex.Matches(launched.Log, "start capture " + orderId));
			// and reported once: the later checks find it captured already
			Assert.Single(Regex.Matches(launched.Log, "engine: transaction"));
			Assert.DoesNotContain("error checking", launched.Log);
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task WebhookOfTheCallbackIsKeptElseOthersAreReplaced(string program)
		{
			// This webhook uses another URL on the same account and is registered before the
			// program starts.
			var other = new JsonObject { ["url"] = "http://127.0.0.1:9/other", ["event_types"] = new JsonArray(new JsonObject { ["name"] = "*" }) };
			await PaypalApi(HttpMethod.Post, "/v1/notifications/webhooks", other.DeepClone());
			using (RunWithAccount(program))
				await StartPayment(Wallet);
			// After the first run only the callback's webhook is left: the other one was removed,
			// and a new one was made for every event type ("*").
			var created = Assert.Single(await Webhooks());
			Assert.Equal((Callback, "*"), ((string)created["url"], (string)Assert.Single(created["event_types"].AsArray())["name"]));

			// on the next start the callback's webhook stands already: it stays, and so does any other
			await PaypalApi(HttpMethod.Post, "/v1/notifications/webhooks", other);
			// The second run reuses the first run's callback URL. Its webhook already exists, so
			// nothing is created or deleted.
			using (RunWithAccount(program, "callbackUrl=" + created["url"]))
				await StartPayment(Wallet);
			var kept = await Webhooks();
			Assert.Equal(2, kept.Count);
			Assert.Contains(kept, hook => (string)hook["id"] == (string)created["id"]);
		}

		[Theory, MemberData(nameof(Programs))]
		public async Task StoredConfigIsWrittenWithDefaultsAndItsAccountStartsPayments(string program)
		{
			// With no account arguments, the program writes its default config to ConfigPath and
			// runs inactive.
			using (Run(program))
			{
				Assert.Contains("PayPal is inactive", await Browser.GetStringAsync(Url + "/"));
				// While inactive, start refuses, and its answer contains the word inactive.
				Assert.Contains("inactive", await Browser.GetStringAsync(StartUrl(Wallet)));
			}
			var config = JsonNode.Parse(File.ReadAllText(ConfigPath));
			Assert.False((bool)config["Active"]);

			// The second run finds the file and reads this account instead of writing defaults.
			config["ClientID"] = ClientId;
			config["Secret"] = "secret";
			config["TestMode"] = true;
			config["Active"] = true;
			File.WriteAllText(ConfigPath, config.ToJsonString());
			// The payment starts with no arguments at all, which shows that the stored account is
			// used.
			using (Run(program))
				await StartPayment(Wallet);
		}
	}
}
