using System;

namespace Daten
{
	public enum ZephirPaket
	{
		Admin
	}

	public enum MessageType
	{
		Information,
		Error
	}

	/// <summary>
	/// The answer a user gave to a message.
	/// </summary>
	public enum MessageOption
	{
		None
	}

	/// <summary>
	/// The answers a message offers.
	/// </summary>
	public enum MessageOptions
	{
		OK
	}

	[Flags]
	public enum MessageOutput
	{
		EventLog = 1,
		Exception = 2,
		EventLogErrorMessageBox = 4,
		EventLogErrorMessageBoxQuit = 8
	}

	public class MessageResult<T>
	{
		public MessageResult(MessageOption Option, T Ergebnis)
		{
			this.Option = Option;
			this.Ergebnis = Ergebnis;
		}

		public MessageOption Option { get; }
		public T Ergebnis { get; }
	}

	public static class ZephirAdmin
	{
		public class MandantEntry
		{
		}
	}

	public class ZephirMessage
	{
		private readonly string data;

		public ZephirMessage(string DisplayMessage, string DisplayCaption, Exception LogException, string Data, MessageType Type, MessageOptions MessageOptions)
		{
			this.DisplayMessage = DisplayMessage;
			this.DisplayCaption = DisplayCaption;
			this.LogException = LogException;
			this.Type = Type;
			data = Data;
		}

		public string DisplayMessage { get; }
		public string DisplayCaption { get; }
		public Exception LogException { get; }
		public MessageType Type { get; }

		/// <summary>
		/// The short form names type, caption, text and the exception's message; MitException
		/// adds the whole exception with its stack trace, MitData the data.
		/// </summary>
		public string ToString(bool MitException, bool MitData)
		{
			string Text = Type + ": " + DisplayCaption + ": " + DisplayMessage;
			if (LogException != null)
				Text += Environment.NewLine + (MitException ? LogException.ToString() : LogException.Message);
			if (MitData && data != null)
				Text += Environment.NewLine + data;
			return Text;
		}
	}
}
