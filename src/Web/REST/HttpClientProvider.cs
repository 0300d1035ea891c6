/*
 * Hands out HttpClient instances that all share one logging message handler and so one connection
 * pool. There is a single unnamed client, plus named clients cached per (name, URI) pair, each
 * with that URI as its base address. Before a client is handed out for a URI, or created for a new
 * named key, the ServicePoint for that URI gets a connection lease timeout taken from
 * DnsResolverTimeout. The static constructor caps the connections per endpoint at 5.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Logik.Web.REST
{
	public static class HttpClientProvider
	{
		private static HttpClient client = null;

		/// <summary>
		/// Named clients by (name, URI); GetNamedClient reads and adds under a lock on it.
		/// </summary>
		private static Dictionary<(string, string), HttpClient> namedClients = new Dictionary<(string, string), HttpClient>();
		public static TimeSpan DnsResolverTimeout { get; set; } = TimeSpan.FromHours(1);

		private static readonly RestMessageLogger httpMessageHandler = new RestMessageLogger();

		static HttpClientProvider()
		{
			ServicePointManager.DefaultConnectionLimit = 5;

			client = new HttpClient(httpMessageHandler);
		}

		public static HttpClient GetClient(string URI)
		{
			SetServicePointConfiguration(URI);

		   // The shared client has no base address, so callers pass absolute URLs; the URI only
		   // drives the service point setup.
		   return client;
		}

		public static HttpClient GetNamedClient<TType>(string URI)
		{
			return GetNamedClient(typeof(TType).FullName, URI);
		}

		public static HttpClient GetNamedClient(string Name, string URI)
		{
			lock (namedClients)
			{
				if (namedClients.TryGetValue((Name, URI), out HttpClient Result))
					return Result;

				// Service point setup runs only when a key is first created; a cached client is
				// returned without it.
				SetServicePointConfiguration(URI);

				HttpClient NeuerNamedClient = new HttpClient(httpMessageHandler);
				NeuerNamedClient.BaseAddress = new Uri(URI);

				namedClients.Add((Name, URI), NeuerNamedClient);

				return NeuerNamedClient;
			}
		}
		private static void SetServicePointConfiguration(string URI)
		{
			ServicePoint ServicePoint = ServicePointManager.FindServicePoint(new Uri(URI));

			if (ServicePoint != null)
				ServicePoint.ConnectionLeaseTimeout = (int)Math.Max(-1, Math.Min(DnsResolverTimeout.TotalMilliseconds, int.MaxValue));
		}
	}

	public class RestMessageLogger : DelegatingHandler
	{
		public RestMessageLogger() : base(new HttpClientHandler())
		{
		}

		protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync (HttpRequestMessage Request, System.Threading.CancellationToken AbbruchToken)
		{
			try
			{
				// Writes the request, the response and the full response body to the trace output;
				// reading the body here buffers it before the caller reads it.
				System.Diagnostics.Trace.WriteLine(Request.ToString());

				var response = await base.SendAsync(Request, AbbruchToken);

				System.Diagnostics.Trace.WriteLine(response.ToString());
				System.Diagnostics.Trace.Write("Content: ");
				System.Diagnostics.Trace.WriteLine(await response.Content.ReadAsStringAsync());
				return response;
			}
			catch (HttpRequestException e)
			{
				throw e;
			}
			catch (ArgumentNullException e)
			{
				throw e;
			}
			catch (InvalidOperationException e)
			{
				throw e;
			}
		}
	}

	public class RestRequestCache : Tools._Caching.LruCache<string>
	{
		public RestRequestCache(int Kapazität) : base(Kapazität)
		{
		}
	}
}
