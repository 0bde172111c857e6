/*
 * Drives the push bridge over a real named pipe. Each instance starts a PushListener on a pipe
 * name made unique with a Guid, handing each request to PushService over a TestHost, and Dispose
 * stops it. Calls frames each request as a four-byte little-endian length followed by the UTF-8
 * JSON body, and reads the reply in the same frame before sending the next, all on one connection.
 * Replies carry text, isError and images, read here through Text and IsError, and the tests check
 * the host's project for what the service changed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CyreNia.Generate;
using CyreNia.Model;
using CyreNia.Push;
using Xunit;

namespace CyreNia.Tests
{
    /// <summary>
    /// The push bridge over the real pipe: a client sends framed requests through PushListener to PushService,
    /// which works on a host holding a project here (AppPushHost needs the running WPF program).
    /// </summary>
    public class PushTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test has its own pipe and listener
        /// and none can answer another's requests.
        /// </summary>
        private readonly string pipeName = "Contours.Push.test-" + Guid.NewGuid().ToString("N");
        private readonly TestHost host = new TestHost();
        private readonly PushListener listener;

        public PushTests()
        {
            // The listener must be started before any Call; PushService.Handle answers each
            // request it reads.
            listener = new PushListener(pipeName, new PushService(host).Handle);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>One request and its reply, as the Contours extension sends and reads them.</summary>
        private JsonObject Call(string tool, JsonObject arguments = null)
        {
            return Calls(Request(tool, arguments))[0];
        }

        /// <summary>
        /// tool is a JsonNode so a test can send something that is not a name, such as the number
        /// 5; missing arguments become an empty object.
        /// </summary>
        private static JsonObject Request(JsonNode tool, JsonObject arguments = null)
        {
            return new JsonObject { ["tool"] = tool, ["arguments"] = arguments ?? new JsonObject() };
        }

        /// <summary>Requests one after another on one connection, and their replies.</summary>
        private IList<JsonObject> Calls(params JsonObject[] requests)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                // Connect waits up to 5000 ms for the listener's pipe.
                pipe.Connect(5000);
                var replies = new List<JsonObject>();
                foreach (JsonObject request in requests)
                {
                    byte[] body = Encoding.UTF8.GetBytes(request.ToJsonString());
                    var size = new byte[4];
                    // The length goes first as four little-endian bytes: a 40-byte body is sent as
                    // 28 00 00 00 and then the body.
                    BinaryPrimitives.WriteInt32LittleEndian(size, body.Length);
                    pipe.Write(size, 0, 4);
                    pipe.Write(body, 0, body.Length);
                    pipe.Flush();

                    // ReadExactly throws if the stream ends before the count, so a listener that
                    // closes early fails the test instead of giving a short reply.
                    pipe.ReadExactly(size, 0, 4);
                    var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(size)];
                    pipe.ReadExactly(reply, 0, reply.Length);
                    replies.Add((JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(reply)));
                }
                return replies;
            }
        }

        private static string Text(JsonObject reply) { return reply["text"].GetValue<string>(); }

        private static bool IsError(JsonObject reply) { return reply["isError"].GetValue<bool>(); }

        [Fact]
        public void StatusSaysTheProjectAndTheState()
        {
            JsonObject reply = Call(PushProtocol.Status);

            Assert.False(IsError(reply));
            Assert.Contains("protocol 3", Text(reply));
            Assert.Contains("Project: \"Rig\" (never saved)", Text(reply));
            Assert.Contains("Axes: 2. Shows: 0.", Text(reply));
            Assert.Contains("Busy: no", Text(reply));
            Assert.Empty(reply["images"].AsArray());
        }

        [Fact]
        public void PushShowAddsTheShowFromItsCsv()
        {
            // Read back into a file that is already there, it is refused and the file kept.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, "mine");
            IList<JsonObject> replies;
            try
            {
                // Both requests go over one connection; GetShow asks to write the pushed show into
                // the file already there.
                replies = Calls(Request(PushProtocol.PushShow, new JsonObject
                {
                    ["name"] = "Wave",
                    ["csv"] = "Time (s),Head,Jaw\n0,0,0\n0.1,10,5\n0.2,20,10\n0.3,10,5\n"
                }), Request(PushProtocol.GetShow, new JsonObject { ["show"] = "Wave", ["path"] = file }));
                // The refusal keeps the file's own text.
                Assert.True(IsError(replies[1]));
                Assert.Equal("mine", File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }

            JsonObject reply = replies[0];
            Assert.False(IsError(reply), Text(reply));
            // The pushed show is the project's only show, and the host's Added got that same
            // object.
            Show show = Assert.Single(host.Project.Shows);
            Assert.Equal("Wave", show.Name);
            Assert.Same(show, host.AddedShow);
            Profile head = show.Profiles.Single(p => p.Axis.Name == "Head");
            // The time column's rows 0.1 s apart give a 100 ms interval, and each column after it
            // fills the profile of the axis with that header, Head getting 0, 10, 20, 10.
            Assert.Equal(100, head.RecordedSample.Interval);
            Assert.Equal(new[] { 0.0, 10, 20, 10 }, head.RecordedSample.YValues.Take(4));
            Assert.True(show.Profiles.Single(p => p.Axis.Name == "Jaw").HasData());
        }

        [Fact]
        public void CheckShowReportsAnUnevenTimeColumn()
        {
            // Rows at 0, 0.1 and 0.2 and then 0.45 break the 0.1 s step; CheckShow reports it
            // without an error status and adds no show.
            JsonObject reply = Call(PushProtocol.CheckShow, new JsonObject
            {
                ["csv"] = "Time (s),Head\n0,0\n0.1,1\n0.2,2\n0.45,3\n0.5,4\n"
            });

            Assert.False(IsError(reply));
            Assert.StartsWith("Problems (push_show would refuse it):", Text(reply));
            Assert.Contains("out of step, want a row every 0.1 s", Text(reply));
            Assert.Empty(host.Project.Shows);
        }

        [Fact]
        public void PushShowIsRefusedWhileContoursIsBusy()
        {
            // With BusyReason set, push_show fails with that reason quoted in its reply, and no
            // show is added.
            host.BusyReason = "the Record page is open";

            JsonObject reply = Call(PushProtocol.PushShow, new JsonObject { ["name"] = "Wave", ["csv"] = "Time (s),Head\n0,0\n0.1,1\n" });

            Assert.True(IsError(reply));
            Assert.Equal("Contours can't do that now: the Record page is open. Ask again once that is done.", Text(reply));
            Assert.Empty(host.Project.Shows);
        }

        [Fact]
        public void AnUnknownToolIsRefused()
        {
            // A tool that is no name is refused, and the connection goes on serving.
            IList<JsonObject> replies = Calls(Request(5), Request("make_coffee"));
            Assert.True(IsError(replies[0]));
            JsonObject reply = replies[1];

            Assert.True(IsError(reply));
            Assert.StartsWith("Contours test has no tool \"make_coffee\"", Text(reply));
        }

        /// <summary>Contours as PushService's rules need it: a project with two axes, accepting Claude, and a busy reason to set.</summary>
        private sealed class TestHost : IPushHost
        {
            /// <summary>
            /// OnUi runs work under a lock on this object, so work reaching the host from the pipe
            /// runs one call at a time.
            /// </summary>
            private readonly object window = new object();

            public TestHost()
            {
                Project = new Project("Rig");
                Project.Axes.Add(new Axis("Head", Project.AxisProperties));
                Project.Axes.Add(new Axis("Jaw", Project.AxisProperties));
            }

            public Show AddedShow { get; private set; }

            public T OnUi<T>(Func<T> work) { lock (window) return work(); }
            public string ContoursVersion { get { return "test"; } }
            public bool Accepting { get { return true; } }
            public bool AcceptingRuns { get { return false; } }
            public Project Project { get; private set; }
            public string ProjectFile { get { return null; } }
            public bool HasUnsavedChanges { get { return false; } }
            public string BusyReason { get; set; }
            public bool Simulating { get { return false; } }
            public string Playing { get { return null; } }
            public Tuple<double, double> ChartRange { get { return Tuple.Create(-180.0, 180.0); } }
            public int RoomOf(Axis axis) { return 100000; }
            public Task<ShowModelInfo> ModelInfo() { return Task.FromResult<ShowModelInfo>(null); }
            public void InChartUpdate(Action write) { write(); }
            /// <summary>
            /// Keeps the show passed in, so a test can check that the service reported the show it
            /// added.
            /// </summary>
            public void Added(Show show, string note) { AddedShow = show; }
            public string Simulate(Show show, double fromSeconds) { return null; }
            public string Stop() { return null; }
            public PushMotor MotorOf(Axis axis) { return new PushMotor(); }
            public Task<bool?> AskToRun(string question, TimeSpan bound) { return Task.FromResult<bool?>(false); }
            public string StartRun(Show show, int fromMs, IList<RunAxis> playing) { return null; }
            public void NewProject() { Project = new Project(); }
            public bool OpenProject(string file, out string why) { why = "not here"; return false; }
            public bool SaveProject(string file, out string why) { why = "not here"; return false; }
            public void AddAxis(Axis axis) { Project.Axes.Add(axis); }
            public void Notify(string text) { }
            public IPushModelHost Models { get { return null; } }
        }
    }
}
