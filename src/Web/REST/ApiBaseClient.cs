/*
 * Base for REST clients that send GET and POST requests through a retry policy that wraps a
 * circuit breaker that wraps the HttpClient. The typed helpers (bytes, stream, string, JSON DTO,
 * file upload, JSON post) go through Get or Post and then through AntwortAuswerten, and read the
 * body only after that check. AntwortAuswerten turns 404 and 500 responses into
 * HttpRequestException with the HTML page title as message, and leaves other failures to
 * EnsureSuccessStatusCode. Only exceptions thrown while sending lead to retries; an error status
 * comes back as a normal response and is checked once, afterwards. PostDateiAsync also resets the
 * retry limits of both policy objects after a successful upload.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using WindowsControlLibrary.Globalization;
using System.IO.Abstractions;

namespace Logik.Web.REST
{
	public abstract class ApiBaseClient
	{
		protected readonly RetryPolicy wiederversuchRichtlinie;
		protected readonly CircuitBreaker kreisBrecher;
		protected readonly HttpClient httpClient;
		/// <summary>
		/// Used only for reading DTOs: with MissingMemberHandling.Error, a JSON property that has
		/// no matching member in the target type makes deserialization fail.
		/// </summary>
		protected readonly JsonSerializerSettings jsonSerialisierungKonfig;
		protected readonly IFileSystem dateiSystem;
		/// <summary>
		/// Character encoding of the body built by PostObjektAlsJsonAsync; it does not affect how
		/// responses are read.
		/// </summary>
		public Encoding Encoding { get; set; } = Encoding.UTF8;

		public ApiBaseClient(HttpClient HttpClient, IFileSystem DateiSystem, RetryPolicy WiederversuchRichtlinie, CircuitBreaker KreisBrecher)
		{
			httpClient = HttpClient;
			dateiSystem = DateiSystem;
			wiederversuchRichtlinie = WiederversuchRichtlinie;
			kreisBrecher = KreisBrecher;
			jsonSerialisierungKonfig = new JsonSerializerSettings
			{
				MissingMemberHandling = MissingMemberHandling.Error
			};
		}

		/// <summary>
		/// Does nothing for a null response. For 404 and 500 it blocks while reading the body and
		/// uses the text between &lt;title&gt; and &lt;/title&gt; as the exception message, or the
		/// whole body if either tag is missing; 7 is the length of "&lt;title&gt;". Example:
		/// "&lt;html&gt;&lt;title&gt;Not Found&lt;/title&gt;" gives a start of 6 and an end of 22,
		/// so Substring(13, 9) yields "Not Found".
		/// </summary>
		protected void AntwortAuswerten(HttpResponseMessage Antwort)
		{
		  if (Antwort != null)
		  {
			if( Antwort.StatusCode == HttpStatusCode.NotFound)
			{
			   string MessageContent = Antwort.Content.ReadAsStringAsync().Result;
			   int TitleIndexStart = MessageContent.IndexOf("<title>");
			   int TitleIndexEnd = MessageContent.IndexOf("</title>");
			   if (TitleIndexStart >= 0 && TitleIndexEnd >= 0)
				  MessageContent = MessageContent.Substring(TitleIndexStart+7, TitleIndexEnd - TitleIndexStart - 7);
			   throw new HttpRequestException(MessageContent);
			}
			if (Antwort.StatusCode == HttpStatusCode.InternalServerError)
			{
			   string MessageContent = Antwort.Content.ReadAsStringAsync().Result;
			   int TitleIndexStart = MessageContent.IndexOf("<title>");
			   int TitleIndexEnd = MessageContent.IndexOf("</title>");
			   if (TitleIndexStart >= 0 && TitleIndexEnd >= 0)
				  MessageContent = MessageContent.Substring(TitleIndexStart+7, TitleIndexEnd - TitleIndexStart - 7);
			   throw new HttpRequestException(MessageContent);
			}
			// Every other non-success code throws HttpRequestException here; success codes pass
			// through.
			Antwort.EnsureSuccessStatusCode();
		  }
		}

		public async Task<HttpResponseMessage> Get(string URL, bool HinzufügeJsonHeader = false)
		{
			// The request message is built inside the innermost lambda because an
			// HttpRequestMessage can be sent only once, so each attempt needs its own. With the
			// default limit of 3, the circuit breaker tries up to 3 times per retry-policy attempt
			// and the retry policy makes up to 4 attempts, so one call can send up to 12 requests.
			return await wiederversuchRichtlinie.ExecuteAsync(() =>
			{
				return kreisBrecher.ExecuteAsync(async () =>
				{
					HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, URL);

					if (HinzufügeJsonHeader)
						httpRequest.Headers.Add("Accept", "application/json");

					return await httpClient.SendAsync(httpRequest);
				});
			});
		}

		public async Task<byte[]> GetBytesAsync(string URL)
		{
			var response = await Get(URL);

			AntwortAuswerten(response);

			return await response.Content.ReadAsByteArrayAsync();
		}

		public async Task<T[]> GetDtoArrayAsync<T>(string URL)
		{
			return await GetDtoAsync<T[]>(URL);
		}

		/// <summary>
		/// Asks for JSON through the Accept header; any deserialization error is rethrown with the
		/// URL added and the original error as inner exception.
		/// </summary>
		public async Task<T> GetDtoAsync<T>(string URL)
		{
			string ResponseString = await GetStringAsync(URL, true);

			try
			{
				return JsonConvert.DeserializeObject<T>(ResponseString, jsonSerialisierungKonfig);
			}
			catch (Exception e)
			{
				throw new Exception(Sprachtools.Translate("Deserialisierung fehlgeschlagen ({0}). {1}", URL, e.Message), e);
			}
		}

		public async Task<Stream> GetStreamAsync(string URL)
		{
			var response = await Get(URL);

			AntwortAuswerten(response);

			return await response.Content.ReadAsStreamAsync();
		}

		public async Task<string> GetStringAsync(string URL, bool HinzufügeJsonHeader = false)
		{
			var response = await Get(URL, HinzufügeJsonHeader);

			AntwortAuswerten(response);

			return await response.Content.ReadAsStringAsync();
		}

		public async Task<HttpResponseMessage> Post(string URL, HttpContent Inhalt, System.Threading.CancellationToken AbbruchToken = default(System.Threading.CancellationToken), bool Kreisbrecher = true)
		{
			// Belongs to this call and is shared by all of its attempts: once a cancellation has
			// been seen, a later failure in the general catch is reported as
			// OperationCanceledException.
			bool abbruch = false;

			return await wiederversuchRichtlinie.ExecuteAsync(() =>
			{
				return kreisBrecher.ExecuteAsync(async () =>
				{
					try
					{
						// HttpClient disposes the content that it sends, so each attempt sends its own
						// copy of the buffered body.
						var kopie = new ByteArrayContent(await Inhalt.ReadAsByteArrayAsync());
						// Copying the content headers with TryAddWithoutValidation carries
						// Content-Type, including a multipart boundary, over to the copy
						// unchanged.
						foreach (var kopf in Inhalt.Headers)
							kopie.Headers.TryAddWithoutValidation(kopf.Key, kopf.Value);
						return await httpClient.PostAsync(URL, kopie, AbbruchToken);
					}
					catch (System.Threading.ThreadAbortException e)
					{
						abbruch = true;
						throw new OperationCanceledException(Sprachtools.Translate("Fehler beim Senden der Anfrage an {0}. {1}", URL, e.Message), e);
					}
					catch (OperationCanceledException e)
					{
						// Cancellation is wrapped with the URL but stays an
						// OperationCanceledException, which both the circuit breaker and the retry
						// policy rethrow without another attempt.
						abbruch = true;
						throw new OperationCanceledException(Sprachtools.Translate("Fehler beim Senden der Anfrage an {0}. {1}", URL, e.Message), e);
					}
					catch (Exception e)
					{
						// Other failures are wrapped in a plain Exception, which the circuit
						// breaker and the retry policy count as a failed attempt and retry.
						if (!abbruch)
						{
							throw new Exception(Sprachtools.Translate("Fehler beim Senden der Anfrage an {0}. {1}", URL, e.Message), e);
						}
						throw new OperationCanceledException(Sprachtools.Translate("Fehler beim Senden der Anfrage an {0}. {1}", URL, e.Message), e);
					}
				});
			});
		}

		public async Task<string> PostDateiAsync(string URL, string DateiPfad, string DateiName, bool Kreisbrecher = true)
		{
		  using (var formularDaten = new MultipartFormDataContent())
		  {
			// The file stream belongs to the multipart content and is disposed with it. Post
			// sends a copy of its buffered body on each attempt.
			var inhalt = new StreamContent(dateiSystem.File.OpenRead(DateiPfad));
			formularDaten.Add(inhalt, "file", DateiName);

			var response = await Post(URL, formularDaten, Kreisbrecher: Kreisbrecher);

			AntwortAuswerten(response);

			// Sets both limits back to the default when the circuit breaker's differs from it.
			// This is reached only when the Post did not throw.
			if (kreisBrecher.MaxWiederholungen != RetryPolicy.MaxwiederholungenVorgabe)
			{
			   kreisBrecher.MaxWiederholungen = RetryPolicy.MaxwiederholungenVorgabe;
			   wiederversuchRichtlinie.MaxWiederholungen = RetryPolicy.MaxwiederholungenVorgabe;
			}

			// Returns the response body as text, or null when Post returned no response.
			if (response != null)
			   return await response.Content.ReadAsStringAsync();
			else
			   return null;
		  }
		}

		public async Task<string> PostObjektAlsJsonAsync(string URL, object Objekt, System.Threading.CancellationToken Token = default)
		{
			// Serialized with Json.NET's default settings, not with jsonSerialisierungKonfig, and
			// sent with the Encoding property and the application/json media type.
			var inhalt = new StringContent(JsonConvert.SerializeObject(Objekt), Encoding, "application/json");
			var response = await Post(URL, inhalt, Token);

			AntwortAuswerten(response);

			if (response != null)
				return await response.Content.ReadAsStringAsync();

			// Reached only when Post returned null, because AntwortAuswerten ignores a null
			// response.
			throw new Exception(Sprachtools.Translate("Fehler beim Senden der Anfrage an {0}.", URL));
		}
	}
}
