using System;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;

using Daten;

namespace WindowsControlLibrary.BugReporterDialoge
{
	public enum ReportTyp
	{
		Exception
	}

	public class BugReporter
	{
		private readonly ZephirMessage nachricht;

		public BugReporter(ReportTyp Typ, ZephirMessage Nachricht)
		{
			nachricht = Nachricht;
		}

		public string KurzBeschreibung { get; set; }

		/// <summary>
		/// Short description, the message with its exception, stack trace and data, and the
		/// application's information.
		/// </summary>
		public string GetBody()
		{
			return KurzBeschreibung + Environment.NewLine + Environment.NewLine + nachricht.ToString(true, true)
				+ Environment.NewLine + Environment.NewLine + VerweisManager.Instanz.GetBugReporterAnwendungsinformationen();
		}
	}

	public static class BugSender
	{
		/// <summary>
		/// Key of the appSettings entry that names the report's recipient.
		/// </summary>
		public const string EmpfängerEinstellung = "BugReportEmpfaenger";

		/// <summary>
		/// Sends the report by SMTP; server and sender come from system.net/mailSettings/smtp.
		/// </summary>
		public static void Senden(BugReporter Report)
		{
			var Einstellungen = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");

			using (var Client = new SmtpClient())
			using (var Mail = new MailMessage(Einstellungen.From, ConfigurationManager.AppSettings[EmpfängerEinstellung]))
			{
				Mail.Subject = Report.KurzBeschreibung;
				Mail.Body = Report.GetBody();
				Client.Send(Mail);
			}
		}
	}
}
