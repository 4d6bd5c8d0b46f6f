/*
 * Collects error reports, scrubs them with regex rules, queues them and posts them in batches to a
 * remote endpoint on a timer. Report applies a lifetime cap, a per-key duplicate cap and a
 * queue-length cap before it enqueues an entry. Every five seconds the timer calls Flush, which
 * dequeues up to ten entries and starts a POST without awaiting it. Every public path catches and
 * discards exceptions, so reporting never throws to the caller.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Localization;
using TorveNo.Shell.Core.Contracts;

namespace App.Configuration;

public sealed class ErrorReporter
{
	private sealed class ErrorEntry
	{
		public string Id { get; set; } = Messages.JG();
		public string Message { get; set; } = string.Empty;
		public string Source { get; init; }
		public string Details { get; init; }
		public string Application { get; set; } = string.Empty;
	}

	/// <summary>
	/// Counts queued entries for the reporter's whole lifetime and is never reset, so once 60 are
	/// queued Report returns at once.
	/// </summary>
	private const int MaxReports = 60;

	private const int MaxDuplicates = 3;

	private const int MaxQueueLength = 100;

	private const int BatchSize = 10;

	private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5.0);

	private readonly HttpClient httpClient;

	private readonly string baseUrl;

	private readonly string application;

	private readonly ConcurrentQueue<ErrorEntry> queue = new ConcurrentQueue<ErrorEntry>();

	/// <summary>
	/// Keyed by BuildKey and never cleared.
	/// </summary>
	private readonly ConcurrentDictionary<string, int> duplicateCounts = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

	private int reportedCount;

	private Timer timer;

	public ErrorReporter(HttpClient httpClient, string baseUrl, string application)
	{
		this.httpClient = httpClient;
		this.baseUrl = baseUrl.TrimEnd('/');
		this.application = application;
		timer = new Timer(OnTimer, null, FlushInterval, FlushInterval);
	}

	public void Report(string message, Exception exception = null, string source = null)
	{
		try
		{
			if (Volatile.Read(in reportedCount) >= MaxReports)
			{
				return;
			}
			string text = Sanitize(message);
			string details = ((exception == null) ? null : Sanitize(exception.ToString()));
			string key = BuildKey(text, source);
			// The count rises before the check, so the fourth identical key is dropped, and
			// rejected reports keep raising it.
			if (duplicateCounts.AddOrUpdate(key, 1, (string _, int c) => c + 1) > MaxDuplicates)
			{
				return;
			}
			// When the queue is full the report is dropped, but its duplicate count has already
			// been raised.
			if (queue.Count >= MaxQueueLength)
			{
				return;
			}
			Interlocked.Increment(ref reportedCount);
			// The message is cut to 2000 characters and the details to 8000.
			queue.Enqueue(new ErrorEntry
			{
				Id = Messages.JG(),
				Message = ((text.Length > 2000) ? text.Substring(0, 2000) : text),
				Source = source,
				Details = ((details != null && details.Length > 8000) ? details.Substring(0, 8000) : details),
				Application = application
			});
		}
		catch
		{
		}
	}

	private void OnTimer(object state)
	{
		Flush();
	}

	public void Flush()
	{
		try
		{
			if (!queue.IsEmpty)
			{
				List<ErrorEntry> list = new List<ErrorEntry>(BatchSize);
				// Stops at ten entries, so anything left waits for the next tick.
				while (list.Count < BatchSize && queue.TryDequeue(out var result))
				{
					list.Add(result);
				}
				if (list.Count != 0)
				{
					// Not awaited, so Flush returns before the POST finishes.
					SendBatchAsync(list);
				}
			}
		}
		catch
		{
		}
	}

	private async Task SendBatchAsync(List<ErrorEntry> batch)
	{
		try
		{
			using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10.0));
			await httpClient.PostAsJsonAsync(baseUrl + Messages.TM(), new ErrorBatchBody
			{
				Items = batch.Cast<object>().ToList()
			}, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch
		{
		}
	}

	internal static string Sanitize(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		// Five replacements run in order, each on the previous result.
		return Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(text, Messages.Na(), Messages.NB()), Messages.Nb(), Messages.NC()), Messages.Nc(), Messages.ND()), Messages.Nd(), Messages.NE()), Messages.Ne(), Messages.NF());
	}

	internal static string BuildKey(string message, string source)
	{
		string str = message;
		str = Regex.Replace(str, Messages.Nf(), Messages.NG());
		str = Regex.Replace(str, Messages.Ng(), Messages.NH());
		str = Regex.Replace(str, Messages.Nh(), Messages.NI());
		// A null source counts as empty, so the key starts with the separator.
		return (source ?? string.Empty) + Messages.Ni() + str;
	}

	public void Dispose()
	{
		try
		{
			// Sends at most one more batch before the timer stops.
			Flush();
			timer?.Dispose();
			timer = null;
		}
		catch
		{
		}
	}
}
