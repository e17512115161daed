using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Starts the example's scenes and drives them with its typed commands, as a player would.
/// </summary>
public abstract class GameTest : EngineTest
{
    protected GameTest()
    {
        Scenes.Start(Folder);
        ListenForErrors();
    }

    protected static string Run(params string[] commands)
    {
        return string.Concat(commands.Select(Commands.Run));
    }

    /// <summary>Splash, menu, then a new game whose story has started.</summary>
    protected static void NewGame()
    {
        Run("wait 1.5", "press headphones", "wait 1.5", "press button-new", "wait 0.5");
    }

    /// <summary>Opens the menu and starts at the passage through the level-select cheat.</summary>
    protected static void StartAt(string passage)
    {
        Run("wait 1.5", "press headphones", "wait 1.5");
        for (int i = 0; i < 10; i++) Run("press button-level-select");
        Run("choose " + (Array.IndexOf(Scenes.LevelSelectPassages, passage) + 1), "wait 1");
    }

    protected static string Passage { get { return Game.current.StoryManager.Story.CurrentPassageName; } }
}
