using AlmeLio;
using AlmeLio.FFmpegHelpers;
using AlmeLio.SQL;
using Xunit;

// The program's statics (its configuration, FFmpeg, the database) are loaded once per process, so
// the test classes run one after another rather than racing to load them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The tests that share the program's statics run one at a time and start as the program does:
/// FFmpeg from its search paths (the libraries copied beside the tests) and the file database
/// opened before any device runs.
/// </summary>
[CollectionDefinition("Statics")]
public class StaticsCollection : ICollectionFixture<ProgramStart> { }

public class ProgramStart
{
    public ProgramStart()
    {
        if (!FindFFmpegBase.Found)
            FFmpegHelper.Init();
        AgentDatabase.Init();
        AgentDatabase.Database = AgentDatabase.CreateAsync(Path.Combine(Path.GetTempPath(), $"agenttest-{Guid.NewGuid():N}.db3")).GetAwaiter().GetResult();
    }
}
