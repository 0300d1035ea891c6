namespace WindowsControlLibrary.Benutzerverwaltung
{
	public class User
	{
		/// <summary>
		/// The signed-in user, null when none; set by the program.
		/// </summary>
		public static User Current { get; set; }

		public static EmailClients ExternerEMailClient { get; set; }
	}

	public enum EmailClients
	{
		Kein,
		Standard
	}
}
