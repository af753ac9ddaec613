// Stand-in for PayPal's client package PayPalHttp, which no registry here serves: only the members that the
// gateways call. It sends JSON in PayPal's own field names over HTTP, and throws on an answer that is not 2xx.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PayPalHttp
{
	public class HttpRequest
	{
		public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		internal readonly string Path;
		internal readonly HttpMethod Verb;
		internal object Body;

		protected HttpRequest(string path, HttpMethod verb)
		{
			Path = path;
			Verb = verb;
		}

		public void RequestBody(object body)
		{
			Body = body;
		}
	}

	public class HttpResponse
	{
		readonly string Content;

		internal HttpResponse(string content)
		{
			Content = content;
		}

		public T Result<T>()
		{
			return JsonConvert.DeserializeObject<T>(Content, Rest.Json);
		}
	}

	public abstract class HttpClient
	{
		protected abstract Task<AuthenticationHeaderValue> Authorize();

		protected abstract string BaseUrl { get; }

		public async Task<HttpResponse> Execute(HttpRequest request)
		{
			var body = request.Body == null ? null : Rest.JsonContent(request.Body);
			return new HttpResponse(await Rest.Send(request.Verb, BaseUrl + request.Path, await Authorize(), body, request.Headers));
		}
	}

	/// <summary>
	/// The HTTP and JSON work that all of PayPal's client packages share.
	/// </summary>
	internal static class Rest
	{
		static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient();

		internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings
		{
			ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
			NullValueHandling = NullValueHandling.Ignore
		};

		/// <summary>
		/// PayPal's host, or the one that PAYPAL_API_URL names.
		/// </summary>
		internal static string Host(bool live)
		{
			return Environment.GetEnvironmentVariable("PAYPAL_API_URL")?.TrimEnd('/') ?? (live ? "https://api.paypal.com" : "https://api.sandbox.paypal.com");
		}

		internal static HttpContent JsonContent(object body)
		{
			return new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json");
		}

		internal static async Task<string> Send(HttpMethod method, string url, AuthenticationHeaderValue authorization, HttpContent content, IDictionary<string, string> headers = null)
		{
			var message = new HttpRequestMessage(method, url) { Content = content };
			message.Headers.Authorization = authorization;
			foreach (var header in headers ?? new Dictionary<string, string>())
				message.Headers.TryAddWithoutValidation(header.Key, header.Value);
			using var response = await Http.SendAsync(message);
			var text = await response.Content.ReadAsStringAsync();
			if (!response.IsSuccessStatusCode)
				throw new HttpRequestException($"{method} {url}: {(int)response.StatusCode} {text}", null, response.StatusCode);
			return text;
		}

		/// <summary>
		/// A client-credentials access token for the account.
		/// </summary>
		internal static async Task<string> Token(string host, string clientId, string secret)
		{
			var form = new Dictionary<string, string> { { "grant_type", "client_credentials" } };
			var basic = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + secret)));
			var answer = await Send(HttpMethod.Post, host + "/v1/oauth2/token", basic, new FormUrlEncodedContent(form));
			return JObject.Parse(answer)["access_token"].ToString();
		}
	}
}
