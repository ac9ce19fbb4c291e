// Stand-in for the instrument vendor's LabSolutions IO library, which no package registry serves.
// It reads a plain-text stand-in .lcd instead of the instrument's binary format: UTF-8, blank lines
// and lines starting with '#' skipped, one MRM transition a line with 9 tab-separated fields
// "segment event channel q1 q3 ce compound times intensities" (q1/q3 are m/z x 10000, ce a decimal,
// times in whole ms and intensities in whole counts, each list space-separated). It holds only the
// members that LcdDataReader calls, and every answer is computed from the loaded file.
using Shimadzu.LabSolutions.IO.Generic;
using Shimadzu.LabSolutions.IO.Generic.Param.MS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Shimadzu.LabSolutions.IO.Generic
{
    public enum IoModuleResult
    {
        Success,
        InvalidData,
        NotFound
    }
}

namespace Shimadzu.LabSolutions.IO.Generic.Param.MS
{
    public sealed class MassEventInfo
    {
        public int Segment { get; set; }
        public int Event { get; set; }
        public int Channel { get; set; }
        public int StartMz { get; set; }
        public int EndMz { get; set; }
        public double CE { get; set; }
    }

    public sealed class MzTransition
    {
        public int Segment { get; set; }
        public int Event { get; set; }
        public int Channel { get; set; }
        public int StartMass { get; set; }
        public int StartMassRaw { get; set; }
        public int EndMass { get; set; }
        public int EndMassRaw { get; set; }
    }

    public sealed class MassCompoundResults
    {
        public string Name { get; set; } = "";
    }

    public sealed class MassChromatogramObject
    {
        public int[] RetTimeList { get; set; } = Array.Empty<int>();
        public int[] ChromIntList { get; set; } = Array.Empty<int>();
    }
}

namespace Shimadzu.LabSolutions.IO.Data
{
    /// <summary>
    /// One stand-in .lcd; LoadData fills the transitions that the other modules answer from.
    /// </summary>
    public sealed class DataObject
    {
        public DataObject()
        {
            var lines = new List<TransitionLine>();
            IO = new IoModule(lines);
            MS = new MsModule(lines);
            Quantitative = new QuantitativeModule(lines);
        }

        public IoModule IO { get; }
        public MsModule MS { get; }
        public QuantitativeModule Quantitative { get; }
    }

    internal sealed record TransitionLine(MassEventInfo Info, string Compound, int[] Times, int[] Intensities)
    {
        public static TransitionLine? Find(List<TransitionLine> lines, int segment, int evt, int channel) =>
            lines.Find(l => l.Info.Segment == segment && l.Info.Event == evt && l.Info.Channel == channel);
    }

    public sealed class IoModule
    {
        private readonly List<TransitionLine> _lines;

        internal IoModule(List<TransitionLine> lines) => _lines = lines;

        public IoModuleResult LoadData(string path)
        {
            var inv = CultureInfo.InvariantCulture;
            try
            {
                foreach (var line in File.ReadLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;

                    var f = line.Split('\t');
                    if (f.Length != 9) return IoModuleResult.InvalidData;

                    var info = new MassEventInfo
                    {
                        Segment = int.Parse(f[0], inv),
                        Event = int.Parse(f[1], inv),
                        Channel = int.Parse(f[2], inv),
                        StartMz = int.Parse(f[3], inv),
                        EndMz = int.Parse(f[4], inv),
                        CE = double.Parse(f[5], NumberStyles.Float, inv)
                    };
                    _lines.Add(new TransitionLine(info, f[6], Numbers(f[7]), Numbers(f[8])));
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                return IoModuleResult.InvalidData;
            }
            return IoModuleResult.Success;
        }

        private static int[] Numbers(string field) =>
            field.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }

    public sealed class MsModule
    {
        internal MsModule(List<TransitionLine> lines)
        {
            Parameters = new MsParameters(lines);
            Chromatogram = new MsChromatogram(lines);
        }

        public MsParameters Parameters { get; }
        public MsChromatogram Chromatogram { get; }
    }

    public sealed class MsParameters
    {
        private readonly List<TransitionLine> _lines;

        internal MsParameters(List<TransitionLine> lines) => _lines = lines;

        public IoModuleResult GetEventInfo(out List<MassEventInfo> events)
        {
            events = _lines.Select(l => l.Info).ToList();
            return IoModuleResult.Success;
        }

        /// <summary>
        /// The lowest q1 and the highest q3 among the lines of one segment and event.
        /// </summary>
        public IoModuleResult GetMassRawRange(ref int start, ref int end, int segment, int evt)
        {
            var same = _lines.Where(l => l.Info.Segment == segment && l.Info.Event == evt).ToList();
            if (same.Count == 0) return IoModuleResult.NotFound;
            start = same.Min(l => l.Info.StartMz);
            end = same.Max(l => l.Info.EndMz);
            return IoModuleResult.Success;
        }
    }

    public sealed class MsChromatogram
    {
        private readonly List<TransitionLine> _lines;

        internal MsChromatogram(List<TransitionLine> lines) => _lines = lines;

        /// <summary>
        /// The line of the transition's segment, event and channel; the two flags change nothing here.
        /// </summary>
        public IoModuleResult GetChromatogrambyEvent(out MassChromatogramObject chrom, MzTransition trans,
            bool first, bool second)
        {
            var line = TransitionLine.Find(_lines, trans.Segment, trans.Event, trans.Channel);
            chrom = new MassChromatogramObject();
            if (line == null) return IoModuleResult.NotFound;
            chrom.RetTimeList = line.Times;
            chrom.ChromIntList = line.Intensities;
            return IoModuleResult.Success;
        }
    }

    public sealed class QuantitativeModule
    {
        internal QuantitativeModule(List<TransitionLine> lines) => MS = new QuantitativeMs(lines);

        public QuantitativeMs MS { get; }
    }

    public sealed class QuantitativeMs
    {
        private readonly List<TransitionLine> _lines;

        internal QuantitativeMs(List<TransitionLine> lines) => _lines = lines;

        public IoModuleResult GetCompoundTableAndResult(out MassCompoundResults result, MassEventInfo info)
        {
            var line = TransitionLine.Find(_lines, info.Segment, info.Event, info.Channel);
            result = new MassCompoundResults { Name = line?.Compound ?? "" };
            return line == null ? IoModuleResult.NotFound : IoModuleResult.Success;
        }
    }
}
