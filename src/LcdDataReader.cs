/*
 * Loads one .lcd file through the data library and turns each mass event into a CompoundData
 * holding its chromatogram as time/intensity points. A first pass over the event list records, per
 * Segment|Event key, the first non-empty compound name from the quantitative table. The second
 * pass builds a transition for each event, fills in a missing name from that map, fetches the
 * chromatogram and keeps it if it has points. Any exception along the way makes ReadSample return
 * null.
 */
using Shimadzu.LabSolutions.IO.Data;
using Shimadzu.LabSolutions.IO.Generic;
using Shimadzu.LabSolutions.IO.Generic.Param.MS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LcdTrayConverter
{
    /// <summary>
    /// LabSolutions LCD を読み込み、CompoundData 配列に変換する。
    /// 各クロマトグラムの名前は「化合物名 ##Q1=.. Q3=.. CE=..」として扱う。
    /// </summary>
    internal sealed class LcdDataReader
    {
        /// <summary>
        /// Cleared at the start of each ReadSample, so one instance carries no names over from a
        /// previous file; the first name stored for a key wins.
        /// </summary>
        private readonly Dictionary<string, string> _eventNameMap = new();

        public Sample? ReadSample(string filePath)
        {
            string sampleName = Path.GetFileNameWithoutExtension(filePath);
            var list = new List<CompoundData>();

            try
            {
                if (!File.Exists(filePath))
                    throw new FileNotFoundException(filePath);

                var data = new DataObject();
                var r = data.IO.LoadData(filePath);
                // A non-success load result is raised so that it ends in the catch below and
                // yields null.
                if (r != IoModuleResult.Success)
                    throw new InvalidDataException($"LoadData failed: {r}");

                List<MassEventInfo> list_event_info;
                data.MS.Parameters.GetEventInfo(out list_event_info);

                _eventNameMap.Clear();
                foreach (var evtInfo in list_event_info)
                {
                    MassCompoundResults quantInfo;
                    data.Quantitative.MS.GetCompoundTableAndResult(out quantInfo, evtInfo);
                    var name = (quantInfo?.Name ?? "").Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        var key = EventKey(evtInfo);
                        if (!_eventNameMap.ContainsKey(key))
                            _eventNameMap[key] = name;
                    }
                }

                // compId advances only when a compound is kept, so the ids given to CompoundData
                // (compId - 1) run 0, 1, 2 without gaps even when events are skipped.
                short compId = 1;
                foreach (var info in list_event_info)
                {
                    int start_raw = 0, end_raw = 0;
                    data.MS.Parameters.GetMassRawRange(ref start_raw, ref end_raw, info.Segment, info.Event);

                    var massTrans = new MzTransition
                    {
                        Segment = info.Segment,
                        Event = info.Event,
                        StartMass = info.StartMz,
                        StartMassRaw = start_raw,
                        EndMass = -info.EndMz,
                        EndMassRaw = end_raw,
                        Channel = info.Channel
                    };

                    MassCompoundResults quantInfo_out;
                    data.Quantitative.MS.GetCompoundTableAndResult(out quantInfo_out, info);

                    var baseName = (quantInfo_out?.Name ?? "").Trim();

                    // eventMap に事前登録された名前で補完
                    if (string.IsNullOrEmpty(baseName))
                    {
                        // For example, an event whose own lookup returns no name but shares its
                        // Segment|Event key with a named event takes that name.
                        var key = EventKey(info);
                        if (_eventNameMap.TryGetValue(key, out var mapped))
                            baseName = mapped;
                    }
                    else
                    {
                        var key = EventKey(info);
                        // Later names for a key never overwrite the one already stored.
                        if (!_eventNameMap.ContainsKey(key))
                            _eventNameMap[key] = baseName;
                    }

                    // Events whose chromatogram cannot be fetched are skipped without a log entry.
                    if (data.MS.Chromatogram.GetChromatogrambyEvent(out var massChrom, massTrans, true, false) == IoModuleResult.Success)
                    {
                        var comp = ReadCompoundData(massChrom, info, baseName, compId);
                        if (comp != null)
                        {
                            list.Add(comp);
                            compId++;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return new Sample(sampleName, list);
        }

        /// <summary>
        /// Example: Segment 1, Event 3 gives the key 1|3.
        /// </summary>
        private static string EventKey(MassEventInfo e) => $"{e.Segment}|{e.Event}";

        private static CompoundData? ReadCompoundData(
            MassChromatogramObject massChrom,
            MassEventInfo eventInfo,
            string baseName,
            short compId)
        {
            // Example: base X with the ID Q1=195.1 Q3=138 CE=+27 becomes "X ##Q1=195.1 Q3=138
            // CE=+27"; an empty base leaves only the ## part.
            var transitionId = "##" + GenerateID(eventInfo);

            var comp = new CompoundData(
                name: (string.IsNullOrEmpty(baseName) ? "" : baseName + " ") + transitionId,
                id: compId - 1
            );

            // int[] → PointD[]
            var rt = massChrom.RetTimeList;
            var ints = massChrom.ChromIntList;

            // The arrays are paired by index and cut to the shorter length; a null or empty array
            // gives n = 0, and the event is dropped.
            int n = Math.Min(rt?.Length ?? 0, ints?.Length ?? 0);
            if (n == 0) return null;

            comp.Points.Capacity = n;

            for (int i = 0; i < n; i++)
            {
                // Example: 90000 becomes 1.5.
                double x = rt![i] / 60000.0; // ms → min
                double y = ints![i];
                comp.Points.Add(new PointD(x, y));
            }

            return comp;
        }

        private static string GenerateID(MassEventInfo eventInfo)
        {
            // Example: StartMz 1951000 gives 195.1, and EndMz 1380000 gives 138.
            double q1 = eventInfo.StartMz / 10000.0;
            double q3 = eventInfo.EndMz / 10000.0;
            // CE is floored before the sign is added: 27.6 prints +27, -12.3 prints -13, and 0
            // prints 0.
            double ce = Math.Floor(eventInfo.CE);
            return $"Q1={TrimMz(q1)} Q3={TrimMz(q3)} CE={ce:+#;-#;0}";
        }

        private static string TrimMz(double v)
        {
            var inv = CultureInfo.InvariantCulture;
            // Fractional values keep at most four decimals with trailing zeros dropped (195.10
            // gives 195.1); whole values print without a decimal point (138.0 gives 138).
            if (v % 1.0 != 0.0)
                return v.ToString("0.####", inv);
            return ((int)v).ToString(inv);
        }
    }
}
