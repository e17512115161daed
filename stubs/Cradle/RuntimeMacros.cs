// Stand-in for the Cradle story plug-in, written from its callers, not Cradle's code.
using System;

namespace Cradle
{
	/// <summary>
	/// Base of a class whose methods the passage bodies call as macros.
	/// </summary>
	public abstract class RuntimeMacros
	{
		public Story Story { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class RuntimeMacroAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a method run when the story enters ("Enter") or leaves ("Exit") the named passage.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class StoryCueAttribute : Attribute
	{
		public string PassageName { get; private set; }
		public string Cue { get; private set; }

		public StoryCueAttribute(string passageName, string cue)
		{
			PassageName = passageName;
			Cue = cue;
		}
	}
}
