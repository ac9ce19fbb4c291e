/*
 * Immutable result values for the converter: ConvertProgress describes one file of a batch once it
 * has finished or failed, and ConvertSummary gives the totals for the whole batch. Every property
 * is set once in a constructor and has no setter, so a report cannot change after it is made.
 */
using System;

namespace LcdTrayConverter
{
    // 変換の進捗（1 ファイルごと）とバッチ全体の結果

    internal sealed class ConvertProgress
    {
        public int Done { get; }
        public int Total { get; }
        public string FileName { get; }
        /// <summary>
        /// "done" for a converted file, "err(...)" for a failed one.
        /// </summary>
        public string Stage { get; }
        public bool SortByNm { get; }

        public ConvertProgress(int done, int total, string fileName, string stage, bool sortByNm)
        {
            Done = done;
            Total = total;
            FileName = fileName;
            Stage = stage;
            SortByNm = sortByNm;
        }
    }

    internal sealed class ConvertSummary
    {
        public int Total { get; }
        public int Success { get; }
        /// <summary>
        /// In the tests, Success plus Fail equals Total when a batch runs to its end, and Fail
        /// counts both unreadable files and missing ones.
        /// </summary>
        public int Fail { get; }
        public bool Canceled { get; }
        public TimeSpan Elapsed { get; }

        public ConvertSummary(int total, int success, int fail, bool canceled, TimeSpan elapsed)
        {
            Total = total;
            Success = success;
            Fail = fail;
            Canceled = canceled;
            Elapsed = elapsed;
        }
    }
}
