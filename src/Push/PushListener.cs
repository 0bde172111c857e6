/*
 * Serves the pipe on a background task until stopped, one connection at a time. Start launches
 * ServeAsync with a fresh token, and Stop cancels it; the stop and serving fields are shared
 * between them, so a second Start or an early Stop does nothing. Each pass of ServeAsync makes a
 * new pipe instance, waits for a client, then loops through three steps: ReadAsync un-frames a
 * request, Answer turns it into reply JSON through the handler, and WriteAsync frames the reply.
 * Any failure inside Answer still yields an error reply, so the client always gets an answer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace CyreNia.Push {
    /// <summary>
    /// The named pipe the Contours extension talks to. Byte mode, one client after another until stopped; on one
    /// connection the client sends requests and reads a reply to each. A message either way is a 4-byte little-endian
    /// length, then that many bytes of UTF-8 JSON: a request <c>{"tool": "...", "arguments": {...}}</c>, a reply
    /// <c>{"text": "...", "isError": false, "images": [{"mimeType": "image/png", "data": "base64"}]}</c>.
    /// </summary>
    public sealed class PushListener {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PushListener));

        private readonly string pipeName;
        private readonly Func<string, JsonObject, PushReply> handle;
        private CancellationTokenSource stop;
        /// <summary>
        /// Non-null exactly while started; Start and Stop use it as the running flag.
        /// </summary>
        private Task serving;

        public PushListener(string pipeName, Func<string, JsonObject, PushReply> handle) {
            this.pipeName = pipeName;
            this.handle = handle;
        }

        public void Start() {
            if (serving != null) return;
            stop = new CancellationTokenSource();
            serving = Task.Run(() => ServeAsync(stop.Token));
            Log.InfoFormat("Push: listening on pipe {0}", pipeName);
        }

        public void Stop() {
            if (serving == null) return;
            stop.Cancel();
            // Waits at most two seconds and swallows the task's AggregateException, so Stop never
            // throws; serving is cleared even if the loop has not yet ended.
            try { serving.Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException) { }
            serving = null;
            Log.InfoFormat("Push: pipe {0} closed", pipeName);
        }

        private async Task ServeAsync(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                try {
                    // With at most one server instance, a second client cannot connect until this
                    // one is done and the pipe is disposed.
                    using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                                                                PipeOptions.Asynchronous)) {
                        await pipe.WaitForConnectionAsync(token);
                        while (pipe.IsConnected && !token.IsCancellationRequested) {
                            string request = await ReadAsync(pipe, token);
                            // Null means the client closed or sent a bad length, so the pipe is
                            // dropped and the loop waits for a new client.
                            if (request == null) break;
                            await WriteAsync(pipe, Answer(request), token);
                        }
                    }
                }
                catch (OperationCanceledException) {
                    return;
                }
                catch (IOException e) {
                    // An IOException ends only this connection; the outer loop carries on with a
                    // new pipe.
                    Log.Warn("Push: the client went away", e);
                }
            }
        }

        private string Answer(string request) {
            JsonObject message;
            try {
                message = JsonNode.Parse(request) as JsonObject;
            }
            catch (System.Text.Json.JsonException) {
                message = null;
            }
            PushReply reply;
            try {
                // A tool that is not a JSON string makes GetValue throw, which the catch below
                // turns into an error reply.
                string tool = message == null ? null : message["tool"]?.GetValue<string>();
                if (string.IsNullOrEmpty(tool)) {
                    reply = PushReply.Error("The request names no tool.");
                }
                else {
                    // Missing or non-object arguments reach the handler as null.
                    reply = handle(tool, message["arguments"] as JsonObject);
                }
            }
            catch (Exception e) {
                Log.Warn("Push: the request could not be answered", e);
                reply = PushReply.Error("The request could not be answered.");
            }
            var images = new JsonArray();
            // A reply with null Images still sends an empty images array.
            foreach (PushImage image in reply.Images ?? new List<PushImage>()) {
                images.Add(new JsonObject { ["mimeType"] = image.MimeType, ["data"] = Convert.ToBase64String(image.Data) });
            }
            return new JsonObject { ["text"] = reply.Text, ["isError"] = reply.IsError, ["images"] = images }.ToJsonString();
        }

        /// <summary>One message; null when the client closed, or sent more than the protocol allows.</summary>
        private static async Task<string> ReadAsync(Stream pipe, CancellationToken token) {
            byte[] size = await ReadExactlyAsync(pipe, 4, token);
            if (size == null) return null;
            int length = BinaryPrimitives.ReadInt32LittleEndian(size);
            // The size is checked before the body buffer is allocated, so a corrupt header such as
            // -1 or a huge value allocates nothing.
            if (length < 0 || length > PushProtocol.MaxMessageChars) {
                Log.WarnFormat("Push: a request of {0} bytes was refused", length);
                return null;
            }
            byte[] body = await ReadExactlyAsync(pipe, length, token);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream pipe, int count, CancellationToken token) {
            var buffer = new byte[count];
            int read = 0;
            while (read < count) {
                int n = await pipe.ReadAsync(buffer, read, count - read, token);
                // A zero-byte read is end of stream, so a message cut off partway is dropped as
                // null rather than returned short.
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static async Task WriteAsync(Stream pipe, string text, CancellationToken token) {
            byte[] body = Encoding.UTF8.GetBytes(text);
            var size = new byte[4];
            // The header counts UTF-8 bytes, not characters: "é" is one character but two bytes.
            BinaryPrimitives.WriteInt32LittleEndian(size, body.Length);
            await pipe.WriteAsync(size, 0, 4, token);
            await pipe.WriteAsync(body, 0, body.Length, token);
            // Flushing makes the whole reply reach the client before the next request is read.
            await pipe.FlushAsync(token);
        }
    }
}
