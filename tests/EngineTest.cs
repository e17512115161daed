using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from a reset engine in a folder of its own and collects the errors logged.
/// </summary>
public abstract class EngineTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "engine-test-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> Errors = new List<string>();

    protected EngineTest()
    {
        EngineHost.Reset(Folder);
        ListenForErrors();
    }

    /// <summary>Called again after anything that resets the engine.</summary>
    protected void ListenForErrors()
    {
        Application.logMessageReceived += (message, stack, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception) Errors.Add(message);
        };
    }

    public void Dispose()
    {
        EngineHost.Reset(Folder);
        Directory.Delete(Folder, true);
    }
}
