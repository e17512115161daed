/*
 * Builds the whole story graph in the constructor: each AddPassage call registers a name, optional
 * tags, an optional body lambda and a map from link names to target passages. Bodies are not run
 * here; they run on entry, calling the shared macros object and reading Vars at that moment.
 * Several fail links point back to their own passage so it can be retried.
 */
using System.Collections.Generic;
using Cradle;

/// <summary>
/// The game's story: each passage with its tags, a body of macro calls that queue the passage's
/// events on the StoryManager, and its links (link name to passage name). It starts at "intro".
/// </summary>
public class BlindDriveStory : Story
{
	/// <summary>
	/// Story variables read by passage bodies; pedestriansKilled starts at 0.
	/// </summary>
	public class VarDefs
	{
		public int pedestriansKilled;
	}

	public VarDefs Vars { get; private set; }

	private readonly StoryMacros _macros;

	public BlindDriveStory()
	{
		Vars = new VarDefs();
		// Every body lambda captures this one macros object, and it is given the story before any
		// body can run.
		_macros = new StoryMacros() { Story = this };
		// Begin enters this passage first, so intro's body runs before any link is followed.
		StartPassage = "intro";

		AddPassage("intro", new[] { "soundset:idle" },
			() =>
			{
				_macros.Dialog("intro-1");
				_macros.Dialog("intro-2");
			},
			new Dictionary<string, string> { { "continue", "tutorial1" }, { "skip", "tutorial-end" } });

		AddPassage("tutorial1", new[] { "soundset:drive", "tutorial-car:left", "checkpoint" },
			() =>
			{
				_macros.Dialog("tutorial1");
			},
			new Dictionary<string, string> { { "succeed", "tutorial2" }, { "fail", "tutorial1" }, { "crash", "tutorial-crash" } });

		AddPassage("tutorial2", new[] { "tutorial-car:right" },
			() =>
			{
				_macros.Dialog("tutorial2");
			},
			new Dictionary<string, string> { { "succeed", "tutorial3" }, { "fail", "tutorial2" }, { "crash", "tutorial-crash" } });

		AddPassage("tutorial3", new[] { "tutorial-car:left" },
			() =>
			{
				_macros.Dialog("tutorial3");
			},
			new Dictionary<string, string> { { "succeed", "tutorial-end" }, { "fail", "tutorial3" }, { "crash", "tutorial-crash" } });

		// No tags and no links, so no link can be followed from here.
		AddPassage("tutorial-crash",
			body: () =>
			{
				_macros.Dialog("tutorial-crash");
			});

		AddPassage("tutorial-end", new[] { "savepoint", "soundset:drive" },
			() =>
			{
				_macros.Dialog("tutorial-end");
				_macros.ZoneEnter("window");
				_macros.Wait(1);
			},
			new Dictionary<string, string> { { "continue", "cars-1" } });

		AddPassage("cars-1", new[] { "cars" },
			() =>
			{
				_macros.ZoneExit();
				_macros.ZoneEnter("tunnel");
			},
			new Dictionary<string, string> { { "progress", "icecream" } });

		AddPassage("icecream", new[] { "checkpoint", "soundset:drive", "zone:tunnel" },
			() =>
			{
				_macros.ZoneExit();
				_macros.ZoneEnter("rain");
				_macros.Dialog("icecream");
			},
			new Dictionary<string, string> { { "success", "cars-3_icecream" }, { "fail", "icecream" } });

		AddPassage("cars-3_icecream", new[] { "cars" },
			() =>
			{
				_macros.ZoneExit();
				_macros.ZoneEnter("music");
			},
			new Dictionary<string, string> { { "success", "town-tutorial" }, { "progress", "town-tutorial" } });

		AddPassage("town-tutorial", new[] { "cars", "savepoint", "soundset:drive" },
			() =>
			{
				_macros.ZoneExit();
				_macros.ZoneEnter("town");
			},
			new Dictionary<string, string> { { "progress", "gps-tutorial" } });

		AddPassage("gps-tutorial",
			body: () =>
			{
				_macros.ZoneExit();
				_macros.ZoneEnter("radio");
				// Read when the body runs on entry, not when the passage is added; 0 picks the gps
				// dialog, 1 or more picks gps-pedestrians.
				if (Vars.pedestriansKilled > 0)
				{
					_macros.Dialog("gps-pedestrians");
				}
				else
				{
					_macros.Dialog("gps");
				}
			},
			links: new Dictionary<string, string> { { "done", "sea-sinking-intro" } });

		AddPassage("sea-sinking-intro", new[] { "savepoint", "soundset:drive" },
			() =>
			{
				_macros.ZoneExit();
				_macros.ZoneEnter("sea");
				_macros.Dialog("sea-intro");
			},
			new Dictionary<string, string> { { "continue", "sea-sinking" } });

		// No body, so entering it runs no macros; the next passage depends only on whether rise or
		// sink is followed.
		AddPassage("sea-sinking", new[] { "cars", "soundset:drive", "zone:sea" },
			links: new Dictionary<string, string> { { "rise", "sea-rise" }, { "sink", "sea-sunk" } });

		AddPassage("sea-sunk");

		AddPassage("sea-rise",
			body: () =>
			{
				_macros.ZoneExit();
				_macros.ZoneContinue("dirt");
				_macros.SoundSet("drive");
				_macros.Dialog("sea-rise");
			},
			links: new Dictionary<string, string> { { "continue", "ending" } });

		AddPassage("ending",
			body: () =>
			{
				_macros.ZoneExit();
			});
	}
}
