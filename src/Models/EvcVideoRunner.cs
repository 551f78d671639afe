/*
 * Runs the evc-video tool once and turns its output into events. A caller writes the input list
 * with WriteInputList, builds the command line with BuildArguments and then awaits RunAsync.
 * Stdout lines that parse as JSON objects are raised as RunEvent through EventReceived, and all
 * other output goes to LogLine. Cancel sends "cancel" on the child's stdin and schedules a kill.
 * The Exited handler disposes the process and clears the shared _process field, so a later Cancel
 * finds nothing to stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;


namespace EasyVideoCompressor.Models
{
    public class EvcVideoRunner
    {
        /// <summary>Raised on a background thread for each protocol event.</summary>
        public event Action<RunEvent> EventReceived;

        /// <summary>Raised for every non-protocol stdout/stderr line.</summary>
        public event Action<string> LogLine;

        /// <summary>
        /// Cancel reads this once into a local, because the Exited handler may set it to null at
        /// any moment.
        /// </summary>
        private Process _process;
        private bool _cancelRequested;

        public static bool IsAvailable
        {
            get { return File.Exists(AppPaths.EvcVideoExe); }
        }

        public int ExitCode { get; private set; }
        public bool CancelRequested { get { return _cancelRequested; } }

        /// <summary>Writes the input tuple list that --inputs-from reads (UTF-8).</summary>
        public static void WriteInputList(string listPath, System.Collections.Generic.IEnumerable<(string input, string output)> inputs)
        {
            // Each item becomes one line: the input path, then a tab and the output path when one
            // is given. For example, ("a.mp4", null) gives "a.mp4\n" and ("a.mp4", "b.mp4") gives
            // "a.mp4\tb.mp4\n".
            StringBuilder sb = new StringBuilder();
            foreach (var (input, output) in inputs)
            {
                sb.Append(input);
                if (!string.IsNullOrEmpty(output))
                {
                    sb.Append('\t').Append(output);
                }
                sb.Append('\n');
            }
            // UTF8Encoding(false) writes no byte-order mark ahead of the first path.
            File.WriteAllText(listPath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Builds the command line. An empty output folder is passed as "-".
        /// </summary>
        public static string BuildArguments(string configPath, string inputListPath, string outputDir)
        {
            // Example: config C:\cfg.json, list C:\in list.txt and an empty output folder give
            // C:\cfg.json - - --inputs-from "C:\in list.txt", followed by the quoted ffmpeg folder
            // and the fixed flags.
            return new StringBuilder()
                .Append(Quote(configPath))
                .Append(" - ")
                .Append(string.IsNullOrEmpty(outputDir) ? "-" : Quote(outputDir))
                .Append(" --inputs-from ").Append(Quote(inputListPath))
                .Append(" --ffmpeg ").Append(Quote(AppPaths.FFmpegDir))
                .Append(" --cancel-on-stdin-eof --json")
                .ToString();
        }

        /// <summary>
        /// Quotes one argument so the Windows command-line parser reads it back unchanged.
        /// Backslashes stay literal except before a quote, where each one is doubled and the quote
        /// gets one more. Arguments without a space, tab or quote pass as they are, and an empty
        /// one becomes "". For example, C:\My Dir\ becomes "C:\My Dir\\", so the final backslash
        /// does not escape the closing quote.
        /// </summary>
        public static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    slashes++;
                }
                else if (c == '"')
                {
                    sb.Append('\\', slashes * 2 + 1).Append('"');
                    slashes = 0;
                }
                else
                {
                    sb.Append('\\', slashes).Append(c);
                    slashes = 0;
                }
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>Starts the process; returns when evc-video exits.</summary>
        public Task<int> RunAsync(string arguments)
        {
            // Stdin is redirected so Cancel can write to it; stdout and stderr are decoded as
            // UTF-8.
            ProcessStartInfo psi = new ProcessStartInfo(AppPaths.EvcVideoExe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Only the Exited handler completes this, so the task ends after exit with ExitCode
            // already set.
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
            _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _process.OutputDataReceived += (S, E) =>
            {
                if (string.IsNullOrWhiteSpace(E.Data))
                {
                    return;
                }
                RunEvent Evt = Parse(E.Data);
                if (Evt != null)
                {
                    EventReceived?.Invoke(Evt);
                }
                else
                {
                    LogLine?.Invoke(E.Data);
                }
            };
            _process.ErrorDataReceived += (S, E) =>
            {
                if (!string.IsNullOrEmpty(E.Data))
                {
                    LogLine?.Invoke(E.Data);
                }
            };
            _process.Exited += (S, E) =>
            {
                try
                {
                    // The parameterless WaitForExit also waits for the redirected streams to
                    // drain, so output events are raised before the task completes. Any failure
                    // here reports an exit code of -1.
                    _process.WaitForExit();
                    ExitCode = _process.ExitCode;
                }
                catch
                {
                    ExitCode = -1;
                }
                // The exited process is released with its handles and pipes; Cancel then finds no
                // process and returns, as it did for one that had exited.
                Process Done = _process;
                _process = null;
                Done.Dispose();
                tcs.TrySetResult(ExitCode);
            };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            return tcs.Task;
        }

        private static RunEvent Parse(string Line)
        {
            // Only lines that start with '{' count as protocol. A line that fails to parse or cast
            // returns null and becomes a log line. Missing numbers default to 0, except EtaSeconds
            // and Overall, which stay null.
            if (!Line.StartsWith("{"))
            {
                return null;
            }
            try
            {
                Newtonsoft.Json.Linq.JObject Jo = Newtonsoft.Json.Linq.JObject.Parse(Line);
                RunEvent Evt = new RunEvent
                {
                    Event = (string)Jo["event"],
                    Id = (int?)Jo["id"] ?? 0,
                    Input = (string)Jo["input"],
                    Output = (string)Jo["output"],
                    Cover = (string)Jo["cover"],
                    Bytes = (long?)Jo["bytes"] ?? 0,
                    Fraction = (double?)Jo["fraction"] ?? 0,
                    Speed = (double?)Jo["speed"] ?? 0,
                    EtaSeconds = (double?)Jo["etaSeconds"],
                    Overall = (double?)Jo["overall"],
                    Reason = (string)Jo["reason"],
                    Code = (string)Jo["code"],
                    Message = (string)Jo["message"],
                    Mode = (string)Jo["mode"],
                    Encoder = (string)Jo["encoder"],
                    Ok = (int?)Jo["ok"] ?? 0,
                    Failed = (int?)Jo["failed"] ?? 0,
                    Skipped = (int?)Jo["skipped"] ?? 0
                };
                if (Jo["notes"] is Newtonsoft.Json.Linq.JArray notes)
                {
                    foreach (Newtonsoft.Json.Linq.JToken n in notes)
                    {
                        Evt.Notes.Add((string)n);
                    }
                }
                return Evt;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Asks evc-video to stop cleanly: sends "cancel" then falls back to Kill after 10 seconds.</summary>
        public void Cancel()
        {
            // Does nothing when no process is running, when it has exited, or when a cancel was
            // already requested on this instance.
            Process p = _process;
            if (p == null || p.HasExited || _cancelRequested)
            {
                return;
            }
            _cancelRequested = true;
            // A failed write, for example to a pipe the child already closed, is ignored so that
            // the kill fallback is still scheduled.
            try
            {
                p.StandardInput.WriteLine("cancel");
                p.StandardInput.Flush();
            }
            catch { }
            // Uses the captured p, not _process. After 10000 ms the process is killed only if it
            // is still running, and errors are swallowed, such as those from a process the Exited
            // handler already disposed.
            _ = Task.Delay(10000).ContinueWith(_ =>
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }
                }
                catch { }
            });
        }
    }

}
