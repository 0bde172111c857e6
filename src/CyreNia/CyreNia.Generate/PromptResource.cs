using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CyreNia.Generate
{
	/// <summary>
	/// The prompts of this toolkit, read out of their embedded resources and kept once read.
	/// </summary>
	public static class PromptResource
	{
		private static readonly Dictionary<string, string> loaded = new Dictionary<string, string>();

		/// <remarks>Line feeds normalized to '\n': the prompt text is what the model is shown, and a
		/// build's line endings belong to the build rather than to it.</remarks>
		public static string Load(string resource)
		{
			// The lock covers both the lookup and the load, since Dictionary isn't safe to write
			// from several threads. A resource is read once, by whichever caller comes first.
			lock (loaded)
			{
				string text;
				if (loaded.TryGetValue(resource, out text))
					return text;
				using (Stream stream = typeof(PromptResource).Assembly.GetManifestResourceStream(resource))
				{
					// A missing resource isn't cached, so every call for it throws again.
					if (stream == null)
						throw new InvalidOperationException("The resource isn't in the assembly: " + resource);
					using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
						text = reader.ReadToEnd().Replace("\r\n", "\n");
				}
				loaded[resource] = text;
				return text;
			}
		}
	}
}
