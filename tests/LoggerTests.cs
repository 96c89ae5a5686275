using System.Text.Json;
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Utilities;
using Xunit;

namespace Tests;

[Collection("Statics")]
public class LoggerTests
{
    // The configured level decides what reaches the log file: at Warning, debug and info lines
    // are dropped and warnings and errors are written.
    [Fact]
    public async Task LevelFilterDecidesWhatReachesTheLogFile()
    {
        var before = Logger.LogLevel;
        string name = "leveltest" + Guid.NewGuid().ToString("N");
        try
        {
            Logger.LogLevel = LogLevels.Warning;
            Logger.LogDebug("a debug line");
            Logger.LogMessage("an info line");
            Logger.LogWarning("a warning line");
            Logger.LogError("an error line");
            await Logger.DumpToDisk(name);

            string file = Directory.GetFiles(Statics.AppDataPath, name + "_*.json").Single();
            var messages = JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateArray()
                .Select(e => e.GetProperty("Message").GetString()).ToList();
            Assert.Contains("a warning line", messages);
            Assert.Contains("an error line", messages);
            Assert.DoesNotContain("a debug line", messages);
            Assert.DoesNotContain("an info line", messages);
        }
        finally
        {
            Logger.LogLevel = before;
        }
    }
}
