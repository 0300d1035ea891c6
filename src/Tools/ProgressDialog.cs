namespace Tools
{
	public interface IProgressDialog
	{
	}

	/// <summary>
	/// A progress dialog that shows nothing, for work that runs without a UI.
	/// </summary>
	public class ProgressDialogNone : IProgressDialog
	{
		public static ProgressDialogNone Instanz { get; } = new ProgressDialogNone();

		private ProgressDialogNone()
		{
		}
	}

	public enum ProgressDialogTyp
	{
		Standard
	}
}
