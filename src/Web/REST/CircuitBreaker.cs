/*
 * Runs an asynchronous action again at once, with no delay, after each failure. It stops by
 * throwing CircuitBreakerOpenException when the failures reach MaxWiederholungen, or when more
 * than the reset timeout passes between the start or the last failure and the next failure.
 * Cancellation passes through unchanged, and a thread abort becomes OperationCanceledException;
 * neither counts as a failure.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

using WindowsControlLibrary.Globalization;

namespace Logik.Web.REST
{
	public class CircuitBreaker
	{
		private readonly TimeSpan resetTimeout;

		public CircuitBreaker(TimeSpan ResetTimeout)
		{
			// Copies the shared default at construction, so later changes to
			// RetryPolicy.MaxwiederholungenVorgabe do not reach this instance.
			MaxWiederholungen = RetryPolicy.MaxwiederholungenVorgabe;
			resetTimeout = ResetTimeout;
		}

		public int MaxWiederholungen { get; set; }
		
		public async Task<T> ExecuteAsync<T>(Func<Task<T>> Action)
		{
			int AnzahlFehlversuche = 0;
			DateTimeOffset ZeitpunktLetzterFehlversuch = DateTimeOffset.UtcNow;

			while (true)
			{
				try
				{
					return await Action();
				}
				catch(OperationCanceledException e)
			    {
					ExceptionDispatchInfo.Capture(e).Throw();
					continue;
			    }
				catch (System.Threading.ThreadAbortException e)
				{
					throw new OperationCanceledException(e.Message, e);
				}
				catch (Exception)
				{
					string HinweisVerbindungsverlust = Sprachtools.Translate("Die Verbindung zu Ihrem DMS - Server konnte nicht automatisch wiederhergestellt werden.") + "\n\n";

					if (DateTimeOffset.UtcNow - ZeitpunktLetzterFehlversuch > resetTimeout)
					{
						throw new CircuitBreakerOpenException(HinweisVerbindungsverlust + Sprachtools.Translate("Ausführungszeit für die Aktion darf nicht {0} überschreiten.", resetTimeout));
					}

					AnzahlFehlversuche++;

					ZeitpunktLetzterFehlversuch = DateTimeOffset.UtcNow;
					
					// With MaxWiederholungen at 3, the third failure raises the count to 3 and
					// throws, so the action runs at most three times; a value of 0 or 1 stops
					// after the first failure.
					if (AnzahlFehlversuche >= MaxWiederholungen)
					{
						throw new CircuitBreakerOpenException(HinweisVerbindungsverlust + Sprachtools.Translate("Anzahl der Wiederholungen darf nicht {0} ({1}) überschreiten.", nameof(MaxWiederholungen), MaxWiederholungen));
					}
				}
			}
		}
	}

	public class CircuitBreakerOpenException : Exception
	{
		public CircuitBreakerOpenException()
		{
			
		}

		public CircuitBreakerOpenException(string Nachricht) : base(Nachricht)
		{
			
		}
	}
}
