/*
 * Tests how LogVerweisManager routes messages: console text, a row in the database log, the event
 * log as fallback, a bug-report mail through a local SMTP stub, and UI hooks that run without a
 * UI. The static constructor points Mono's event log at a unique temp folder, which Ereignisse
 * reads back. Each test instance redirects Console.Out to a StringWriter and on Dispose restores
 * it and clears LogHelper.ConnectionString, because xUnit creates a new instance for each test.
 * Every test constructs its own manager first, since the static send methods use the newest
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using DatabaseLibrary.Misc;

using Daten;

using MySqlConnector;

using Tools;

using WindowsControlLibrary.Benutzerverwaltung;

using Xunit;

namespace Logik.Tests
{
	/// <summary>
	/// An SMTP server on the port of App.config that keeps each mail's data.
	/// </summary>
	internal sealed class SmtpEmpfänger : IDisposable
	{
		/// <summary>
		/// Fixed loopback port; it must match the port configured for the SMTP client that sends
		/// reports.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25250);
		public readonly List<string> Mails = new List<string>();

		public SmtpEmpfänger()
		{
			listener.Start();
			Task.Run(() =>
			{
				while (true)
				{
					TcpClient Verbindung;
					try { Verbindung = listener.AcceptTcpClient(); } catch (Exception) { return; }
					using (Verbindung)
					using (var Leser = new StreamReader(Verbindung.GetStream()))
					using (var Schreiber = new StreamWriter(Verbindung.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
					{
						Schreiber.WriteLine("220 bereit");
						var Daten = new StringBuilder();
						bool InDaten = false;
						string Zeile;
						// Speaks just enough SMTP. Each command gets 250 except DATA, which gets
						// 354; the lines after it are collected until a lone ".", which stores the
						// mail and is answered 250. For example "DATA", "Subject: x", "." stores
						// one mail holding "Subject: x".
						while ((Zeile = Leser.ReadLine()) != null && !Zeile.StartsWith("QUIT"))
						{
							if (InDaten && Zeile != ".")
							{
								Daten.AppendLine(Zeile);
								continue;
							}
							if (InDaten)
								Mails.Add(Daten.ToString());
							InDaten = Zeile.StartsWith("DATA");
							Schreiber.WriteLine(InDaten ? "354 weiter" : "250 ok");
						}
						// QUIT or a closed connection ends the session; the outer loop then
						// accepts the next client until Dispose stops the listener.
						Schreiber.WriteLine("221 ende");
					}
				}
			});
		}

		public void Dispose() => listener.Stop();
	}

	public class VerweisManagerTests : IDisposable
	{
		private const string Verbindung = "Server=localhost;Database=logik;User ID=logik;Password=logik";
		/// <summary>
		/// The GUID keeps the event folders of different runs apart.
		/// </summary>
		private static readonly string ereignisOrdner = Path.Combine(Path.GetTempPath(), "logik-ereignisse-" + Guid.NewGuid());
		private readonly TextWriter konsole = Console.Out;
		private readonly StringWriter ausgabe = new StringWriter();

		static VerweisManagerTests()
		{
			// Mono's local event log writes entries as files under the given folder, which is what
			// lets Ereignisse read them back.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + ereignisOrdner);
		}

		public VerweisManagerTests()
		{
			Console.SetOut(ausgabe);
		}

		public void Dispose()
		{
			Console.SetOut(konsole);
			LogHelper.ConnectionString = null;
		}

		/// <summary>
		/// Empty while the folder does not exist, that is before any event has been written.
		/// </summary>
		private static string Ereignisse() => !Directory.Exists(ereignisOrdner) ? ""
			: string.Join("\n", Directory.GetFiles(ereignisOrdner, "*", SearchOption.AllDirectories).Select(File.ReadAllText));

		/// <summary>
		/// Throwing and catching gives the exception a stack trace that names Geworfen, which tests
		/// look for in the event log and the mail.
		/// </summary>
		private static Exception Geworfen()
		{
			try
			{
				throw new InvalidOperationException("Absturz beim Import");
			}
			catch (Exception e)
			{
				return e;
			}
		}

		[Fact]
		public void KonsoleZeigtInformationAlsTextUndFehlerInKurzform()
		{
			new LogVerweisManager(ZephirPaket.Admin, true);
			Logik.VerweisManager.SendMessage("Hallo Konsole");
			Logik.VerweisManager.SendException(new Exception("Kaputt"), "Es ging schief");
			// The information is printed as bare text, and the error in the short form of
			// ZephirMessage.ToString: type, caption (the exception type name), text, then the
			// exception message on its own line.
			Assert.Equal("Hallo Konsole" + Environment.NewLine + "Error: Exception: Es ging schief" + Environment.NewLine + "Kaputt" + Environment.NewLine, ausgabe.ToString());
		}

		[Fact]
		public void NachrichtWirdZeileDerLogTabelle()
		{
			new LogVerweisManager(ZephirPaket.Admin);
			LogHelper.ConnectionString = Verbindung;
			string Text = "Datenbank " + Guid.NewGuid();
			// With a connection string set, the message is expected as exactly one Log row and not
			// in the event log.
			Logik.VerweisManager.SendMessage(new ZephirMessage(Text, "Titel", null, null, MessageType.Information, MessageOptions.OK), MessageOutput.EventLog);

			using (var Db = new MySqlConnection(Verbindung))
			using (var Befehl = new MySqlCommand("SELECT Typ, Titel FROM Log WHERE Text = @Text", Db))
			{
				Befehl.Parameters.AddWithValue("@Text", Text);
				Db.Open();
				using (var Zeilen = Befehl.ExecuteReader())
				{
					Assert.True(Zeilen.Read());
					Assert.Equal("Information Titel", Zeilen.GetString(0) + " " + Zeilen.GetString(1));
					Assert.False(Zeilen.Read());
				}
			}
			Assert.DoesNotContain(Text, Ereignisse());
		}

		[Fact]
		public void OhneDatenbankGehtNachrichtInsEreignisprotokoll()
		{
			new LogVerweisManager(ZephirPaket.Admin);
			// Null means no database, and the second connection string is one whose insert the
			// test expects to fail. In both cases the exception must reach the event log together
			// with its data and stack trace.
			foreach (string Verbindungstext in new[] { null, "Server=localhost;Port=1;Database=logik;User ID=logik;Password=logik" })
			{
				LogHelper.ConnectionString = Verbindungstext;
				string Text = "Ereignis " + Guid.NewGuid();
				Logik.VerweisManager.SendException(Geworfen(), Text, "Zusatzdaten");
				Assert.Contains(Text, Ereignisse());
			}
			Assert.Contains("Zusatzdaten", Ereignisse());
			Assert.Contains(nameof(Geworfen), Ereignisse());
		}

		[Fact]
		public void FehlerboxSendetHöchstensAlle12StundenEinenBugReport()
		{
			new LogVerweisManager(ZephirPaket.Admin);
			// A signed-in user and an external mail client are set up for the reporting path.
			User.Current = new User();
			User.ExternerEMailClient = EmailClients.Standard;
			using (var Smtp = new SmtpEmpfänger())
			{
				Logik.VerweisManager.SendMessage(new ZephirMessage("Import abgebrochen", "Import", Geworfen(), null, MessageType.Error, MessageOptions.OK), MessageOutput.EventLogErrorMessageBox);
				// One mail whose subject is the exception message and which carries the text and
				// stack trace; the mail client setting is expected to be reset to Kein.
				Assert.Single(Smtp.Mails);
				Assert.Contains("Subject: Absturz beim Import", Smtp.Mails[0]);
				Assert.Contains("Import abgebrochen", Smtp.Mails[0]);
				Assert.Contains(nameof(Geworfen), Smtp.Mails[0]);
				Assert.Equal(EmailClients.Kein, User.ExternerEMailClient);

				// A second error within 12 hours must send no mail; the event log records the
				// refusal and the report text instead.
				Logik.VerweisManager.SendMessage(new ZephirMessage("Zweiter Fehler", "Import", null, null, MessageType.Error, MessageOptions.OK), MessageOutput.EventLogErrorMessageBox);
				Assert.Single(Smtp.Mails);
				Assert.Contains("Senden des Bug-Reports fehlgeschlagen: Ein Bug-Report wurde bereits in den letzten 12 h gesendet.", Ereignisse());
				Assert.Contains("Report:" + Environment.NewLine + "Import" + Environment.NewLine, Ereignisse());
			}
			// Cleared so later tests see no signed-in user.
			User.Current = null;
		}

		[Fact]
		public void UiHooksLaufenOhneOberfläche()
		{
			var Manager = new LogVerweisManager(ZephirPaket.Admin);
			int Ergebnis = 0;
			// The delegate is expected to run synchronously on the calling thread.
			Manager.InvokeIfRequired(new Action(() => Ergebnis = 42));
			Assert.Equal(42, Ergebnis);

			IProgressDialog Dialog = null;
			Manager.RunProgressManager(D => Dialog = D, ProgressDialogTyp.Standard);
			Assert.Same(ProgressDialogNone.Instanz, Dialog);

			var Semaphore = new SemaphoreSlim(1);
			bool Gelaufen = false;
			// Gelaufen is true only if the semaphore was held while the action ran; a count of 1
			// afterwards shows it was released.
			Manager.RunWithSemaphore(Semaphore, () => Gelaufen = Semaphore.CurrentCount == 0);
			Assert.True(Gelaufen);
			Assert.Equal(1, Semaphore.CurrentCount);

			Assert.Equal(MessageOption.None, Manager.ShowKeineFreieSpracheDialog("Sprache", "keine frei"));
			Assert.False(Manager.ShowDocKopierDialog().Ergebnis.Lösche);

			string Server = "db.local", Benutzer = "u", Passwort = "p", Datenbank = "mandant";
			uint Port = 3306;
			// Expected to throw, naming the database, server and port taken from the ref
			// arguments.
			var Fehler = Assert.Throws<NotImplementedException>(() => Manager.ShowConnectionErrorDialog(new Exception(), "", ref Server, ref Port, ref Benutzer, ref Passwort, ref Datenbank, true, true, true));
			Assert.StartsWith("Verbindungsdaten für 'mandant@db.local:3306' invalid.", Fehler.Message);
			Assert.Contains("Passwort invalid", Assert.Throws<NotImplementedException>(() => Manager.ShowPasswordEingabeDialog("Passwort")).Message);
		}

		[Fact]
		public void ManagerRegistriertSichAlsInstanz()
		{
			var Manager = new LogVerweisManager(ZephirPaket.Admin, true);
			// The constructor alone must make the manager the static instance.
			Assert.Same(Manager, Logik.VerweisManager.Instanz);
		}
	}
}
