using System;
using System.Diagnostics;

using Daten;

using MySqlConnector;

namespace DatabaseLibrary.Misc
{
	/// <summary>
	/// Writes messages to the database log (schema in LogHelper.sql) or to the event log.
	/// </summary>
	public static class LogHelper
	{
		/// <summary>
		/// Connection string of the MariaDB database that holds the log table; set by the program.
		/// </summary>
		public static string ConnectionString { get; set; }

		public const string EventLogQuelle = "Logik";

		/// <summary>
		/// False when no connection string is set or the insert fails.
		/// </summary>
		public static bool AddDatabaseLog(ZephirMessage Message)
		{
			if (string.IsNullOrEmpty(ConnectionString))
				return false;

			try
			{
				using (var Verbindung = new MySqlConnection(ConnectionString))
				using (var Befehl = new MySqlCommand("INSERT INTO Log (Zeitpunkt, Typ, Titel, Text) VALUES (@Zeitpunkt, @Typ, @Titel, @Text)", Verbindung))
				{
					Befehl.Parameters.AddWithValue("@Zeitpunkt", DateTime.Now);
					Befehl.Parameters.AddWithValue("@Typ", Message.Type.ToString());
					Befehl.Parameters.AddWithValue("@Titel", Message.DisplayCaption);
					Befehl.Parameters.AddWithValue("@Text", Message.DisplayMessage);
					Verbindung.Open();
					Befehl.ExecuteNonQuery();
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Details adds the exception with its stack trace and the data to the entry.
		/// </summary>
		public static void AddWindowsEvent(ZephirMessage Message, bool Details)
		{
			if (!EventLog.SourceExists(EventLogQuelle))
				EventLog.CreateEventSource(EventLogQuelle, "Application");

			EventLog.WriteEntry(EventLogQuelle, Message.ToString(Details, Details),
				Message.Type == MessageType.Error ? EventLogEntryType.Error : EventLogEntryType.Information);
		}
	}
}
