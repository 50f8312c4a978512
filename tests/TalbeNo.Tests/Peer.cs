/*
 * Runs one MpPeer process per room member through dotnet and talks to it over standard streams.
 * Output lines are gathered on the process's reader thread into a locked list, and commands go in
 * on standard input. Host and Client start a process and block until it logs that it is in the
 * room as actor 1 or 2. WaitFor and TryWaitFor consume lines through a cursor, while Count and Log
 * read the whole list. Send waits for the matching "peer: done" acknowledgement, and Dispose asks
 * the process to quit, killing it after 10 s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TalbeNo.Tests
{
    /// <summary>One process of a multiplayer room: the MpPeer helper, fed commands, its log kept.</summary>
    public sealed class Peer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// This list is written by the output handler on another thread and read by the test
        /// thread, so every access takes its lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        // Waits look at lines after the last line a wait found, so repeated events are told apart.
        private int _cursor;

        private Peer(string arguments)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "MpPeer.dll");
            // The dll path is quoted so a base directory containing spaces stays one argument.
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            _process = Process.Start(start);
            // The handler is attached before reading begins. A null Data marks the end of the
            // stream and is dropped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released
            // for the host to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Peer Host(int port, string options) => Join("--host-room " + port + " " + options, "actor=1");
        public static Peer Client(int port, string options) => Join("--join-room 127.0.0.1:" + port + " " + options, "actor=2");

        private static Peer Join(string arguments, string actor)
        {
            var peer = new Peer(arguments);
            // Blocks for up to 60 s; a peer that never reaches the room fails the test with its
            // log.
            peer.WaitFor("peer: in room " + actor, 60);
            return peer;
        }

        public string Log
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public int Count(string text)
        {
            lock (_lines) return _lines.FindAll(l => l.Contains(text)).Count;
        }

        /// <summary>The next log line holding the text; fails with the whole log after the timeout.</summary>
        public string WaitFor(string text, float seconds)
        {
            string line = TryWaitFor(text, seconds);
            // Assert.Fail throws, so a null line is never returned from here.
            if (line == null) Assert.Fail("timed out waiting for '" + text + "'\n" + Log);
            return line;
        }

        public string TryWaitFor(string text, float seconds)
        {
            var clock = Stopwatch.StartNew();
            // The do-while scans at least once, so a wait of 0 s still finds a line already
            // logged. Each match moves the cursor past it: with two lines holding "ready", the
            // first wait returns the first line and the second wait returns the second.
            do
            {
                lock (_lines)
                    for (int i = _cursor; i < _lines.Count; i++)
                        if (_lines[i].Contains(text))
                        {
                            _cursor = i + 1;
                            return _lines[i];
                        }
                // Polls every 50 ms and holds the lock only during a scan, so the output thread
                // can keep appending.
                Thread.Sleep(50);
            }
            while (clock.Elapsed.TotalSeconds < seconds);
            return null;
        }

        public void Send(string command)
        {
            // Acknowledgements already logged are counted first, so an earlier run of the same
            // command cannot satisfy this one. The wait ends when one more appears, or fails after
            // 10 s.
            int done = Count("peer: done " + command);
            _process.StandardInput.WriteLine(command);
            var clock = Stopwatch.StartNew();
            while (Count("peer: done " + command) == done)
            {
                if (clock.Elapsed.TotalSeconds > 10) Assert.Fail("'" + command + "' was not done\n" + Log);
                Thread.Sleep(50);
            }
        }

        /// <summary>Ends the process at once, as a crash or a closed game would.</summary>
        public void Kill()
        {
            if (!_process.HasExited) _process.Kill();
            // Waits after killing so the process is gone when this returns.
            _process.WaitForExit();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Sends a quit command first for a normal exit; a peer that was already killed
                // skips this step.
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(10000)) _process.Kill();
            }
            _process.Dispose();
        }
    }
}
