using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CyreNia.Generate
{
	/// <summary>
	/// The one place a model's message is turned into a typed answer, shared by every window's reply.
	/// A make returns null for an answer it could not take, and the caller keeps what was there.
	/// </summary>
	/// <remarks>Text around the JSON object is ignored: only what lies between the first '{' and the
	/// last '}' is parsed.</remarks>
	public static class ReplyJson
	{
		/// <summary>
		/// Reads a reply's JSON object. The error is set where the reply holds no JSON object or it
		/// doesn't parse; a null make result leaves it null.
		/// </summary>
		public static T Read<T>(string text, Func<JsonElement, T> make, out string error) where T : class
		{
			string json = (text ?? "").Trim();
			int open = json.IndexOf('{');
			int close = json.LastIndexOf('}');
			// Text around the object is dropped: "Here: {"a":1} done" parses {"a":1}. Two objects,
			// as in "{..} and {..}", span both, so the parse fails.
			if (open < 0 || close < open)
			{
				error = "the reply has no JSON object";
				return null;
			}
			try
			{
				using (JsonDocument document = JsonDocument.Parse(json.Substring(open, close - open + 1)))
				{
					JsonElement root = document.RootElement;
					if (root.ValueKind != JsonValueKind.Object)
					{
						error = "the reply's JSON isn't an object";
						return null;
					}
					// The error is cleared before make runs, so a null from make comes back with a
					// null error, which tells it apart from a reply that didn't parse.
					error = null;
					// make runs while the document is open. The root is invalid once the document
					// is disposed, so make must copy out what it needs rather than keep the
					// element.
					return make(root);
				}
			}
			catch (JsonException e)
			{
				// Only parse errors are caught here; any other exception thrown by make passes to
				// the caller.
				error = "the reply's JSON doesn't parse: " + e.Message;
				return null;
			}
		}

		/// <summary>null where the field is absent or names no truth value, so the caller's default stands.</summary>
		public static bool? Flag(JsonElement root, string name)
			=> root.TryGetProperty(name, out JsonElement value)
				&& (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
				? value.GetBoolean() : (bool?)null;

		/// <summary>
		/// Absent or non-string fields give "", and strings come back trimmed.
		/// </summary>
		public static string Text(JsonElement root, string name)
			=> root.TryGetProperty(name, out JsonElement value)
				&& value.ValueKind == JsonValueKind.String ? value.GetString().Trim() : "";

		/// <summary>0 where the field is absent or names no number.</summary>
		public static double Number(JsonElement root, string name)
			=> root.TryGetProperty(name, out JsonElement value)
				&& value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0.0;

		/// <summary>Empty where absent.</summary>
		public static IList<string> List(JsonElement root, string name)
			=> root.TryGetProperty(name, out JsonElement value)
				&& value.ValueKind == JsonValueKind.Array
				? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String
					&& !string.IsNullOrWhiteSpace(v.GetString())).Select(v => v.GetString().Trim()).ToList()
				: new List<string>();
	}
}
