/*
 * Lets a later launch hand its command-line arguments to an instance that is already running, over
 * a named pipe. StartServer runs a background thread that serves one client at a time: it reads
 * everything the client wrote, splits it into lines and passes them to the callback. Send connects
 * as a client, writes the arguments one per line, and reports whether delivery worked. A Send can
 * only succeed while some process has a server running on the same pipe name.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace DralaVik
{
    // 重複起動防止。2つ目が起動したら既存の本体へ引数を渡す（名前付きパイプ）。
    internal static class SingleInstancePipe
    {
        private const string PipeName = "DralaVik.Commands";

        public static void StartServer(Action<string[]> onArgs)
        {
            // Each pass of the loop creates a fresh pipe limited to one instance, serves one
            // client and disposes the pipe, so clients are handled one after another. Any
            // exception, including one thrown by the callback, is swallowed, and the loop waits
            // 500 ms before listening again.
            var t = new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                            PipeTransmissionMode.Byte, PipeOptions.None))
                        {
                            server.WaitForConnection();
                            using (var reader = new StreamReader(server))
                            {
                                // ReadToEnd returns only when the client closes its end, so the
                                // whole message arrives at once. The trailing newline that
                                // WriteLine adds on the sending side is trimmed here.
                                string text = reader.ReadToEnd().TrimEnd('\r', '\n');
                                if (!string.IsNullOrEmpty(text))
                                {
                                    // Empty entries are dropped, so an argument that was an empty
                                    // string never reaches the callback. An argument that itself
                                    // contains a newline arrives as several entries.
                                    onArgs(text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                                }
                            }
                        }
                    }
                    catch { Thread.Sleep(500); }
                }
            });
            // As a background thread it does not keep the process alive when the other threads
            // end.
            t.IsBackground = true;
            t.Name = "DralaVik.CommandPipe";
            t.Start();
        }

        // 既存の本体へ引数を渡す（送れなければ false）。
        public static bool Send(string[] args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // When no server is listening, Connect gives up after 2000 ms and throws, and
                    // the catch below turns that into false.
                    client.Connect(2000);
                    using (var writer = new StreamWriter(client))
                    {
                        // With no arguments a fixed marker is sent, so the server still gets a
                        // non-empty message and passes it on as a one-element array.
                        string text = (args == null || args.Length == 0) ? "__show__" : string.Join("\n", args);
                        writer.WriteLine(text);
                        writer.Flush();
                    }
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
