/*
 * Runs the plugin's self test three times through SettingsTests.Start in a temporary folder,
 * choosing each mode with FARM_SELFTEST environment variables: a world run, a join to a local
 * server, and a world run without -savedir. The report that each run writes into the folder named
 * by FARM_SELFTEST is then read back and checked. The whole folder is deleted afterwards, even
 * when an assertion fails.
 */
using System;
using System.IO;
using Xunit;

namespace FarmingTools.Tests
{
    /// <summary>The plugin's opt-in self test, run by the README's start command in a process of its own.</summary>
    public class SelfTestTests
    {
        /// <summary>The start command with these FARM_SELFTEST variables set, in a fresh working folder; gives its log.</summary>
        private static string Run(string dir, (string Name, string Value)[] vars, params string[] args)
        {
            // The variables are set only for this start and cleared in finally, even if it throws,
            // so later tests see none of them.
            foreach (var v in vars) Environment.SetEnvironmentVariable(v.Name, v.Value);
            try { return SettingsTests.Start(dir, args); }
            finally { foreach (var v in vars) Environment.SetEnvironmentVariable(v.Name, null); }
        }

        [Fact]
        public void ItRunsInAWorldOrOnAServerOnlyWithAScratchSaveFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ft-selftest-" + Guid.NewGuid().ToString("N"));
            string out1 = Path.Combine(dir, "world"), out2 = Path.Combine(dir, "join"), out3 = Path.Combine(dir, "nosave");
            Directory.CreateDirectory(dir);
            try
            {
                Run(dir, new[] { ("FARM_SELFTEST", out1), ("FARM_SELFTEST_WORLD", "1") }, "-savedir", Path.Combine(dir, "save"));
                string[] report = File.ReadAllLines(Path.Combine(out1, "report.txt"));
                // The last report line must read "RESULT pass N fail 0" with N at least 1.
                Assert.Matches(@"^RESULT pass [1-9]\d* fail 0$", report[^1]);
                Assert.DoesNotContain(report, l => l.Contains("step failed"));

                // Join mode connects to a server at localhost:2456 and must report itself as a
                // client with one peer.
                Run(dir, new[] { ("FARM_SELFTEST", out2), ("FARM_SELFTEST_JOIN", "localhost:2456") }, "-savedir", Path.Combine(dir, "save"));
                string joined = File.ReadAllText(Path.Combine(out2, "report.txt"));
                Assert.Contains("join: spawned at", joined);
                Assert.Contains("server False, peers 1", joined);
                Assert.EndsWith(" fail 0", joined.TrimEnd());

                // Without -savedir the world run refuses, logging why, and writes no report.
                string log = Run(dir, new[] { ("FARM_SELFTEST", out3), ("FARM_SELFTEST_WORLD", "1") });
                Assert.Contains("Self test needs -savedir", log);
                Assert.False(File.Exists(Path.Combine(out3, "report.txt")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
