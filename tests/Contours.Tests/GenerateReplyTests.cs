/*
 * Checks that ReplyJson finds the JSON object inside the text around it and reads typed fields
 * from it. It also checks that text with no object, or with a broken one, gives null and an error
 * message.
 */
using System.Text.Json;
using CyreNia.Generate;
using Xunit;

namespace CyreNia.Tests
{
    public class GenerateReplyTests
    {
        [Fact]
        public void TheJsonObjectIsReadOutOfTheReplyText()
        {
            string error;
            // The axes list keeps only the strings, trimmed, so the blank entry and the number 3
            // drop out. A size given as a string reads as 0.
            var names = ReplyJson.Read("Here it is: {\"ok\": true, \"axes\": [\"Head\", \" \", 3, \"Jaw \"], \"size\": \"big\"} Done.",
                root => new { Ok = ReplyJson.Flag(root, "ok"), Axes = ReplyJson.List(root, "axes"), Size = ReplyJson.Number(root, "size") },
                out error);
            Assert.Null(error);
            Assert.True(names.Ok);
            Assert.Equal(new[] { "Head", "Jaw" }, names.Axes);
            Assert.Equal(0.0, names.Size);
        }

        [Theory]
        [InlineData("no object here")]
        [InlineData("{\"ok\": tru}")]
        public void AReplyWithoutAReadableObjectGivesAnError(string reply)
        {
            string error;
            Assert.Null(ReplyJson.Read(reply, root => (object)root.ValueKind, out error));
            Assert.NotNull(error);
        }
    }
}
