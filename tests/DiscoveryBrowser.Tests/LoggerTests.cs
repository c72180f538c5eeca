/*
 * Checks that each Logger.Init call opens a new numbered run folder under the root's app_logs
 * folder and that lines below the set level are not written, with error lines also naming the
 * caller's file and line. The test re-initializes the shared logger, so its collection turns off
 * parallel running.
 */
using System;
using System.IO;
using System.Linq;
using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    /// <summary>
    /// DisableParallelization makes this collection run on its own, not alongside the other tests.
    /// </summary>
    [CollectionDefinition(nameof(LoggerTests), DisableParallelization = true)]
    public class LoggerCollection
    {
    }

    /// <summary>Re-initializes the process-wide logger, so it runs apart from the other tests.</summary>
    [Collection(nameof(LoggerTests))]
    public class LoggerTests
    {
        [Fact]
        public void EachRunLogsToItsOwnFolderAndDropsLinesBelowTheLevel()
        {
            Make.Log();
            // A fresh root makes the run folders number from _001.
            string root = Path.Combine(Path.GetTempPath(), "logger-" + Guid.NewGuid());
            string day = DateTime.Now.ToString("yyyyMMdd");
            // The GUID marks this test's lines, so lines written by other code are filtered out.
            string id = Guid.NewGuid().ToString("N");

            Logger.Init("app", root, LogLevels.Warning);
            string firstRun = Logger.LogFileDir;
            Logger.Init("app", root, LogLevels.Warning);
            Logger.Debug("debug " + id);
            Logger.Info("info " + id);
            Logger.Warning("warning " + id);
            Logger.Error("error " + id);

            // Two Init calls on the same day give _001, then _002.
            Assert.Equal(Path.Combine(root, "app_logs", day + "_001"), firstRun);
            Assert.Equal(Path.Combine(root, "app_logs", day + "_002"), Logger.LogFileDir);
            var lines = File.ReadAllLines(Path.Combine(Logger.LogFileDir, $"app_{day}.log")).Where(l => l.Contains(id)).ToList();
            // Debug and Info fall below Warning, so only two of the four lines are written.
            Assert.Equal(2, lines.Count);
            Assert.EndsWith($"[Warning] - warning {id} [Caller: {nameof(EachRunLogsToItsOwnFolderAndDropsLinesBelowTheLevel)}]", lines[0]);
            Assert.Contains($"[Error  ] - error {id} [Caller: {nameof(EachRunLogsToItsOwnFolderAndDropsLinesBelowTheLevel)} in ", lines[1]);
            Assert.Contains(nameof(LoggerTests) + ".cs at line ", lines[1]);
        }
    }
}
