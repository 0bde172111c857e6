using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyreNia.Generate;
using CyreNia.Generate.ModelBuilder;
using Stubs.AnthropicApi;
using Xunit;

namespace CyreNia.Tests
{
    /// <summary>
    /// The AI helper's client, conversation and file janitor against the Anthropic API stand-in, which the
    /// official SDK reaches through ANTHROPIC_BASE_URL.
    /// </summary>
    public class AiTests : IDisposable
    {
        private const string Key = "sk-stand-in";

        private readonly AnthropicStandIn server = new AnthropicStandIn { ApiKey = Key };
        /// <summary>
        /// A Guid in "N" form keeps each instance's folder apart, so janitor records of parallel or
        /// earlier runs never meet.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "contours-ai-" + Guid.NewGuid().ToString("N"));

        public AiTests()
        {
            server.Start();
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.BaseUrl);
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            server.Stop();
            // Deleted recursively, so the janitor's record file goes with the folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Static, so its ids are drawn once and shared by every test in a run.
        /// </summary>
        private static readonly IList<GenerateAxis> TwoAxes = new List<GenerateAxis>
        {
            new GenerateAxis(Guid.NewGuid(), "Head", "deg", -90, 90, 400, 5000),
            new GenerateAxis(Guid.NewGuid(), "Jaw", "mm", 0, 20, 100, 5000)
        };

        /// <summary>
        /// Six samples per axis at an interval of 100. The padded names TakesCsv reports are not
        /// needed here.
        /// </summary>
        private static string Takes()
        {
            IList<string> padded;
            return TakesCsv.Write(new List<KeyValuePair<string, IList<double>>>
            {
                new KeyValuePair<string, IList<double>>("Head", new List<double> { 0, 10, 20, 30, 20, 10 }),
                new KeyValuePair<string, IList<double>>("Jaw", new List<double> { 0, 5, 10, 5, 0, 0 })
            }, 100, out padded);
        }

        private static ConversationSetup Setup(string takes)
        {
            return new ConversationSetup(TwoAxes, 100) { TakesCsv = takes, ShowName = "Wave" };
        }

        private string Csv(string fileName)
        {
            return server.Files.Where(f => f.Value == fileName).Select(f => Encoding.UTF8.GetString(Download(f.Key))).Last();
        }

        /// <summary>
        /// The content endpoint wants the same x-api-key header as the API. .Result blocks, which
        /// is acceptable in a test helper.
        /// </summary>
        private byte[] Download(string id)
        {
            using (var http = new System.Net.Http.HttpClient())
            {
                http.DefaultRequestHeaders.Add("x-api-key", Key);
                return http.GetByteArrayAsync(server.BaseUrl + "/v1/files/" + id + "/content").Result;
            }
        }

        [Theory]
        [InlineData(401, "AnthropicUnauthorizedException", "Anthropic refused the API key. Check it in Options, under AI.")]
        [InlineData(429, "AnthropicRateLimitException", "Too many requests just now. Wait a minute and try again.")]
        public async Task ARefusedKeyAndTooManyRequestsAreSaidAsGenerateErrorsSays(int status, string exception, string said)
        {
            // A 401 comes from the server expecting a different key than the client sends; a 429
            // is forced with FailWith.
            if (status == 401)
                server.ApiKey = "sk-another";
            else
                server.FailWith = status;
            var model = new ShowModelClient(Key);

            Exception error = await Record.ExceptionAsync(() => model.Start("system", "Wave", null, CancellationToken.None));

            Assert.Equal(exception, error.GetType().Name);
            // Both the SDK's exception type and the user-facing sentence GenerateErrors gives for
            // it are checked.
            Assert.Equal(said, GenerateErrors.Describe(error));
        }

        [Fact]
        public async Task StartAndContinueOnATwoAxisShowComeBackWithTheUploadedTakes()
        {
            string takes = Takes();
            var conversation = new ShowConversation(new ShowModelClient(Key), Setup(takes));

            TurnResult first = await conversation.Send("Make it wave", CancellationToken.None);
            TurnResult second = await conversation.Send("Slower", CancellationToken.None);

            // The stand-in writes the takes it was sent back as show.csv: the show is version 0's, as uploaded.
            Assert.Equal(takes, Csv("current_takes.csv"));
            Assert.Equal(takes, Csv("show.csv"));
            foreach (TurnResult turn in new[] { first, second })
            {
                Assert.Same(conversation.Versions[0], turn.SameAs);
                Assert.Equal(takes, turn.SameAs.FullCsv(100));
                Assert.Equal("The stand-in wrote the uploaded takes back as show.csv, unchanged.", turn.Summary);
            }
            Assert.Single(conversation.Versions);
            // The second request continued the first: one upload, the first turn carried forward in the same container.
            Assert.Equal(2, server.Messages.Count);
            // Only one upload: the second turn reuses the file and container of the first rather
            // than sending the takes again.
            Assert.Single(server.Files.Values, "current_takes.csv");
            Assert.Contains("\"container\":\"container_standin", server.Messages[1]);
            Assert.Contains("bash_code_execution_tool_result", server.Messages[1]);
        }

        [Fact]
        public async Task AShowThatFailsTheCheckIsSentBackForExactlyOneFixUp()
        {
            // Rows out of step: the written-back show.csv fails GeneratedShowCheck, and so does the fix-up's.
            string takes = "Time (s),Head,Jaw\n0,0,0\n0.1,10,5\n0.25,20,10\n0.3,30,5\n";
            var conversation = new ShowConversation(new ShowModelClient(Key), Setup(takes));

            TurnResult result = await conversation.Send("Make it wave", CancellationToken.None);

            // Exactly two requests: the first turn and one fix-up, even though the fix-up's show
            // fails the check too.
            Assert.Equal(2, server.Messages.Count);
            Assert.Contains("Contours checked show.csv and can't import it as it is", server.Messages[1]);
            Assert.NotNull(result.Version);
            // Turns counts both requests that produced this show, and the problems of the last
            // check stay attached.
            Assert.Equal(2, result.Show.Turns);
            Assert.Contains(result.Show.Problems, p => p.Contains("out of step"));
        }

        [Fact]
        public async Task TheFilesAConversationUploadedAreDeletedWhenItEnds()
        {
            var janitor = new FileJanitor(Path.Combine(folder, FileJanitor.FileName));
            var conversation = new ShowConversation(new ShowModelClient(Key), Setup(Takes()), null, janitor);
            await conversation.Send("Make it wave", CancellationToken.None);
            // After one turn the janitor's pending list matches every file on the server: the
            // upload and the written-back show.
            Assert.Equal(new[] { "current_takes.csv", "show.csv" }, server.Files.Values.OrderBy(n => n));
            Assert.Equal(server.Files.Keys.OrderBy(k => k), janitor.Pending().OrderBy(k => k));

            // Ending the conversation deletes the files on the server and clears them from the
            // record.
            await conversation.End();

            Assert.Empty(server.Files);
            Assert.Empty(janitor.Pending());
        }

        [Fact]
        public async Task TheJanitorDeletesWhatAConversationLeftBehind()
        {
            string record = Path.Combine(folder, FileJanitor.FileName);
            // The conversation is never ended, so its files stay on the server and in the record
            // file.
            await new ShowConversation(new ShowModelClient(Key), Setup(Takes()), null, new FileJanitor(record))
                .Send("Make it wave", CancellationToken.None);
            Assert.Equal(2, server.Files.Count);

            // A new janitor reading the same record can sweep what the first left behind.
            var janitor = new FileJanitor(record);
            await janitor.Sweep(new ShowModelClient(Key), CancellationToken.None);

            Assert.Empty(server.Files);
            Assert.Empty(janitor.Pending());
        }

        [Fact]
        public async Task AnAskCarriesTheRiggedModelsTravelAndSection()
        {
            var project = new CyreNia.Model.Project("Rig");
            var jaw = new CyreNia.Model.Axis("Jaw", project.AxisProperties);
            // The model's travel, -12.5 to 37.5, differs from the chart range of -100 to 100
            // passed below, so the assertion shows which one the request carries.
            var model = new ShowModelInfo(new Dictionary<Guid, Tuple<double, double>> { { jaw.Id, Tuple.Create(-12.5, 37.5) } },
                "The rigged model: a jaw hinged under the skull.");
            // As the point editor makes it: the chart's range for the axis, the model as the Model window sums it up.
            var ask = new PointAsk(AskAxis.Of(jaw, Tuple.Create(-100d, 100d)), "Show 1", () => new ShowModelClient(Key),
                null, null, token => Task.FromResult(model));

            await ask.Ask("Open wider", new List<double> { 0, 5, 10 }, null, 100, CancellationToken.None);

            // The first request's axis table must show the model's travel, not the chart's range.
            Assert.Contains("| Jaw | deg | -12.5 to 37.5 |", server.Messages[0]);
            Assert.Contains("The rigged model: a jaw hinged under the skull.", server.Messages[0]);
        }

        [Fact]
        public void ThePromptsAndTheToolkitAreInTheProgramUnderTheNamesTheyAreLoadedBy()
        {
            // Each assertion looks for a marker the prompts or the Python toolkit are known by,
            // proving they are built into the program.
            Assert.Contains("$OUTPUT_DIR", ShowPrompt.System);
            Assert.StartsWith("## rig.json", ModelBuilderPrompt.RigFormat());
            Assert.Contains("check_rig_in_contours", ModelBuilderPrompt.System);
            Assert.Contains("def copy_point(", Encoding.UTF8.GetString(ModelBuilderPrompt.Toolkit));
        }
    }
}
