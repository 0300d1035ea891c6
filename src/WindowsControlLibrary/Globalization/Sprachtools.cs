namespace WindowsControlLibrary.Globalization
{
	/// <summary>
	/// The texts are written in German, their own language, and no translation table exists, so
	/// a text is only formatted with its arguments.
	/// </summary>
	public static class Sprachtools
	{
		public static string Translate(string Text, params object[] Argumente)
		{
			return string.Format(Text, Argumente);
		}
	}

	public class Sprache
	{
	}

	public class IsoCode
	{
	}
}
