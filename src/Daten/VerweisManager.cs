/*
 * Provides the abstract manager through which messages, exceptions and dialogs are routed. Each
 * constructed subclass instance stores itself in the static Instanz, overwriting any earlier one.
 * The static SendMessage and SendException helpers wrap their arguments into a ZephirMessage and
 * forward it to that instance's SendeNachricht. Since they dereference Instanz, a subclass must be
 * constructed before anything is sent. All dialog, progress and threading members are abstract and
 * left to the subclass.
 */
using System;
using System.Drawing;
using System.Threading;

using DatabaseLibrary;

using Tools;

namespace Daten
{
	/// <summary>
	/// The reference manager through which the logic reaches messages and dialogs. The newest
	/// instance registers itself as Instanz.
	/// </summary>
	public abstract class VerweisManager
	{
		/// <summary>
		/// Null until the first manager is constructed; with several managers the last constructed
		/// one wins.
		/// </summary>
		public static VerweisManager Instanz { get; private set; }

		/// <summary>
		/// The package argument is not kept by this class; the only effect here is the
		/// registration.
		/// </summary>
		protected VerweisManager(ZephirPaket CurrentZephirPaket)
		{
			Instanz = this;
		}

		/// <summary>
		/// Plain text becomes an Information message with no caption, exception or data, offering
		/// OK, and always goes to MessageOutput.EventLog.
		/// </summary>
		public static MessageOption SendMessage(string Text)
		{
			return SendMessage(new ZephirMessage(Text, null, null, null, MessageType.Information, MessageOptions.OK), MessageOutput.EventLog);
		}

		public static MessageOption SendMessage(ZephirMessage Message, MessageOutput Output)
		{
			// Throws NullReferenceException while Instanz is still null.
			return Instanz.SendeNachricht(Message, Output);
		}

		public static MessageOption SendException(Exception Ex, string Text, string Data = null, MessageOutput Output = MessageOutput.EventLog)
		{
			// The caption is the exception's type name, so an InvalidOperationException yields the
			// caption "InvalidOperationException"; Ex must not be null because GetType is called
			// on it.
			return SendMessage(new ZephirMessage(Text, Ex.GetType().Name, Ex, Data, MessageType.Error, MessageOptions.OK), Output);
		}

		/// <summary>
		/// Every static send path ends here; the subclass reads Output to pick the destinations and
		/// returns the user's answer.
		/// </summary>
		protected abstract MessageOption SendeNachricht(ZephirMessage Message, MessageOutput Output);

		public abstract SynchronizationContext MainSynchronizationContext { get; }
		public abstract bool Schnelldruck { get; set; }
		public abstract bool SchnelldruckVorschauDisabled { get; }

		public abstract void DisposeProgressbar_OBSOLETE();
		public abstract string GetBugReporterAnwendungsinformationen();
		public abstract void InvokeIfRequired(Delegate Function, bool SuspendProgressManager = false);
		public abstract void PerfLogger(object Obj, char Tag);
		public abstract void ResumeProgressbar_OBSOLETE(System.Windows.Forms.Form Parent);
		public abstract void ResumeProgressbar_OBSOLETE(System.Windows.Forms.Form Parent, string Title);
		public abstract void RunProgressManager(Action<IProgressDialog> DoWork, ProgressDialogTyp ProgressDialogTyp);
		public abstract void RunWithSemaphore(SemaphoreSlim Semaphore, Action Aktion, string Text = null);
		/// <summary>
		/// The connection values are ref parameters, so an implementation can hand corrected values
		/// back to the caller.
		/// </summary>
		public abstract bool ShowConnectionErrorDialog(Exception Ex, string Bemerkung, ref string Server, ref uint Port, ref string User, ref string Password, ref string Database, bool ServerPortEdit, bool DatabaseEdit, bool UserPasswordEdit);
		public abstract MessageResult<(bool Lösche, bool Miete)> ShowDocKopierDialog();
		public abstract string ShowFileDialog(string Title, string DefaultExt, string Filter, string FileName, string InitialDirectory);
		public abstract MessageOption ShowKeineFreieSpracheDialog(string Caption, string Nachricht);
		public abstract MessageOption ShowMandEntryQueryForm(string Text);
		public abstract bool ShowNeuerMandantDialog(string Title, ZephirAdmin.MandantEntry MeVorlage, out ZephirAdmin.MandantEntry MeNeu, out string ZephirPassword, bool AllowDefineOnImport, bool ReadOnly = false);
		public abstract MessageResult<bool> ShowNichtMehrAnzeigenDialog(string DisplayMessage, string DisplayCaption, string NotAgainDisplayText, MessageOptions MessageOptionen, bool NotAgainDefault, bool BigWindow, Point? ButtonLocation);
		public abstract string ShowPasswordEingabeDialog(string Heading);
		public abstract MessageResult<int?> ShowSprachwahlDialog(string Nachricht, ZephirDataTable ZDTSprache, WindowsControlLibrary.Globalization.Sprache Sprache, WindowsControlLibrary.Globalization.IsoCode ISOCode);
		public abstract void StartProgressbar_OBSOLETE(System.Windows.Forms.Form Parent, string Title);
		public abstract System.Windows.Forms.Form SuspendProgressbar_OBSOLETE();
	}
}
