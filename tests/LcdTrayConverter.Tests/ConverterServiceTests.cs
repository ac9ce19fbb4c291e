using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LcdTrayConverter.Tests
{
    public sealed class ConverterServiceTests : IDisposable
    {
        // segment event channel q1 q3 ce compound times(ms) intensities
        private const string Lcd =
            "# stand-in .lcd\n" +
            "2\t1\t1\t2000000\t1500000\t-12.3\tTheophylline\t60000 120000\t100 200\n" +
            "1\t1\t1\t1234500\t567800\t25.7\tCaffeine\t0 500 90000\t10 20 30\n" +
            "\n" +
            "1\t1\t2\t1234500\t987600\t12.3\t\t0 30000\t5 7\n" +
            "2\t2\t1\t3000000\t1000000\t10\tEmpty\t\t\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory; Dispose
        /// deletes it recursively, together with the .txt outputs.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("lcdconv").FullName;
        private readonly ConcurrentQueue<string> _log = new();
        private readonly ConverterService _service;

        public ConverterServiceTests() => _service = new ConverterService(_log.Enqueue);

        public void Dispose() => Directory.Delete(_dir, recursive: true);

        private string WriteLcd(string name, string text, string? dir = null)
        {
            var path = Path.Combine(dir ?? _dir, name + ".lcd");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs a batch with no progress sink and a token that never cancels.
        /// </summary>
        private Task<ConvertSummary> DropAsync(bool sortByNm, params string[] files) =>
            _service.ConvertManyToSameFolderAsync(files, sortByNm, 2, null, CancellationToken.None);

        [Fact]
        public async Task DropBatchWritesTxtBesideEachFile()
        {
            var a = WriteLcd("a", Lcd);
            var b = WriteLcd("b", "1\t1\t1\t1000000\t500000\t5\tX\t0\t1\n");

            var summary = await DropAsync(false, a, b);

            Assert.Equal((2, 2, 0, false), (summary.Total, summary.Success, summary.Fail, summary.Canceled));
            Assert.True(File.Exists(Path.Combine(_dir, "b.txt")));
            // Traced from Lcd: q1 2000000 / 10000 gives 200 and q3 1500000 gives 150. The times
            // 60000 ms, 500 ms and 90000 ms become 1, 0.008333 and 1.5 minutes. CE -12.3 prints
            // -13 and 25.7 prints +25, so the value is rounded down and signed. The file order is
            // kept, the blank-named line is expected as Caffeine, and the Empty line does not
            // appear.
            Assert.Equal(new[]
            {
                "chromatogramList:",
                "cvParam:",
                "   index: 0",
                "   id: Theophylline ##Q1=200 Q3=150 CE=-13",
                "   binaryDataArray:",
                "   cvParam: time array, minutes",
                "   binary: [2] 1 2",
                "   binaryDataArray:",
                "   cvParam: intensity array, number of detector counts",
                "   binary: [2] 100 200",
                "cvParam:",
                "   index: 1",
                "   id: Caffeine ##Q1=123.45 Q3=56.78 CE=+25",
                "   binaryDataArray:",
                "   cvParam: time array, minutes",
                "   binary: [3] 0 0.008333 1.5",
                "   binaryDataArray:",
                "   cvParam: intensity array, number of detector counts",
                "   binary: [3] 10 20 30",
                "cvParam:",
                "   index: 2",
                "   id: Caffeine ##Q1=123.45 Q3=98.76 CE=+12",
                "   binaryDataArray:",
                "   cvParam: time array, minutes",
                "   binary: [2] 0 0.5",
                "   binaryDataArray:",
                "   cvParam: intensity array, number of detector counts",
                "   binary: [2] 5 7",
            }, File.ReadAllLines(Path.Combine(_dir, "a.txt")));
        }

        [Fact]
        public async Task SortByNmOrdersChromatogramsByName()
        {
            // With sorting on, both Caffeine entries come before Theophylline and keep their order
            // from the file.
            await DropAsync(true, WriteLcd("a", Lcd));

            Assert.Equal(new[]
            {
                "   id: Caffeine ##Q1=123.45 Q3=56.78 CE=+25",
                "   id: Caffeine ##Q1=123.45 Q3=98.76 CE=+12",
                "   id: Theophylline ##Q1=200 Q3=150 CE=-13",
            }, File.ReadAllLines(Path.Combine(_dir, "a.txt")).Where(l => l.StartsWith("   id: ")));
        }

        [Fact]
        public async Task FailuresAreReportedAndCancellationEndsTheBatch()
        {
            var bad = WriteLcd("bad", "1\t1\t1\tnot-a-number\t500000\t5\tX\t0\t1\n");
            var failed = await DropAsync(false, bad, Path.Combine(_dir, "gone.lcd"));
            Assert.Equal((0, 2), (failed.Success, failed.Fail));
            Assert.False(File.Exists(Path.Combine(_dir, "bad.txt")));
            Assert.Contains(_log, l => l.StartsWith("[WARN]"));

            var reports = new List<ConvertProgress>();
            // The path has no directory part, so the single report carries the stage err(no dir).
            var summary = await _service.ConvertManyToSameFolderAsync(
                new[] { "nodir.lcd" }, false, 1, new SyncProgress(reports), CancellationToken.None);
            Assert.Equal((1, 0, 1), (summary.Total, summary.Success, summary.Fail));
            Assert.Equal("err(no dir)", Assert.Single(reports).Stage);

            // A token that is already cancelled makes the call throw instead of returning a
            // summary.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                _service.ConvertManyToSameFolderAsync(new[] { bad }, false, 1, null, new CancellationToken(true)));
        }

        [Fact]
        public async Task WatchFolderConvertsExistingAndNewFilesUntilStopped()
        {
            var input = Directory.CreateDirectory(Path.Combine(_dir, "in")).FullName;
            var output = Path.Combine(_dir, "out");
            // The first file is there before the watcher starts and the second arrives afterwards,
            // so both the initial scan and the detection of new files are covered.
            WriteLcd("first", Lcd, input);

            await _service.StartAsync(input, output, false);
            WriteLcd("second", Lcd, input);

            var expected = new[] { "first.txt", "second.txt" }.Select(n => Path.Combine(output, n)).ToArray();
            // Polls for up to 300 × 100 ms = 30 s.
            for (int i = 0; i < 300 && !expected.All(File.Exists); i++)
                await Task.Delay(100);
            await _service.StopAsync();

            Assert.All(expected, p => Assert.True(File.Exists(p), p));
            Assert.Contains(_log, l => l.StartsWith("[OK]"));
            Assert.False(_service.IsRunning);
        }

        /// <summary>
        /// Records each report at once on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured context; this lets Assert.Single see the report right after the await.
        /// </summary>
        private sealed class SyncProgress : IProgress<ConvertProgress>
        {
            private readonly List<ConvertProgress> _reports;

            public SyncProgress(List<ConvertProgress> reports) => _reports = reports;

            public void Report(ConvertProgress value)
            {
                lock (_reports) _reports.Add(value);
            }
        }
    }
}
