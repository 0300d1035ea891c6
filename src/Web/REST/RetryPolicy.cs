/*
 * Repeats an asynchronous action after a fixed wait for as long as it fails, up to
 * MaxWiederholungen retries, and then rethrows the last failure with its original stack trace.
 * Cancellation is rethrown at once and a thread abort becomes OperationCanceledException; neither
 * is retried.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Logik.Web.REST
{
	public class RetryPolicy
	{
		//Vorgabe der Maximal-Anzahl der Wiederholungen für alle RetryPolicys und CircuitBreakers
		public static int MaxwiederholungenVorgabe = 3;

		public RetryPolicy(TimeSpan AntwortIntervall)
		{
			MaxWiederholungen = Math.Max(1, MaxwiederholungenVorgabe);
			Antwortintervall = AntwortIntervall;
		}

		public TimeSpan Antwortintervall { get; private set; }

		public int MaxWiederholungen { get; set; }

		public async Task<T> ExecuteAsync<T>(Func<Task<T>> Aktion)
		{
			int Attempts = 0;

			while (true)
			{
				try
				{
					return await Aktion();
				}
				catch(System.OperationCanceledException e)
				{
					ExceptionDispatchInfo.Capture(e).Throw();
					continue;
				}
				catch (System.Threading.ThreadAbortException e)
				{
					throw new OperationCanceledException(e.Message, e);
				}
				catch (Exception e)
				{
					Attempts++;

					// With the default of 3, failures 1 to 3 each wait and retry and the fourth is
					// rethrown, so the action runs up to four times.
					if (Attempts > MaxWiederholungen)
						ExceptionDispatchInfo.Capture(e).Throw();

					await Task.Delay(Antwortintervall);

					continue;
				}
			}
		}
	}
}
