/*
 * Exercises the REST client layer against a local HTTP server. TestServer listens on a free
 * loopback port and answers each request through a handler that receives the request and its body.
 * TestClient builds an ApiBaseClient with short retry delays, and Störer makes sends fail before
 * they reach the network. The tests cover text, byte and DTO-array GETs, error pages, file and
 * JSON posts, cancellation, retry and circuit-breaker limits, named clients and their tracing,
 * cache eviction and the namespace-ignoring XML reader. Parallel test runs are disabled for the
 * assembly, so tests touching shared static state such as Trace.Listeners never overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Logik.Import.Xml.TextReaders;
using Logik.Web.REST;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logik.Tests
{
	/// <summary>
	/// An HTTP server on 127.0.0.1 that answers every request with the handler.
	/// </summary>
	internal sealed class TestServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		public readonly string Url;

		public TestServer(Func<HttpListenerRequest, string, (int Status, string Antwort)> Handler)
		{
			// Binding to port 0 makes the operating system pick a free port; the listener is
			// stopped again so HttpListener can register a prefix on that port.
			var Port = new TcpListener(IPAddress.Loopback, 0);
			Port.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)Port.LocalEndpoint).Port + "/";
			Port.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			// Requests are served one at a time on a pool thread until GetContext throws, which
			// happens once Dispose closes the listener.
			Task.Run(() =>
			{
				while (true)
				{
					HttpListenerContext Kontext;
					try { Kontext = listener.GetContext(); } catch (Exception) { return; }
					// The whole request body is read before the handler runs, so handlers can echo
					// it back.
					string Anfrage = new StreamReader(Kontext.Request.InputStream).ReadToEnd();
					var (Status, Antwort) = Handler(Kontext.Request, Anfrage);
					byte[] Bytes = Encoding.UTF8.GetBytes(Antwort);
					// The status is set before any body bytes are written, because the headers go
					// out with the first write.
					Kontext.Response.StatusCode = Status;
					Kontext.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
					Kontext.Response.Close();
				}
			});
		}

		public void Dispose() => listener.Close();
	}

	/// <summary>
	/// A REST client as a caller writes it.
	/// </summary>
	internal class TestClient : ApiBaseClient
	{
		/// <summary>
		/// The 10 ms retry delay keeps the tests that rely on retries fast.
		/// </summary>
		public TestClient(HttpClient Client) : base(Client, new FileSystem(), new RetryPolicy(TimeSpan.FromMilliseconds(10)), new CircuitBreaker(TimeSpan.FromSeconds(30)))
		{
		}
	}

	/// <summary>
	/// Lets the next Fehlschläge sends fail before they reach the network.
	/// </summary>
	internal class Störer : DelegatingHandler
	{
		/// <summary>
		/// Set by a test. Each send decrements it, so a value of 2 fails the next two sends and
		/// lets the third through.
		/// </summary>
		public int Fehlschläge;

		public Störer() : base(new HttpClientHandler())
		{
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage Anfrage, CancellationToken Token)
		{
			// The comparison uses the old value: 2 throws and leaves 1, 1 throws and leaves 0, 0
			// passes and leaves -1, after which every send passes.
			if (Fehlschläge-- > 0)
				throw new HttpRequestException("gestört");
			return await base.SendAsync(Anfrage, Token);
		}
	}

	/// <summary>
	/// Has only Name, so a JSON object carrying any other member must fail to deserialize.
	/// </summary>
	public class Dto
	{
		public string Name { get; set; }
	}

	public class RestTests
	{
		[Fact]
		public async Task GetLiefertTextUndBytes()
		{
			// The handler echoes the path, so a request for "text" returns "Hallo /text".
			using (var Server = new TestServer((Anfrage, Inhalt) => (200, "Hallo " + Anfrage.Url.AbsolutePath)))
			{
				var Client = new TestClient(HttpClientProvider.GetClient(Server.Url));
				Assert.Equal("Hallo /text", await Client.GetStringAsync(Server.Url + "text"));
				Assert.Equal(Encoding.UTF8.GetBytes("Hallo /bytes"), await Client.GetBytesAsync(Server.Url + "bytes"));
			}
		}

		[Fact]
		public async Task GetDtoArraySendetJsonHeaderUndLehntUnbekannteMemberAb()
		{
			// Any Accept header other than exactly application/json gets "falscher Header", which
			// would make the array assertion fail. The path /neu returns an object with an extra
			// member.
			using (var Server = new TestServer((Anfrage, Inhalt) => (200, Anfrage.Headers["Accept"] != "application/json" ? "falscher Header"
				: Anfrage.Url.AbsolutePath == "/neu" ? "[{\"Name\":\"a\",\"Neu\":1}]" : "[{\"Name\":\"a\"},{\"Name\":\"b\"}]")))
			{
				var Client = new TestClient(HttpClientProvider.GetClient(Server.Url));
				Dto[] Liste = await Client.GetDtoArrayAsync<Dto>(Server.Url + "liste");
				Assert.Equal(new[] { "a", "b" }, Array.ConvertAll(Liste, D => D.Name));

				// The extra member "Neu" is expected to produce a plain Exception whose message
				// starts with the failing URL.
				var Fehler = await Assert.ThrowsAsync<Exception>(() => Client.GetDtoArrayAsync<Dto>(Server.Url + "neu"));
				Assert.StartsWith("Deserialisierung fehlgeschlagen (" + Server.Url + "neu). ", Fehler.Message);
			}
		}

		[Fact]
		public async Task FehlerseitenWerfenMitIhremTitel()
		{
			// The status code is parsed from the path, so "/404" answers 404 with an HTML title
			// page.
			using (var Server = new TestServer((Anfrage, Inhalt) => (int.Parse(Anfrage.Url.AbsolutePath.Trim('/')),
				"<html><head><title>Titel " + Anfrage.Url.AbsolutePath + "</title></head></html>")))
			{
				var Client = new TestClient(HttpClientProvider.GetClient(Server.Url));
				// For 404 and 500 the exception message must be exactly the page title; for 403
				// the test only checks that the message contains the code.
				Assert.Equal("Titel /404", (await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetStringAsync(Server.Url + "404"))).Message);
				Assert.Equal("Titel /500", (await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetStringAsync(Server.Url + "500"))).Message);
				Assert.Contains("403", (await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetStringAsync(Server.Url + "403"))).Message);
			}
		}

		[Fact]
		public async Task PostDateiSendetFeldFile()
		{
			string Pfad = Path.GetTempFileName();
			File.WriteAllText(Pfad, "Dateiinhalt");
			// The handler echoes the raw multipart body so the test can inspect the part headers;
			// the pattern accepts name and filename with or without quotes.
			using (var Server = new TestServer((Anfrage, Inhalt) => (200, Inhalt)))
			{
				var Client = new TestClient(HttpClientProvider.GetClient(Server.Url));
				string Antwort = await Client.PostDateiAsync(Server.Url + "upload", Pfad, "daten.txt");
				Assert.Matches("name=\"?file\"?; filename=\"?daten.txt\"?", Antwort);
				Assert.Contains("Dateiinhalt", Antwort);
			}
			File.Delete(Pfad);
		}

		[Fact]
		public async Task PostObjektAlsJsonUndAbbruch()
		{
			using (var Server = new TestServer((Anfrage, Inhalt) => (200, Anfrage.ContentType + " " + Inhalt)))
			{
				var Störer = new Störer();
				var Client = new TestClient(new HttpClient(Störer));
				// The expected text is the content type, a space, then the serialized body.
				Assert.Equal("application/json; charset=utf-8 {\"Name\":\"x\"}", await Client.PostObjektAlsJsonAsync(Server.Url, new Dto { Name = "x" }));

				// A token that is already cancelled must abort the post.
				await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client.PostObjektAlsJsonAsync(Server.Url, new Dto(), new CancellationToken(true)));

				// The cancellation leaves the limits of the client as they were.
				Störer.Fehlschläge = 2;
				// The two injected failures must be absorbed by retries. A GET has no content type
				// and an empty body, so the echo is null + " " + "", which is " ".
				Assert.Equal(" ", await Client.GetStringAsync(Server.Url));
			}
		}

		[Fact]
		public async Task RetryPolicyWiederholtAllesAusserAbbruch()
		{
			var Richtlinie = new RetryPolicy(TimeSpan.FromMilliseconds(50));
			int Aufrufe = 0;
			var Uhr = Stopwatch.StartNew();
			// Calls 1 and 2 throw and call 3 returns 3. The two 50 ms waits between them give at
			// least 100 ms elapsed.
			Assert.Equal(3, await Richtlinie.ExecuteAsync(() => ++Aufrufe < 3 ? throw new IOException() : Task.FromResult(Aufrufe)));
			Assert.True(Uhr.ElapsedMilliseconds >= 100);

			Aufrufe = 0;
			await Assert.ThrowsAsync<IOException>(() => Richtlinie.ExecuteAsync<int>(() => { Aufrufe++; throw new IOException(); }));
			// An action that always fails runs once, then once per retry.
			Assert.Equal(Richtlinie.MaxWiederholungen + 1, Aufrufe);

			Aufrufe = 0;
			// Cancellation must not be retried, so the action runs only once.
			await Assert.ThrowsAsync<OperationCanceledException>(() => Richtlinie.ExecuteAsync<int>(() => { Aufrufe++; throw new OperationCanceledException(); }));
			Assert.Equal(1, Aufrufe);
		}

		[Fact]
		public async Task CircuitBreakerÖffnetNachMaxWiederholungenOderZeitablauf()
		{
			int Aufrufe = 0;
			// With a 30 s limit, the breaker is expected to open after MaxwiederholungenVorgabe
			// failed calls and to name the limit of 3 in its message.
			var Fehler = await Assert.ThrowsAsync<CircuitBreakerOpenException>(() => new CircuitBreaker(TimeSpan.FromSeconds(30)).ExecuteAsync<int>(() => { Aufrufe++; throw new IOException(); }));
			Assert.Equal(RetryPolicy.MaxwiederholungenVorgabe, Aufrufe);
			Assert.Contains("MaxWiederholungen (3)", Fehler.Message);

			Aufrufe = 0;
			// A 20 ms limit against a 100 ms action must open the breaker on time alone, after one
			// call.
			Fehler = await Assert.ThrowsAsync<CircuitBreakerOpenException>(() => new CircuitBreaker(TimeSpan.FromMilliseconds(20)).ExecuteAsync<int>(async () => { Aufrufe++; await Task.Delay(100); throw new IOException(); }));
			Assert.Equal(1, Aufrufe);
			Assert.Contains("Ausführungszeit", Fehler.Message);
		}

		[Fact]
		public async Task BenannterClientJeNameUndUriWirdProtokolliert()
		{
			using (var Server = new TestServer((Anfrage, Inhalt) => (200, "ok")))
			using (var Protokoll = new StringWriter())
			{
				// Captures whatever the client writes to Trace; the listener is removed before the
				// captured text is read.
				var Listener = new TextWriterTraceListener(Protokoll);
				Trace.Listeners.Add(Listener);
				// The generic overload is expected to use the type's full name as the client name.
				HttpClient Benannt = HttpClientProvider.GetNamedClient<RestTests>(Server.Url);
				Assert.Same(Benannt, HttpClientProvider.GetNamedClient(typeof(RestTests).FullName, Server.Url));
				Assert.NotSame(Benannt, HttpClientProvider.GetNamedClient("anderer", Server.Url));
				Assert.Equal(new Uri(Server.Url), Benannt.BaseAddress);

				// Two threads that ask for a new name at once get the same client.
				for (int Runde = 0; Runde < 100; Runde++)
				{
					// The barrier releases both tasks together so they race on a name not yet
					// used; LongRunning gives each task its own thread so the barrier cannot wait
					// on a busy pool. Each round uses a new name, from "gleichzeitig0" to
					// "gleichzeitig99".
					var Start = new Barrier(2);
					var Clients = await Task.WhenAll(Enumerable.Range(0, 2).Select(I => Task.Factory.StartNew(() =>
					{
						Start.SignalAndWait();
						return HttpClientProvider.GetNamedClient("gleichzeitig" + Runde, Server.Url);
					}, TaskCreationOptions.LongRunning)));
					Assert.Same(Clients[0], Clients[1]);
				}

				// The relative path is resolved against the named client's BaseAddress, and the
				// trace is expected to contain the full URL and the response content.
				Assert.Equal("ok", await new TestClient(Benannt).GetStringAsync("relativ"));
				Trace.Listeners.Remove(Listener);
				Assert.Contains(Server.Url + "relativ", Protokoll.ToString());
				Assert.Contains("Content: ok", Protokoll.ToString());
			}
		}

		[Fact]
		public void CacheVerdrängtDenAmLängstenUngenutzten()
		{
			// Capacity 2: after a and b, reading a leaves b least recently used, so adding c
			// evicts b while a and c remain.
			var Cache = new RestRequestCache(2);
			Cache.Add("a", "1");
			Cache.Add("b", "2");
			Assert.True(Cache.TryGetValue("a", out string Wert));
			Assert.Equal("1", Wert);
			Cache.Add("c", "3");
			Assert.False(Cache.TryGetValue("b", out _));
			Assert.True(Cache.TryGetValue("a", out _));
			Assert.True(Cache.TryGetValue("c", out _));
		}

		[Fact]
		public void XmlElementeWerdenNachLokalemNamenGefunden()
		{
			// One Eintrag carries a prefix namespace and one the default namespace. Asking for the
			// empty namespace must still match both, giving "eins" then "zwei".
			const string Xml = "<Wurzel xmlns=\"urn:standard\" xmlns:p=\"urn:präfix\"><p:Eintrag>eins</p:Eintrag><Eintrag>zwei</Eintrag></Wurzel>";
			using (var Reader = new NamespaceIgnoringXmlReader(new StringReader(Xml), new XmlReaderSettings()))
			{
				var Werte = new System.Collections.Generic.List<string>();
				while (Reader.Read())
					if (Reader.IsStartElement("Eintrag", ""))
						Werte.Add(Reader.ReadString());
				Assert.Equal(new[] { "eins", "zwei" }, Werte);
			}
		}
	}
}
