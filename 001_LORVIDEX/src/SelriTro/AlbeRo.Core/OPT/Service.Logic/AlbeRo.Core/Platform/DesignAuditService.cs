/*
 * Keeps audit events in an in-memory list, pushes each new event to live subscribers and writes a
 * one-line summary of it to the support diagnostic log. Queries filter and order a copy of that
 * list, and exports turn a query result into CSV or indented JSON held in a UTF-8 memory stream.
 * One lock guards the list, while publishing and logging run outside it. EmitAsync fills in
 * missing fields before storing, so queries and exports see events with an Id, a UTC timestamp and
 * non-null Tags.
 */
using AlbeRo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AlbeRo.Services;

public sealed class DesignAuditService : IAuditService
{
    private readonly object mSync = new object();
    private readonly List<AuditEventModel> mEvents = new List<AuditEventModel>();
    private readonly ObservableEventStream<AuditEventModel> mLive = new ObservableEventStream<AuditEventModel>();

    public IObservable<AuditEventModel> Live => mLive;

    public async Task EmitAsync(AuditEventModel evt)
    {
        if (evt == null)
            throw new ArgumentNullException(nameof(evt));

        // Blank fields are filled in on the caller's own object, and a timestamp that is set is
        // converted to UTC so query bounds compare on one offset.
        if (string.IsNullOrWhiteSpace(evt.Id))
            evt.Id = Guid.NewGuid().ToString("N");
        if (evt.TimestampUtc == default(DateTimeOffset))
            evt.TimestampUtc = DateTimeOffset.UtcNow;
        else
            evt.TimestampUtc = evt.TimestampUtc.ToUniversalTime();
        if (evt.Tags == null)
            evt.Tags = new Dictionary<string, string>();

        // The lock covers only the Add; the awaited log write cannot run inside a lock, and
        // subscribers are notified without holding it.
        lock (mSync)
        {
            mEvents.Add(evt);
        }

        mLive.Publish(evt);

        // Blank action, subject or detail are logged as "n/a", and the outcome is logged as its
        // enum text.
        await App.AppendSupportDiagnosticAsync(
            "DesignAudit",
            string.Format(
                "action={0} subject={1} outcome={2} detail={3}",
                Normalize(evt.Action),
                Normalize(evt.Subject),
                evt.Outcome,
                Normalize(evt.Detail)),
            null).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<AuditEventModel>> QueryAsync(AuditQuery query)
    {
        query = query ?? new AuditQuery();
        // A zero or negative limit falls back to 250 results; for example, MaxResults 0 gives up
        // to 250 and MaxResults 10 gives up to 10.
        var maxResults = query.MaxResults <= 0 ? 250 : query.MaxResults;

        IReadOnlyList<AuditEventModel> results;
        lock (mSync)
        {
            // Filters combine with AND, and an unset filter lets every event through. Both time
            // bounds are inclusive and Action and Subject match ignoring case. Results are newest
            // first, and ToList copies them inside the lock so a later EmitAsync cannot change the
            // returned list.
            results = mEvents
                .Where(evt => !query.FromUtc.HasValue || evt.TimestampUtc >= query.FromUtc.Value.ToUniversalTime())
                .Where(evt => !query.ToUtc.HasValue || evt.TimestampUtc <= query.ToUtc.Value.ToUniversalTime())
                .Where(evt => string.IsNullOrWhiteSpace(query.Action) || string.Equals(evt.Action, query.Action, StringComparison.OrdinalIgnoreCase))
                .Where(evt => string.IsNullOrWhiteSpace(query.Subject) || string.Equals(evt.Subject, query.Subject, StringComparison.OrdinalIgnoreCase))
                .Where(evt => !query.Outcome.HasValue || evt.Outcome == query.Outcome.Value)
                .OrderByDescending(evt => evt.TimestampUtc)
                .Take(maxResults)
                .ToList();
        }

        return Task.FromResult(results);
    }

    public async Task<Stream> ExportAsync(AuditQuery query, AuditExportFormat format)
    {
        var events = await QueryAsync(query).ConfigureAwait(false);
        // Every format other than Csv falls through to JSON.
        if (format == AuditExportFormat.Csv)
        {
            var csv = BuildCsv(events);
            return new MemoryStream(Encoding.UTF8.GetBytes(csv));
        }

        var json = JsonConvert.SerializeObject(events, Formatting.Indented);
        return new MemoryStream(Encoding.UTF8.GetBytes(json));
    }

    private static string BuildCsv(IEnumerable<AuditEventModel> events)
    {
        var builder = new StringBuilder();
        // A header row comes first, then one row per event with every field quoted by Escape.
        builder.AppendLine("timestampUtc,actor,action,subject,outcome,detail");
        foreach (var evt in events)
        {
            builder.Append(Escape(evt.TimestampUtc.ToString("o")));
            builder.Append(",");
            builder.Append(Escape(evt.Actor));
            builder.Append(",");
            builder.Append(Escape(evt.Action));
            builder.Append(",");
            builder.Append(Escape(evt.Subject));
            builder.Append(",");
            builder.Append(Escape(evt.Outcome.ToString()));
            builder.Append(",");
            builder.AppendLine(Escape(evt.Detail));
        }

        return builder.ToString();
    }

    private static string Escape(string value)
    {
        value = value ?? string.Empty;
        // Inner quotes are doubled and the whole value is wrapped, so a"b becomes "a""b" and null
        // becomes "".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static string Normalize(string value)
    {
        // Surrounding whitespace is trimmed, so "  x " becomes "x".
        return string.IsNullOrWhiteSpace(value) ? "n/a" : value.Trim();
    }
}
