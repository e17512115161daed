// Stand-in for the Cradle story plug-in, written from its callers, not Cradle's code.
using System;
using System.Collections.Generic;

namespace Cradle
{
	/// <summary>
	/// A passage: its tags, a body run on entering it (macro calls) and its links, each a link
	/// name leading to a passage name.
	/// </summary>
	public class StoryPassage
	{
		public string Name { get; private set; }
		public string[] Tags { get; private set; }
		public Action Body { get; private set; }
		public Dictionary<string, string> Links { get; private set; }

		public StoryPassage(string name, string[] tags, Action body, Dictionary<string, string> links)
		{
			Name = name;
			Tags = tags ?? new string[0];
			Body = body;
			Links = links ?? new Dictionary<string, string>();
		}
	}
}
