// Stand-in for PayPal's client package PayPalCheckoutSdk (namespace Core), which no registry here serves:
// only the members that the gateways call. The client takes a token for the account before each request.
using System.Net.Http.Headers;
using System.Threading.Tasks;
using PayPalHttp;

namespace PayPalCheckoutSdk.Core
{
	public class PayPalEnvironment
	{
		internal readonly string ClientId;
		internal readonly string Secret;
		internal readonly string BaseUrl;

		protected PayPalEnvironment(string clientId, string secret, bool live)
		{
			ClientId = clientId;
			Secret = secret;
			BaseUrl = Rest.Host(live);
		}
	}

	public class SandboxEnvironment : PayPalEnvironment
	{
		public SandboxEnvironment(string clientId, string secret) : base(clientId, secret, false)
		{
		}
	}

	public class LiveEnvironment : PayPalEnvironment
	{
		public LiveEnvironment(string clientId, string secret) : base(clientId, secret, true)
		{
		}
	}

	public class PayPalHttpClient : HttpClient
	{
		readonly PayPalEnvironment Environment;

		/// <summary>
		/// Takes a client-credentials token either way; the refresh token is not used.
		/// </summary>
		public PayPalHttpClient(PayPalEnvironment environment, string refreshToken = null)
		{
			Environment = environment;
		}

		protected override string BaseUrl => Environment.BaseUrl;

		protected override async Task<AuthenticationHeaderValue> Authorize()
		{
			return new AuthenticationHeaderValue("Bearer", await Rest.Token(BaseUrl, Environment.ClientId, Environment.Secret));
		}
	}
}
