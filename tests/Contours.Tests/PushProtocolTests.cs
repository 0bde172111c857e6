/*
 * Checks the push protocol's fixed data: every tool in PushProtocol.Tools has a distinct name,
 * PushShow is among them, each input schema parses as JSON whose root type is object, and the pipe
 * name is the prefix followed by the process id.
 */
using System.Linq;
using System.Text.Json;
using CyreNia.Push;
using Xunit;

namespace CyreNia.Tests
{
    public class PushProtocolTests
    {
        [Fact]
        public void EachToolIsListedOnceWithAnObjectSchema()
        {
            var names = PushProtocol.Tools.Select(t => t.Name).ToList();
            Assert.Equal(names.Count, names.Distinct().Count());
            Assert.Contains(PushProtocol.PushShow, names);
            foreach (var tool in PushProtocol.Tools)
            {
                using (var schema = JsonDocument.Parse(tool.InputSchema))
                {
                    Assert.Equal("object", schema.RootElement.GetProperty("type").GetString());
                }
            }
        }

        [Fact]
        public void ThePipeIsNamedForTheProcess()
        {
            Assert.Equal(PushProtocol.PipePrefix + "4711", PushProtocol.PipeName(4711));
        }
    }
}
