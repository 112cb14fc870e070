using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LegoMyCandy.Tests
{
    /// <summary>
    /// The built program started as its controlling process starts it, with simulated devices;
    /// its standard output goes to Lines and its standard error, what reached the hub, to Writes.
    /// </summary>
    sealed class RunningProgram : IDisposable
    {
        public const string Prefix = "3cf7f289-39b3-4faf-ba1a-cd7c4b8548d0|";
        public static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "log.txt");

        public readonly List<string> Lines = new List<string>();
        public readonly List<string> Writes = new List<string>();
        private readonly Process process;
        /// <summary>
        /// Per stream, the index after the last line found: the order holds only within a stream.
        /// </summary>
        private readonly Dictionary<List<string>, int> next = new Dictionary<List<string>, int>();

        public RunningProgram(string devices)
        {
            File.Delete(LogFile);
            var start = new ProcessStartInfo("dotnet", "LegoMyCandy.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["BLE_STUB_DEVICES"] = devices;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => Add(Lines, e.Data);
            process.ErrorDataReceived += (s, e) => Add(Writes, e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Waits, at most 15 s, for a line of either stream, after the last one found there, that
        /// holds one of the texts.
        /// </summary>
        public string WaitFor(params string[] texts)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            lock (Lines)
            {
                while (true)
                {
                    foreach (List<string> stream in new[] { Lines, Writes })
                    {
                        int found = stream.FindIndex(next.GetValueOrDefault(stream), l => texts.Any(l.Contains));
                        if (found >= 0)
                        {
                            next[stream] = found + 1;
                            return stream[found];
                        }
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException($"None of '{string.Join("', '", texts)}' in:\n{string.Join("\n", Lines.Concat(Writes))}");
                    }
                    Monitor.Wait(Lines, left);
                }
            }
        }

        private void Add(List<string> stream, string line)
        {
            if (line == null) return;
            lock (Lines)
            {
                stream.Add(line);
                Monitor.PulseAll(Lines);
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}
