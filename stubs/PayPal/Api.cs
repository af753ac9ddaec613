// Stand-in for PayPal's client package PayPal (namespace PayPal.Api), which no registry here serves: only
// the token, webhook and JSON members that the gateways call, on the host that the config's mode names.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using PayPalHttp;

namespace PayPal.Api
{
	public static class ConfigManager
	{
		public static Dictionary<string, string> GetConfigWithDefaults(Dictionary<string, string> config)
		{
			var withDefaults = new Dictionary<string, string>(config);
			withDefaults.TryAdd("mode", "sandbox");
			return withDefaults;
		}
	}

	public class OAuthTokenCredential
	{
		readonly string ClientId;
		readonly string Secret;
		readonly Dictionary<string, string> Config;

		public OAuthTokenCredential(string clientId, string secret, Dictionary<string, string> config)
		{
			ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
			Secret = secret ?? throw new ArgumentNullException(nameof(secret));
			Config = config;
		}

		/// <summary>
		/// This stub fetches a new token on each call and returns it bare. PayPal's SDK caches the
		/// token until it expires and returns it prefixed with its type, as "Bearer ...".
		/// </summary>
		public string GetAccessToken()
		{
			return Rest.Token(Rest.Host(Config["mode"] == "live"), ClientId, Secret).GetAwaiter().GetResult();
		}
	}

	public class APIContext
	{
		readonly string AccessToken;

		public Dictionary<string, string> Config { get; set; }

		public APIContext(string accessToken)
		{
			AccessToken = accessToken;
		}

		internal string Send(HttpMethod method, string path, object body = null)
		{
			var content = body == null ? null : Rest.JsonContent(body);
			return Rest.Send(method, Rest.Host(Config["mode"] == "live") + path, new AuthenticationHeaderValue("Bearer", AccessToken), content).GetAwaiter().GetResult();
		}
	}

	public class Webhook
	{
		const string Path = "/v1/notifications/webhooks";

		public string id;
		public string url;
		public List<WebhookEventType> event_types;

		public static WebhookList GetAll(APIContext apiContext)
		{
			return JsonFormatter.ConvertFromJson<WebhookList>(apiContext.Send(HttpMethod.Get, Path));
		}

		public Webhook Create(APIContext apiContext)
		{
			return JsonFormatter.ConvertFromJson<Webhook>(apiContext.Send(HttpMethod.Post, Path, this));
		}

		public void Delete(APIContext apiContext)
		{
			apiContext.Send(HttpMethod.Delete, Path + "/" + Uri.EscapeDataString(id));
		}
	}

	public class WebhookList
	{
		public List<Webhook> webhooks;
	}

	public class WebhookEventType
	{
		public string name;
	}

	public class WebhookEvent
	{
		public string id;
		public string event_type;
		public string resource_type;
		public object resource;
	}

	public static class JsonFormatter
	{
		public static T ConvertFromJson<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json, Rest.Json);
		}
	}
}
