/*
 * Watches an input folder for .lcd files and converts each into a .txt chromatogram listing in an
 * output folder, and also converts a given list of files in parallel, each into its own folder.
 * StartAsync queues the files already present, then watcher events keep pushing paths into an
 * unbounded channel that one background loop drains. StopAsync tears down the watcher, cancels
 * that loop and forgets which paths were handled. Both routes end in ProcessOneAsync, which waits
 * for the file to be unlocked, reads it with a fresh LcdDataReader, optionally sorts compounds and
 * writes the text through a temporary file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LcdTrayConverter
{
    internal sealed class ConverterService
    {
        private readonly Action<string> _log;

        private FileSystemWatcher? _fsw;
        /// <summary>
        /// Set by StartAsync and read by the consumer loop for every watched file; the manual
        /// conversion takes its own flag instead.
        /// </summary>
        private bool _sortByNm;

        private CancellationTokenSource? _cts;
        private Task? _consumerTask;

        // 監視フォルダ直下に置かれた .lcd のみ対象
        private string _input = "";
        private string _output = "";

        /// <summary>
        /// Paths the consumer loop has already taken, compared as exact strings. A path is added
        /// before it is processed, so it is not converted again until StopAsync clears the set,
        /// even if that conversion failed or the file changes later.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _seen = new();
        /// <summary>
        /// Many writers (watcher callbacks and the startup scan) and the one consumer loop share
        /// this channel. It is never completed, so the loop ends only through its cancellation
        /// token, and entries left unread when stopping stay queued for the next start.
        /// </summary>
        private readonly Channel<string> _queue =
            Channel.CreateUnbounded<string>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

        public ConverterService(Action<string> logger)
        {
            _log = logger;
        }

        public bool IsRunning => _consumerTask != null;

        public Task StartAsync(string inputDir, string outputDir, bool sortByNm)
        {
            // A second call while the loop runs does nothing and keeps the earlier folders and
            // sort flag.
            if (_consumerTask != null) return Task.CompletedTask;

            _input = inputDir;
            _output = outputDir;
            _sortByNm = sortByNm;

            // Both folders are created first so the scan and the watcher below do not fail on a
            // missing directory.
            Directory.CreateDirectory(_input);
            Directory.CreateDirectory(_output);

            // 起動時に既存ファイルをエンキュー
            foreach (var p in Directory.EnumerateFiles(_input, "*.lcd"))
                Enqueue(p);

            // Only direct children matching *.lcd are watched. A single copy or save can raise
            // several events for one path, which the consumer's _seen check collapses. Output .txt
            // and .txt.part files never match, so writing into the input folder does not feed the
            // queue.
            _fsw = new FileSystemWatcher(_input, "*.lcd")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            _fsw.Created += (_, e) => Enqueue(e.FullPath);
            _fsw.Changed += (_, e) => Enqueue(e.FullPath);
            _fsw.Renamed += (_, e) => Enqueue(e.FullPath);
            _fsw.EnableRaisingEvents = true;

            // Events that arrive before the loop starts simply wait in the channel.
            _cts = new CancellationTokenSource();
            _consumerTask = Task.Run(() => ConsumeLoopAsync(_cts.Token));

            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            // The watcher goes first so that no new paths are queued while the loop is being
            // cancelled.
            _fsw?.Dispose();
            _fsw = null;

            if (_cts != null)
            {
                _cts.Cancel();
                // The empty catch absorbs the OperationCanceledException that the loop's cancelled
                // wait or delay throws.
                try { if (_consumerTask != null) await _consumerTask; } catch { }
            }
            _consumerTask = null;
            _cts = null;

            // Clearing the set lets every file be converted again once the next StartAsync rescans
            // the folder.
            _seen.Clear();
        }

        private void Enqueue(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // The extension check ignores case; TryWrite on an unbounded channel fails only after
            // the writer is completed, which this class never does.
            if (!path.EndsWith(".lcd", StringComparison.OrdinalIgnoreCase)) return;
            _queue.Writer.TryWrite(path);
        }

        private async Task ConsumeLoopAsync(CancellationToken ct)
        {
            _log("コンシューマ起動");

            // WaitToReadAsync parks the loop until something is queued; after cancellation it, or
            // the delay below, throws OperationCanceledException out of this method.
            while (!ct.IsCancellationRequested && await _queue.Reader.WaitToReadAsync(ct))
            {
                while (_queue.Reader.TryRead(out var path))
                {
                    // Each dequeued entry first waits 2.5 s, so a newly appeared file is not
                    // opened at once, and only then is checked against _seen; duplicate entries
                    // for one file each still cost this delay.
                    await Task.Delay(2500, ct);
                    if (!_seen.TryAdd(path, 1)) continue;

                    try
                    {
                        // A false result (missing file, lock timeout, read failure) is logged
                        // inside ProcessOneAsync. Exceptions, for example from the text write, are
                        // logged here, and the loop carries on with the next path.
                        await ProcessOneAsync(path, _output, _sortByNm, ct);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        _log($"[ERR] {ex.Message}");
                    }
                }
            }

            _log("コンシューマ停止");
        }

        // ============================================================
        //                共用メソッド：GUI 手動変換
        // ============================================================
        public async Task<ConvertSummary> ConvertManyToSameFolderAsync(
            IReadOnlyList<string> lcdFiles,
            bool sortByNm,
            int degreeOfParallelism,
            IProgress<ConvertProgress>? progress,
            CancellationToken ct)
        {
            // Null or empty input returns an all-zero summary without creating the semaphore.
            if (lcdFiles == null || lcdFiles.Count == 0)
                return new ConvertSummary(0, 0, 0, canceled: false, elapsed: TimeSpan.Zero);

            var sw = Stopwatch.StartNew();

            int total = lcdFiles.Count;
            int done = 0, success = 0, fail = 0;

            // Clamped to 1..32: for example, 0 becomes 1 and 64 becomes 32.
            degreeOfParallelism = Math.Max(1, Math.Min(degreeOfParallelism, 32));
            using SemaphoreSlim sem = new(degreeOfParallelism);

            var tasks = new List<Task>(total);

            foreach (var lcdPath in lcdFiles)
            {
                // Throttles task creation: the loop waits here until a running conversion releases
                // a slot in its finally block.
                // A cancelled token, also one cancelled before this wait, ends the loop here: no
                // more files start, and the running ones are awaited below before the semaphore
                // is disposed.
                try { await sem.WaitAsync(ct); } catch (OperationCanceledException) { break; }

                tasks.Add(Task.Run(async () =>
                {
                    var fileName = Path.GetFileName(lcdPath);
                    try
                    {
                        // A task that starts after cancellation throws here. The rethrow below
                        // marks it cancelled instead of counting it as a failure, and the finally
                        // still frees its slot.
                        ct.ThrowIfCancellationRequested();

                        // ★出力先 = 入力と同じフォルダ
                        var outDir = Path.GetDirectoryName(lcdPath);
                        // A bare file name has no directory part, so it is counted as a failure
                        // and reported without calling ProcessOneAsync.
                        if (string.IsNullOrWhiteSpace(outDir))
                        {
                            Interlocked.Increment(ref fail);
                            var n = Interlocked.Increment(ref done);
                            progress?.Report(new ConvertProgress(n, total, fileName, "err(no dir)", sortByNm));
                            return;
                        }

                        // Turning false into an exception sends it through the common failure
                        // branch, where it is reported as err(...) with that message.
                        if (!await ProcessOneAsync(lcdPath, outDir, sortByNm, ct))
                            throw new IOException("変換失敗");

                        Interlocked.Increment(ref success);
                        var d = Interlocked.Increment(ref done);
                        // done is incremented atomically, so each report carries a distinct count
                        // from 1 to total, though reports from different tasks can reach progress
                        // in any order.
                        progress?.Report(new ConvertProgress(d, total, fileName, "done", sortByNm));
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref fail);
                        var d2 = Interlocked.Increment(ref done);
                        progress?.Report(new ConvertProgress(d2, total, fileName, $"err({ex.Message})", sortByNm));
                    }
                    finally
                    {
                        sem.Release();
                    }
                }, ct));
            }

            try
            {
                // Cancellation never yields a summary. Either a cancelled task makes WhenAll
                // throw, or the check after it throws, and the catch only stops the clock and
                // rethrows.
                await Task.WhenAll(tasks);
                ct.ThrowIfCancellationRequested();
                sw.Stop();
                return new ConvertSummary(total, success, fail, canceled: false, elapsed: sw.Elapsed);
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                throw;
            }
        }

        // ============================================================
        //                    実処理
        // ============================================================
        private async Task<bool> ProcessOneAsync(string lcdPath, string outputDir, bool sortByNm, CancellationToken ct)
        {
            // Conditions that are logged here return false, and read errors become false inside
            // LcdDataReader. Errors from creating the folder or from writing and moving the output
            // escape to the caller.
            if (!File.Exists(lcdPath))
            {
                _log($"[SKIP] なし：{lcdPath}");
                return false;
            }

            if (!await WaitFileReadyAsync(lcdPath, timeoutMs: 60_000, ct))
            {
                _log($"[WARN] ロック解除タイムアウト：{lcdPath}");
                return false;
            }

            Directory.CreateDirectory(outputDir);

            var fileNameOnly = Path.GetFileNameWithoutExtension(lcdPath);
            // Example: C:\in\A.lcd with outputDir C:\out gives C:\out\A.txt, written first as
            // C:\out\A.txt.part.
            var outFile = Path.Combine(outputDir, fileNameOnly + ".txt");
            var tmpFile = outFile + ".part";

            _log($"[READ] {lcdPath}");

            // A new reader per file keeps its event-name map private to this conversion, which
            // matters when the manual conversion runs several files at once.
            var reader = new LcdDataReader();
            var sample = reader.ReadSample(lcdPath);

            if (sample == null)
            {
                _log("[WARN] ReadSample 失敗");
                return false;
            }

            // Sorts the sample's list in place by current-culture name, ignoring case and treating
            // null names as empty; CompoundData ids keep their read order.
            if (sortByNm && sample.Compounds != null && sample.Compounds.Count > 1)
            {
                sample.Compounds.Sort((a, b) =>
                    StringComparer.CurrentCultureIgnoreCase.Compare(a?.Name ?? "", b?.Name ?? ""));
            }

            TxtExporter.Write(sample, tmpFile);

            // The full text lands in .part first; any existing .txt is then deleted and replaced
            // by the move, so the final name only holds a completely written file.
            if (File.Exists(outFile)) File.Delete(outFile);
            File.Move(tmpFile, outFile);

            _log($"[OK] {outFile}{(sortByNm ? " (sorted)" : "")}");
            return true;
        }

        private static async Task<bool> WaitFileReadyAsync(string path, int timeoutMs, CancellationToken ct)
        {
            // Environment.TickCount wraps, but the int subtraction below still gives the elapsed
            // milliseconds.
            var start = Environment.TickCount;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Opening with FileShare.None succeeds only when no other handle is open on
                    // the file; the stream is closed at once and only probes the lock.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    return true;
                }
                catch (IOException)
                {
                    // Retries every 500 ms until more than timeoutMs have passed. A cancelled
                    // delay throws rather than returning false, and exceptions other than
                    // IOException, such as access denied, are not caught.
                    if (Environment.TickCount - start > timeoutMs) return false;
                    await Task.Delay(500, ct);
                }
            }
            return false;
        }
    }
}
