using System;
using System.IO;
using System.Linq;
using TorvoRix;
using Xunit;

namespace TorvoRix.Tests
{
    // Logger is one process-wide instance, so every case that sets its level stays in this class.
    public class LoggerTests
    {
        // The path Logger builds: Logs\yyyyMMdd-HH.log under the current directory. The hour
        // before is read too, in case the run crossed the hour after Logger fixed its file.
        private static string[] ReadLog()
        {
            return new[] { 0, -1 }
                .Select(h => Environment.CurrentDirectory + @"\Logs\" + DateTime.Now.AddHours(h).ToString("yyyyMMdd-HH") + ".log")
                .Where(File.Exists)
                .SelectMany(File.ReadAllLines)
                .ToArray();
        }

        [Fact]
        public void Entry_lands_in_the_hours_file_with_timestamp_and_level_prefix()
        {
            string marker = Guid.NewGuid().ToString();
            Logger.Instance.SetLogLevel(15);

            Logger.Instance.Info(marker);

            string line = Assert.Single(ReadLog(), l => l.Contains(marker));
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} \[Info\] " + marker + "$", line);
        }

        [Theory]
        [InlineData(5)]
        [InlineData(10)]
        [InlineData(0)]
        public void Level_mask_writes_exactly_its_levels(int mask)
        {
            string marker = Guid.NewGuid().ToString();
            Logger.Instance.SetLogLevel(mask);

            Logger.Instance.Debug(marker);
            Logger.Instance.Info(marker);
            Logger.Instance.Warn(marker);
            Logger.Instance.Error(marker);
            Logger.Instance.SetLogLevel(15);

            string[] levels = { "[Debug] ", "[Info] ", "[Warn] ", "[Error] " };
            string[] written = ReadLog().Where(l => l.Contains(marker)).ToArray();
            for (int bit = 0; bit < 4; bit++)
            {
                Assert.Equal((mask & (1 << bit)) != 0, written.Any(l => l.Contains(levels[bit] + marker)));
            }
        }
    }
}
