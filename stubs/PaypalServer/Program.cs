// Stand-in for PayPal's REST service, which can't be reached from here: a plain server that keeps its
// tokens, orders and webhooks in memory, so that the gateways run on this machine. Start it with
// dotnet run --project stubs/PaypalServer --urls http://127.0.0.1:<port>, and point the programs at it with
// PAYPAL_API_URL. Webhooks belong to the account (client id) that registered them; notices of an order go
// to its account's webhooks, POSTed in the background. Only the buyer's visit to the approve link (or a
// test's own call) approves an order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
var store = new object();
var accountOfToken = new Dictionary<string, string>();
var orders = new Dictionary<string, JsonObject>();
var accountOfOrder = new Dictionary<string, string>();
var webhooks = new Dictionary<string, List<JsonObject>>();
var notices = new HttpClient();

string NewId() => Guid.NewGuid().ToString("N").Substring(0, 17).ToUpperInvariant();
IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
string Account(HttpRequest request)
{
	var authorization = request.Headers.Authorization.ToString();
	lock (store)
		return authorization.StartsWith("Bearer ") && accountOfToken.TryGetValue(authorization.Substring(7), out var account) ? account : null;
}
List<JsonObject> Webhooks(string account)
{
	if (!webhooks.TryGetValue(account, out var list))
		webhooks[account] = list = new List<JsonObject>();
	return list;
}
void Notify(string account, string eventType, string resourceType, JsonNode resource)
{
	var notice = new JsonObject { ["id"] = "WH-" + NewId(), ["event_type"] = eventType, ["resource_type"] = resourceType, ["resource"] = resource.DeepClone() }.ToJsonString();
	// Every webhook of the account gets every event here, whatever event_types it lists, in one
	// unsigned POST with no retry. PayPal sends only the subscribed events and adds transmission
	// signature headers.
	foreach (var url in Webhooks(account).Select(w => (string)w["url"]).ToList())
		Task.Run(() => notices.PostAsync(url, new StringContent(notice, Encoding.UTF8, "application/json")));
}
async Task<JsonObject> Body(HttpRequest request) => (await JsonNode.ParseAsync(request.Body)).AsObject();

// The API paths want a token that this server issued.
app.Use(async (context, next) =>
{
	var path = context.Request.Path.Value;
	if (path != "/v1/oauth2/token" && path != "/checkoutnow" && Account(context.Request) == null)
		context.Response.StatusCode = 401;
	else
		await next();
});

app.MapPost("/v1/oauth2/token", (HttpRequest request) =>
{
	var authorization = request.Headers.Authorization.ToString();
	if (!authorization.StartsWith("Basic "))
		return Results.Unauthorized();
	// Only the client id before the colon is read, and any id gets a token. PayPal's service
	// checks the secret and rejects unknown credentials with 401.
	var clientId = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
	var token = NewId();
	lock (store)
		accountOfToken[token] = clientId;
	// Tokens here never expire, whatever expires_in says.
	return Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 32400 });
});

app.MapPost("/v2/checkout/orders", async (HttpRequest request) =>
{
	var account = Account(request);
	var order = await Body(request);
	var id = NewId();
	var self = $"{request.Scheme}://{request.Host}";
	order["id"] = id;
	order["status"] = "CREATED";
	order["links"] = new JsonArray(
		new JsonObject { ["href"] = $"{self}/v2/checkout/orders/{id}", ["rel"] = "self" },
		new JsonObject { ["href"] = $"{self}/checkoutnow?token={id}", ["rel"] = "approve" },
		new JsonObject { ["href"] = $"{self}/v2/checkout/orders/{id}/capture", ["rel"] = "capture" });
	lock (store)
	{
		orders[id] = order;
		accountOfOrder[id] = account;
		return Json(order, 201);
	}
});

app.MapGet("/v2/checkout/orders/{id}", (string id) =>
{
	lock (store)
		return orders.TryGetValue(id, out var order) ? Json(order) : Results.NotFound();
});

app.MapPost("/v2/checkout/orders/{id}/capture", (string id) =>
{
	lock (store)
	{
		if (!orders.TryGetValue(id, out var order))
			return Results.NotFound();
		if ((string)order["status"] != "APPROVED")
			return Json(new JsonObject { ["name"] = "UNPROCESSABLE_ENTITY", ["details"] = new JsonArray(new JsonObject { ["issue"] = "ORDER_NOT_APPROVED" }) }, 422);
		var unit = order["purchase_units"][0];
		var capture = new JsonObject { ["id"] = NewId(), ["status"] = "COMPLETED", ["amount"] = unit["amount"].DeepClone() };
		unit["payments"] = new JsonObject { ["captures"] = new JsonArray(capture) };
		order["status"] = "COMPLETED";
		var notice = capture.DeepClone();
		notice["supplementary_data"] = new JsonObject { ["related_ids"] = new JsonObject { ["order_id"] = id } };
		Notify(accountOfOrder[id], "PAYMENT.CAPTURE.COMPLETED", "capture", notice);
		return Json(order, 201);
	}
});

app.MapGet("/checkoutnow", (string token) =>
{
	lock (store)
	{
		if (!orders.TryGetValue(token, out var order))
			return Results.NotFound();
		if ((string)order["status"] == "CREATED")
		{
			// The visit approves the order at once with no buyer login, unlike PayPal's checkout
			// page.
			order["status"] = "APPROVED";
			Notify(accountOfOrder[token], "CHECKOUT.ORDER.APPROVED", "checkout-order", order);
		}
		var returnUrl = (string)order["application_context"]?["return_url"];
		return Results.Redirect($"{returnUrl}{(returnUrl.Contains('?') ? "&" : "?")}token={token}&PayerID=PAYER{token.Substring(0, 8)}");
	}
});

app.MapGet("/v1/notifications/webhooks", (HttpRequest request) =>
{
	var account = Account(request);
	lock (store)
		return Json(new JsonObject { ["webhooks"] = new JsonArray(Webhooks(account).Select(w => w.DeepClone()).ToArray()) });
});

app.MapPost("/v1/notifications/webhooks", async (HttpRequest request) =>
{
	var account = Account(request);
	var webhook = await Body(request);
	webhook["id"] = NewId();
	lock (store)
	{
		// Any URL is accepted here, duplicates included; PayPal refuses a URL that is already
		// registered.
		Webhooks(account).Add(webhook);
		return Json(webhook, 201);
	}
});

app.MapDelete("/v1/notifications/webhooks/{id}", (HttpRequest request, string id) =>
{
	var account = Account(request);
	lock (store)
		return Webhooks(account).RemoveAll(w => (string)w["id"] == id) > 0 ? Results.NoContent() : Results.NotFound();
});

app.Run();
