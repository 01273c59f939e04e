// Stands in for the Windows event logs on this machine (net10.0 build only). A log is the file
// <stand-in root>/eventlog/<log name, '/' written as %4>.jsonl, one event a line, oldest first:
//   {"provider": "disk", "id": 129, "level": 2, "time": "2026-12-13T08:00:00Z",
//    "message": "...", "data": {"Name": value, ...}, "keywords": "0x8000000000000000"}
// provider, id and time are required; level is a number (1 critical, 2 error, 3 warning,
// 4 information) or that name; data (named values in order, or a list of unnamed ones) and
// message may be left out. Values are typed as Standin.Value says ({"type": "filetime", "value":
// "..."} for a time). Log switches (EventLogConfiguration) live where Windows keeps them:
// registry HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\<log>, value Enabled.
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using SysOptimizer.Stubs;

namespace SysOptimizer.Stubs
{
    /// <summary>One stored event.</summary>
    internal sealed record StoredEvent(string Log, string Provider, int Id, byte Level, DateTime TimeUtc,
        string? Message, IReadOnlyList<(string? Name, object? Value)> Data, long? Keywords, long RecordId)
    {
        public static string? FileOf(string logName) =>
            Standin.Find(Path.Combine(Standin.Root, "eventlog"), logName + ".jsonl", directory: false);

        /// <summary>Reads a log file; null when the log does not exist.</summary>
        public static List<StoredEvent>? ReadLog(string logName)
        {
            var file = FileOf(logName);
            if (file is null || !File.Exists(file)) return null;
            var list = new List<StoredEvent>();
            int n = 0;
            foreach (var line in File.ReadLines(file))
            {
                n++;
                if (string.IsNullOrWhiteSpace(line)) continue;
                try { list.Add(Parse(logName, line, list.Count + 1)); }
                catch (Exception e) when (e is not InvalidDataException)
                {
                    throw new InvalidDataException($"stand-in event log {file} line {n}: {e.Message}", e);
                }
            }
            return list;
        }

        private static StoredEvent Parse(string log, string line, long recordId)
        {
            using var doc = JsonDocument.Parse(line);
            var o = doc.RootElement;
            JsonElement Req(string name) => o.TryGetProperty(name, out var v)
                ? v : throw new InvalidDataException("missing \"" + name + "\"");
            byte level = 0;
            if (o.TryGetProperty("level", out var lv))
                level = lv.ValueKind == JsonValueKind.Number ? lv.GetByte() : (byte)(lv.GetString()!.ToLowerInvariant() switch
                {
                    "logalways" => 0, "critical" => 1, "error" => 2, "warning" => 3, "information" => 4, "verbose" => 5,
                    var other => throw new InvalidDataException("unknown level " + other),
                });
            var data = new List<(string?, object?)>();
            if (o.TryGetProperty("data", out var d))
            {
                if (d.ValueKind == JsonValueKind.Object)
                    foreach (var p in d.EnumerateObject()) data.Add((p.Name, Standin.Value(p.Value)));
                else
                    foreach (var x in d.EnumerateArray()) data.Add((null, Standin.Value(x)));
            }
            long? keywords = null;
            if (o.TryGetProperty("keywords", out var kw))
                keywords = kw.ValueKind == JsonValueKind.Number ? kw.GetInt64()
                    : unchecked((long)ulong.Parse(kw.GetString()!.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return new StoredEvent(log, Req("provider").GetString()!, Req("id").GetInt32(), level,
                Standin.ParseTime(Req("time").GetString()!),
                o.TryGetProperty("message", out var m) ? m.GetString() : null, data, keywords, recordId);
        }

        /// <summary>The event as Windows renders it (ToXml). With <paramref name="forQuery"/> the
        /// namespace is left out and TimeCreated carries the age in ms, for the XPath filter.</summary>
        public XElement Xml(bool forQuery = false)
        {
            XNamespace ns = forQuery ? XNamespace.None : "http://schemas.microsoft.com/win/2004/08/events/event";
            var time = new XElement(ns + "TimeCreated", new XAttribute("SystemTime", Standin.Text(TimeUtc)));
            if (forQuery) time.Add(new XAttribute("_age", (long)(DateTime.UtcNow - TimeUtc).TotalMilliseconds));
            var system = new XElement(ns + "System",
                new XElement(ns + "Provider", new XAttribute("Name", Provider)),
                new XElement(ns + "EventID", Id),
                new XElement(ns + "Level", Level),
                Keywords is { } k ? new XElement(ns + "Keywords", "0x" + k.ToString("x", CultureInfo.InvariantCulture)) : null,
                time,
                new XElement(ns + "EventRecordID", RecordId),
                new XElement(ns + "Channel", Log),
                new XElement(ns + "Computer", Environment.MachineName));
            var data = Data.Count == 0 ? null : new XElement(ns + "EventData", Data.Select(x =>
                new XElement(ns + "Data", x.Name is null ? null : new XAttribute("Name", x.Name), Standin.Text(x.Value))));
            return new XElement(ns + "Event", system, data);
        }

        /// <summary>
        /// The events of a log that the query selects: "*" or empty for all, an XPath such as
        /// *[System[Provider[@Name='x'] and (EventID=1 or Level=2)]], timediff(@SystemTime) included.
        /// </summary>
        public static List<StoredEvent> Select(List<StoredEvent> events, string? query)
        {
            if (string.IsNullOrWhiteSpace(query) || query.Trim() == "*") return events;
            var doc = new XElement("Events", events.Select((e, i) =>
            {
                var x = e.Xml(forQuery: true);
                x.Add(new XAttribute("_i", i));
                return x;
            }));
            IEnumerable<int> Match(string xpath)
            {
                var q = Regex.Replace(xpath, @"timediff\s*\(\s*@SystemTime\s*\)", "@_age");
                try
                {
                    // Any XPath 1.0 that LINQ to XML accepts is evaluated here, while Windows
                    // event queries allow only a limited subset, so a query that runs in this stub
                    // can still be rejected on Windows.
                    return doc.XPathSelectElements(q).Select(x => x.AncestorsAndSelf().First(a => a.Parent == doc))
                        .Select(x => (int)x.Attribute("_i")!);
                }
                catch (XPathException ex) { throw new System.Diagnostics.Eventing.Reader.EventLogException("The specified query is invalid: " + ex.Message); }
            }
            var chosen = Match(query).ToHashSet();
            return events.Where((_, i) => chosen.Contains(i)).ToList();
        }
    }
}

namespace System.Diagnostics
{
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4, SuccessAudit = 8, FailureAudit = 16 }

    /// <summary>The classic event log API: one log's entries, oldest first.</summary>
    public class EventLog : IDisposable
    {
        public EventLog() : this("") { }
        public EventLog(string logName) : this(logName, ".") { }
        /// <summary>
        /// machineName is only stored and shown in messages; this stub always reads the local log
        /// files, while .NET opens the log on the named computer.
        /// </summary>
        public EventLog(string logName, string machineName) { Log = logName; MachineName = machineName; }

        public string Log { get; set; }
        public string MachineName { get; set; }

        /// <summary>
        /// Each read of Entries rereads the file and returns a fixed snapshot, whereas the .NET
        /// collection is dynamic and also shows entries written after it was obtained.
        /// </summary>
        public EventLogEntryCollection Entries
        {
            get
            {
                var events = StoredEvent.ReadLog(Log)
                    ?? throw new InvalidOperationException($"The event log '{Log}' on computer '{MachineName}' does not exist.");
                return new EventLogEntryCollection(events.Select((e, i) => new EventLogEntry(e, i)).ToList());
            }
        }

        /// <summary>
        /// Close does nothing in this stub; in .NET it releases the log's read and write handles.
        /// </summary>
        public void Close() { }
        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public sealed class EventLogEntryCollection : ICollection
    {
        private readonly List<EventLogEntry> _entries;
        internal EventLogEntryCollection(List<EventLogEntry> entries) => _entries = entries;
        public int Count => _entries.Count;
        public EventLogEntry this[int index] => _entries[index];
        public void CopyTo(EventLogEntry[] entries, int index) => _entries.CopyTo(entries, index);
        public IEnumerator GetEnumerator() => _entries.GetEnumerator();
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_entries).CopyTo(array, index);
    }

    public sealed class EventLogEntry
    {
        private readonly StoredEvent _e;
        internal EventLogEntry(StoredEvent e, int index) { _e = e; Index = index; }

        public int Index { get; }
        public string Source => _e.Provider;
        public long InstanceId => _e.Id;
        [Obsolete("EventLogEntry.EventID has been deprecated. Use InstanceId instead.")]
        public int EventID => _e.Id & 0x3FFFFFFF;
        /// <summary>
        /// TimeGenerated and TimeWritten both give the one stored time here, while Windows keeps
        /// them as separate values that can differ.
        /// </summary>
        public DateTime TimeGenerated => _e.TimeUtc.ToLocalTime();
        public DateTime TimeWritten => _e.TimeUtc.ToLocalTime();
        /// <summary>
        /// This always gives this computer's name, unlike .NET, which returns the name of the
        /// computer the entry was generated on.
        /// </summary>
        public string MachineName => Environment.MachineName;
        public string[] ReplacementStrings => _e.Data.Select(d => Standin.Text(d.Value)).ToArray();

        /// <summary>Audit keywords make the audit types; otherwise the level decides.</summary>
        public EventLogEntryType EntryType =>
            _e.Keywords is { } k && (k & 0x10000000000000L) != 0 ? EventLogEntryType.FailureAudit
            : _e.Keywords is { } s && (s & 0x20000000000000L) != 0 ? EventLogEntryType.SuccessAudit
            : _e.Level is 1 or 2 ? EventLogEntryType.Error
            : _e.Level == 3 ? EventLogEntryType.Warning
            : EventLogEntryType.Information;

        /// <summary>The stored text; without one, the text Windows shows for a message it cannot find.</summary>
        public string Message => _e.Message ??
            $"The description for Event ID '{_e.Id}' in Source '{_e.Provider}' cannot be found.  The local computer may not have the necessary registry information or message DLL files to display the message, or you may not have permission to access them.  The following information is part of the event:"
            + string.Join(", ", ReplacementStrings.Select(s => "'" + s + "'"));
    }
}

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogException : Exception
    {
        public EventLogException() { }
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType) : this(path, pathType, null) { }
        public EventLogQuery(string path, PathType pathType, string? query)
        {
            Path = path; Type = pathType; Query = query;
        }
        internal string Path { get; }
        internal PathType Type { get; }
        internal string? Query { get; }
        public bool ReverseDirection { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly List<StoredEvent> _events;
        private int _next;

        public EventLogReader(EventLogQuery eventQuery)
        {
            // The query's PathType is ignored, so a FilePath query is looked up as a log name;
            // .NET would open the log file at that path.
            var events = StoredEvent.ReadLog(eventQuery.Path);
            if (events is null) throw new EventLogNotFoundException("The specified channel could not be found.");
            _events = StoredEvent.Select(events, eventQuery.Query);
            if (eventQuery.ReverseDirection) _events.Reverse();
        }

        public EventRecord? ReadEvent() => _next < _events.Count ? new EventLogRecord(_events[_next++]) : null;

        public void Dispose() { GC.SuppressFinalize(this); }
    }

    public abstract class EventRecord : IDisposable
    {
        public abstract int Id { get; }
        public abstract byte? Level { get; }
        public abstract long? Keywords { get; }
        public abstract long? RecordId { get; }
        public abstract string ProviderName { get; }
        public abstract string LogName { get; }
        public abstract string MachineName { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract IList<EventProperty> Properties { get; }
        public abstract string? FormatDescription();
        public abstract string ToXml();
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class EventLogRecord : EventRecord
    {
        private readonly StoredEvent _e;
        internal EventLogRecord(StoredEvent e) => _e = e;
        public override int Id => _e.Id;
        public override byte? Level => _e.Level;
        public override long? Keywords => _e.Keywords;
        public override long? RecordId => _e.RecordId;
        public override string ProviderName => _e.Provider;
        public override string LogName => _e.Log;
        public override string MachineName => Environment.MachineName;
        public override DateTime? TimeCreated => _e.TimeUtc.ToLocalTime();
        public override IList<EventProperty> Properties => _e.Data.Select(d => new EventProperty(d.Value)).ToList();
        public override string? FormatDescription() => _e.Message;
        /// <summary>One line, attributes in single quotes, as Windows writes it.</summary>
        public override string ToXml()
        {
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new System.Xml.XmlTextWriter(sw) { QuoteChar = '\'' }) _e.Xml().WriteTo(w);
            // Text never holds " />" (the writer escapes '>'), so this only closes empty elements.
            return sw.ToString().Replace(" />", "/>");
        }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object? value) => Value = value;
        public object? Value { get; }
    }

    /// <summary>A log's switch, kept where Windows keeps it: the channel's registry key.</summary>
    public class EventLogConfiguration : IDisposable
    {
        private const string Channels = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\";
        private bool? _enabled;

        public EventLogConfiguration(string logName)
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Channels + logName);
            if (key is null && StoredEvent.FileOf(logName) is null)
                throw new EventLogNotFoundException("The specified channel could not be found.");
            LogName = logName;
        }

        public string LogName { get; }

        public bool IsEnabled
        {
            get
            {
                if (_enabled is { } e) return e;
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Channels + LogName);
                return key?.GetValue("Enabled") is int v && v != 0;
            }
            set => _enabled = value;
        }

        public void SaveChanges()
        {
            if (_enabled is not { } e) return;
            using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Channels + LogName);
            key.SetValue("Enabled", e ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        }

        public void Dispose() { GC.SuppressFinalize(this); }
    }
}
