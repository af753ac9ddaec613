// Stand-in for the ALBELOR.Net library (program one) and the ACL.Net library (program two), which can't be
// had here: the request and answer that the gateways and the engine's test listener pass.
using System.Collections.Specialized;
using System.IO;
using System.Net;

#if ACL
namespace ACL.Net
#else
namespace ALBELOR.Net
#endif
{
	public class HttpRequest
	{
		public readonly string Method;
		public readonly string FullRequestLine;
		public readonly string RemoteIP;
		public readonly string ForwardedFor;
		/// <summary>
		/// The body; null when the request has none.
		/// </summary>
		public readonly string ContentText;
		readonly NameValueCollection Query;

		public HttpRequest(HttpListenerRequest request)
		{
			Method = request.HttpMethod;
			FullRequestLine = $"{request.HttpMethod} {request.RawUrl} HTTP/{request.ProtocolVersion}";
			RemoteIP = request.RemoteEndPoint.Address.ToString();
			ForwardedFor = request.Headers["X-Forwarded-For"];
			ContentText = request.HasEntityBody ? new StreamReader(request.InputStream).ReadToEnd() : null;
			Query = request.QueryString;
		}

		/// <summary>
		/// A query-string value, null when absent.
		/// </summary>
		public string this[string name] => Query[name];
	}

	public class HttpResponse
	{
		public string Text;
		public string Location;

		public HttpResponse(string text)
		{
			Text = text;
		}

		public static HttpResponse Redirect(string url)
		{
			return new HttpResponse(null) { Location = url };
		}
	}
}
