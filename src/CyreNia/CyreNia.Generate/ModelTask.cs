using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Anthropic.Models.Messages;

namespace CyreNia.Generate
{
	/// <summary>
	/// What asking a model means here: the model and effort, its rates, and what it may answer with.
	/// </summary>
	public sealed class ModelTask
	{
		public ModelTask(string model, Effort effort, double inputPerMillion, double outputPerMillion,
			double cacheReadFactor, Dictionary<string, JsonElement> replySchema,
			IEnumerable<string> downloads, bool showFiles = false,
			IEnumerable<ClientTool> clientTools = null)
		{
			Model = model;
			Effort = effort;
			InputPerMillion = inputPerMillion;
			OutputPerMillion = outputPerMillion;
			CacheReadFactor = cacheReadFactor;
			ReplySchema = replySchema;
			// The list is copied and made read-only, so the caller's later changes don't reach the
			// task. A null becomes an empty list.
			Downloads = (downloads ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
			ShowFiles = showFiles;
			ClientTools = (clientTools ?? Enumerable.Empty<ClientTool>()).ToList().AsReadOnly();
		}

		/// <summary>The client tools the model may call; empty where the task declares none.</summary>
		public IList<ClientTool> ClientTools { get; private set; }

		/// <summary>
		/// A copy of the task asking <paramref name="choice"/>'s model at its effort, the rest unchanged;
		/// a model the rates don't know is left unpriced.
		/// </summary>
		public ModelTask With(AiChoice choice)
		{
			// A null choice returns this same instance, not a copy.
			if (choice == null)
				return this;
			AiModel model = choice.Model;
			// A choice with no known model gets NaN rates, so its cost is NaN and CostLog leaves
			// the cost cells empty. The cache factor still falls back to 0.10. Schema, downloads
			// and tools are shared with this task, not copied.
			return new ModelTask(choice.ModelId, choice.Effort,
				model != null ? model.InputPerMillion : double.NaN,
				model != null ? model.OutputPerMillion : double.NaN,
				model != null ? model.CacheReadFactor : 0.10, ReplySchema, Downloads,
				ShowFiles, ClientTools);
		}

		/// <summary>Show every rig's task: the cheapest model, at medium effort.</summary>
		public static readonly ModelTask Show = new ModelTask(AiModels.Haiku.Id, Effort.Medium,
			AiModels.Haiku.InputPerMillion, AiModels.Haiku.OutputPerMillion, AiModels.Haiku.CacheReadFactor,
			ShowModelClient.ReplySchema(), null, showFiles: true);

		public string Model { get; private set; }
		public Effort Effort { get; private set; }
		public double InputPerMillion { get; private set; }
		public double OutputPerMillion { get; private set; }
		public double CacheReadFactor { get; private set; }
		public Dictionary<string, JsonElement> ReplySchema { get; private set; }
		public IList<string> Downloads { get; private set; }
		public bool ShowFiles { get; private set; }
	}

	/// <summary>
	/// One of the tools a model may call, in the shape the Messages API's client tools take:
	/// a name, a description, and the properties and required fields of its input.
	/// </summary>
	public sealed class ClientTool
	{
		public ClientTool(string name, string description, Dictionary<string, JsonElement> properties,
			IEnumerable<string> required = null)
		{
			Name = name;
			Description = description;
			// A null becomes an empty dictionary; a given one is kept as is, not copied.
			Properties = properties ?? new Dictionary<string, JsonElement>();
			Required = (required ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
		}

		public string Name { get; private set; }
		public string Description { get; private set; }
		public Dictionary<string, JsonElement> Properties { get; private set; }
		public IList<string> Required { get; private set; }
	}

	/// <summary>
	/// A tool call a model made: the tool's name, its input as JSON ("{}" where none came), and
	/// the files that go with it, by name.
	/// </summary>
	public sealed class ClientToolCall
	{
		public ClientToolCall(string name, string inputJson, IDictionary<string, byte[]> files)
		{
			Name = name ?? "";
			// An empty or null input becomes "{}", so it always parses as an object.
			InputJson = string.IsNullOrEmpty(inputJson) ? "{}" : inputJson;
			// Only the default dictionary ignores case. A supplied one keeps its own comparer.
			Files = files ?? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		}

		public string Name { get; private set; }
		public string InputJson { get; private set; }
		public IDictionary<string, byte[]> Files { get; private set; }
	}
}
