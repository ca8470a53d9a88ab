using System.IO;
using System.Text;
using RepTracker.Core;

namespace RepTracker.Services;

/// <summary>
/// Überwacht Game.log auf Live-Änderungen und emittiert LogEvents.
/// Ein FileSystemWatcher meldet Änderungen; neue Zeilen werden ab dem zuletzt
/// gelesenen Offset mit FileShare.ReadWrite gelesen. Wird die Datei kürzer,
/// beginnt das Lesen wieder am Anfang.
/// </summary>
public sealed class LogWatcher : IDisposable
{
    private readonly string _logPath;
    private readonly Action<LogEvent> _onEvent;
    private readonly Action<string>? _log;
    private FileSystemWatcher? _fsw;
    /// <summary>
    /// Byte position in Game.log up to which lines have been handed to the parser.
    /// </summary>
    private long _offset;
    private bool _started;
    private readonly object _readLock = new();

    public LogWatcher(string logPath, Action<LogEvent> onEvent, Action<string>? log = null)
    {
        _logPath = logPath;
        _onEvent = onEvent;
        _log = log;
    }

    public string LogPath => _logPath;

    public bool IsRunning => _started;

    public void Start()
    {
        if (_started) return;
        var dir = Path.GetDirectoryName(_logPath);
        var file = Path.GetFileName(_logPath);
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
        {
            _log?.Invoke($"[RepTracker] Invalid log path: '{_logPath}'");
            return;
        }
        if (!Directory.Exists(dir))
        {
            _log?.Invoke($"[RepTracker] Log directory does not exist: '{dir}'");
            return;
        }
        // Initialer Offset: SC-Logs können sehr groß werden, ein vollständiger
        // Seed-Read würde lange blockieren. Wir starten am EOF.
        _offset = File.Exists(_logPath) ? new FileInfo(_logPath).Length : 0L;
        _fsw = new FileSystemWatcher(dir, file)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _fsw.Changed += OnChanged;
        // Created is handled as well as Changed, so a log recreated after rotation is picked up.
        _fsw.Created += OnChanged;
        _fsw.Error += OnError;
        _started = true;
        _log?.Invoke($"[RepTracker] LogWatcher started on '{_logPath}' (Offset {_offset}).");
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        _log?.Invoke($"[RepTracker] FileSystemWatcher error: {e.GetException().Message}");
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        ReadNewLines();
    }

    private void ReadNewLines()
    {
        // FileSystemWatcher can raise overlapping events on pool threads. The lock keeps reads
        // serial, so _offset only moves forward once per chunk.
        lock (_readLock)
        {
            try
            {
                if (!File.Exists(_logPath)) return;
                var fi = new FileInfo(_logPath);
                var len = fi.Length;
                // A file shorter than the stored offset is taken as a new log and reread from the
                // start.
                if (len < _offset) { _log?.Invoke("[RepTracker] Log rotation detected, offset reset."); _offset = 0; }
                if (len == _offset) return;

                // FileShare.ReadWrite lets this open succeed while the game still holds the log
                // open for writing.
                using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fs.Seek(_offset, SeekOrigin.Begin);
                var buf = new byte[len - _offset];
                var read = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
                // Only lines that end in '\n' are parsed; a line the game is still writing stays
                // behind the offset until a later event finds it whole.
                var complete = buf.AsSpan(0, read).LastIndexOf((byte)'\n') + 1;
                using var sr = new StringReader(Encoding.UTF8.GetString(buf, 0, complete));
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    LogEvent? ev = null;
                    try { ev = LogParser.Parse(line); }
                    catch (Exception pex) { _log?.Invoke($"[RepTracker] Parser error: {pex.Message}"); }
                    if (ev != null)
                    {
                        try { _onEvent(ev); }
                        catch (Exception hex) { _log?.Invoke($"[RepTracker] Handler error: {hex.Message}"); }
                    }
                }
                _offset += complete;
            }
            catch (IOException) { /* wird gerade geschrieben, nächstes Event liest erneut */ }
            catch (Exception ex) { _log?.Invoke($"[RepTracker] ReadNewLines error: {ex.Message}"); }
        }
    }

    public void Dispose()
    {
        // Event handlers are detached before disposal, so no read starts on a disposed watcher.
        _started = false;
        if (_fsw != null)
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Changed -= OnChanged;
            _fsw.Created -= OnChanged;
            _fsw.Error -= OnError;
            _fsw.Dispose();
            _fsw = null;
        }
    }
}
