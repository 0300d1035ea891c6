/*
 * Provides a VerweisManager for runs without a user interface. Dialogs return fixed neutral
 * results or throw NotImplementedException, progress and UI-thread helpers run work directly on
 * the calling thread, and messages go to the console, the database log or the Windows event log.
 * Messages meant for an error box are logged to the event log and sent as a bug report at most
 * once per 12 hours per instance, and the quitting variant then ends the process. The abstract
 * VerweisManager adds two dialogs to the base manager and exposes the base singleton cast to its
 * own type.
 */
using System;
using System.Drawing;
using System.Threading;

using DatabaseLibrary;
using DatabaseLibrary.Misc;

using Daten;

using Tools;

using WindowsControlLibrary.Benutzerverwaltung;
using WindowsControlLibrary.BugReporterDialoge;
using WindowsControlLibrary.Globalization;

namespace Logik
{

	public class LogVerweisManager : VerweisManager
	{
		private readonly bool defaultMessageToConsole;
		/// <summary>
		/// DateTime.MinValue lets the first bug report pass the 12-hour check; the field is set
		/// only after a send succeeds.
		/// </summary>
		private DateTime lastBugReport = DateTime.MinValue;

		public LogVerweisManager(ZephirPaket CurrentZephirPaket, bool DefaultMessageToConsole = false) : base(CurrentZephirPaket)
		{
			defaultMessageToConsole = DefaultMessageToConsole;
		}

		public override SynchronizationContext MainSynchronizationContext { get { return null; } }
		public override bool Schnelldruck { get => false; set { } }
		public override bool SchnelldruckVorschauDisabled => false;

		public override void DisposeProgressbar_OBSOLETE() { }

		public override string GetBugReporterAnwendungsinformationen() => string.Empty;

		/// <summary>
		/// Runs the delegate at once on the calling thread without marshalling; the
		/// SuspendProgressManager flag is ignored, and exceptions arrive wrapped in
		/// TargetInvocationException from DynamicInvoke.
		/// </summary>
		public override void InvokeIfRequired(Delegate Function, bool SuspendProgressManager = false)
		{
			Function
			.DynamicInvoke();
		}

		public override void PerfLogger(object Obj, char Tag) { }

		public override void ResumeProgressbar_OBSOLETE(System.Windows.Forms.Form Parent) { }

		public override void ResumeProgressbar_OBSOLETE(System.Windows.Forms.Form Parent, string Title) { }

		public override void RunProgressManager(Action<IProgressDialog> DoWork, ProgressDialogTyp ProgressDialogTyp)
		{
			// Runs the work synchronously with ProgressDialogNone.Instanz; the dialog type is
			// ignored.
			DoWork(ProgressDialogNone.Instanz);
		}

		/// <summary>
		/// Runs the action while holding the semaphore; the Text argument is ignored.
		/// </summary>
		public override void RunWithSemaphore(SemaphoreSlim Semaphore, Action Aktion, string Text = null)
		{
			try
			{
				Semaphore.Wait();
				Aktion();
			}
			finally
			{
				Semaphore.Release();
			}
		}

		protected override MessageOption SendeNachricht(ZephirMessage Message, MessageOutput Output)
		{
			if (Output == MessageOutput.EventLogErrorMessageBox || Output == MessageOutput.EventLogErrorMessageBoxQuit)
			{
				VerweisManager.SendMessage("Message für Output " + Output + " wird gesendet...");
				VerweisManager.SendMessage(Message, MessageOutput.EventLog);

				// The short description is the exception message, or the caption when there is no
				// exception, with " (Dienst beendet)" added for the quitting output.
				BugReporter Report = new BugReporter(ReportTyp.Exception, Message)
				{
					KurzBeschreibung = (Message.LogException?.Message ?? Message.DisplayCaption) + (Output == MessageOutput.EventLogErrorMessageBoxQuit ? " (Dienst beendet)" : null)
				};
				try
				{
					// A report within 12 hours of the last successful one is stopped by a throw,
					// so it lands in the catch below and is logged with its full body instead of
					// being sent.
					if (DateTime.Now - lastBugReport < TimeSpan.FromHours(12))
					{
						throw new Exception(@"Ein Bug-Report wurde bereits in den letzten 12 h gesendet.");
					}

					// The user's external mail client setting is switched to Kein before sending
					// and is not restored afterwards.
					if (User.Current != null && User.ExternerEMailClient != EmailClients.Kein)
					{
						User.ExternerEMailClient = EmailClients.Kein;
					}

					BugSender.Senden(Report);

					lastBugReport = DateTime.Now;
				}
				catch (Exception e)
				{
					Daten.VerweisManager.SendException(e, "Senden des Bug-Reports fehlgeschlagen: " + e.Message, Data:
						@"Report:" + Environment.NewLine + Report.GetBody(), Output: MessageOutput.EventLog | MessageOutput.Exception);
				}

				// Only the quitting output ends the process, with exit code 1, after the report
				// attempt and whether or not the report was sent.
				if (Output == MessageOutput.EventLogErrorMessageBoxQuit)
				{
					VerweisManager.SendMessage("Environment wird beendet...");
					Environment.Exit(1);
					VerweisManager.SendMessage("Environment.Exit wurde ausgeführt");

					throw new Exception("Environment.Exit wurde ausgeführt aufgrund: " + Message.DisplayMessage);
				}
			}
			else if (defaultMessageToConsole)
			{
				// Information messages show only their text; messages of other types are written
				// through ToString(false, false).
				if (Message.Type == MessageType.Information)
				{
					Console.WriteLine(Message.DisplayMessage);
				}
				else
				{
					Console.WriteLine(Message.ToString(false, false));
				}
			}
			else if (!LogHelper.AddDatabaseLog(Message))
			{
				// Falls back to the Windows event log only when AddDatabaseLog reports false.
				LogHelper.AddWindowsEvent(Message, true);
			}
			// Every path that returns yields MessageOption.None.
			return MessageOption.None;
		}

		/// <summary>
		/// Never returns: the ref connection values stay unchanged, and the exception message names
		/// the database, server and port to be set up in the Forms application.
		/// </summary>
		public override bool ShowConnectionErrorDialog(System.Exception Ex, string Bemerkung, ref string Server, ref uint Port, ref string User, ref string Password, ref string Database, bool ServerPortEdit, bool DatabaseEdit, bool UserPasswordEdit)
		{
			throw new NotImplementedException($"Verbindungsdaten für '{Database}@{Server}:{Port}' invalid. Falls " +
			                                  "dieser Fehler über die Konsolenanwendung von" + $" {ZephirPaket.Admin} auftritt, muss " +
			                                  $"zuerst {ZephirPaket.Admin} über die Forms-Anwendung gestartet werden und dem Mandanten die Verbindungsdaten hinterlegt werden.");
		}
		public override MessageResult<(bool Lösche, bool Miete)> ShowDocKopierDialog()
		{
			return new MessageResult<(bool Lösche, bool Miete)>(MessageOption.None, (false, false));
		}

		public override string ShowFileDialog(string Title, string DefaultExt, string Filter, string FileName, string InitialDirectory)
		{
			throw new NotImplementedException();
		}

		public override MessageOption ShowKeineFreieSpracheDialog(string Caption, string Nachricht)
		{
			return MessageOption.None;
		}

		public override MessageOption ShowMandEntryQueryForm(string Text)
		{
			throw new NotImplementedException();
		}
		public override bool ShowNeuerMandantDialog(string Title, ZephirAdmin.MandantEntry MeVorlage, out ZephirAdmin.MandantEntry MeNeu,
			out string ZephirPassword, bool AllowDefineOnImport, bool ReadOnly = false)
		{
			throw new NotImplementedException();
		}

		public override bool ShowNewsDialog(Version CurrentHauptversion, bool AllowAbbrechen)
		{
			throw new NotImplementedException();
		}

		public override bool ShowHandbücherecoDMS(bool AllowAbbrechen)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Logs the message to the event log as information instead of showing it, and returns the
		/// option from that send with the don't-show-again choice always false.
		/// </summary>
		public override MessageResult<bool> ShowNichtMehrAnzeigenDialog(string DisplayMessage, string DisplayCaption,
			string NotAgainDisplayText, MessageOptions MessageOptionen, bool NotAgainDefault, bool BigWindow, Point? ButtonLocation)
		{
			return new MessageResult<bool>(
				Daten.VerweisManager.SendMessage(new ZephirMessage(DisplayMessage, DisplayCaption, null, null,
					MessageType.Information, MessageOptionen), MessageOutput.EventLog), false);
		}

		public override string ShowPasswordEingabeDialog(string Heading)
		{
			throw new NotImplementedException($"Passwort invalid. Falls dieser Fehler über die Konsolenanwendung von " +
			                                  $"{ZephirPaket.Admin} auftritt," + $" muss zuerst {ZephirPaket.Admin} über die " +
			                                  $"Forms-Anwendung gestartet werden um dort das Passwort zu hinterlegen.");
		}

		public override MessageResult<int?> ShowSprachwahlDialog(string Nachricht, ZephirDataTable ZDTSprache,
			WindowsControlLibrary.Globalization.Sprache Sprache, IsoCode ISOCode)
		{
			return new MessageResult<int?>(MessageOption.None, null);
		}

		public override void StartProgressbar_OBSOLETE(System.Windows.Forms.Form Parent, string Title) { }

		public override System.Windows.Forms.Form SuspendProgressbar_OBSOLETE() => null;
	}

	public abstract class VerweisManager : Daten.VerweisManager
	{
		/// <summary>
		/// Declared here rather than in the base manager; LogVerweisManager throws
		/// NotImplementedException for both.
		/// </summary>
		public abstract bool ShowNewsDialog(Version CurrentHauptversion, bool AllowAbbrechen = false);

		public abstract bool ShowHandbücherecoDMS(bool AllowAbbrechen = false);

		public VerweisManager(ZephirPaket CurrentZephirPaket) : base(CurrentZephirPaket)
		{

		}

		/// <summary>
		/// Casts the base singleton to this type; the cast throws InvalidCastException when the
		/// base instance is of another type, and a null instance stays null.
		/// </summary>
		public static new VerweisManager Instanz => (VerweisManager)Daten.VerweisManager.Instanz;
	}
}
