/*
 * Models the editing state of one video as a set of removed ranges, from which the kept segments
 * are derived on demand. CutRange is an immutable start/end pair with a localized label. EditClip
 * wraps a FileItem, holds the cuts in an observable collection, and recomputes Kept, KeptSeconds
 * and Summary from them each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EasyVideoCompressor.Models;
using Tao.Mvvm;

namespace EasyVideoCompressor.Views
{
    /// <summary>一段已剪除的区间</summary>
    public class CutRange
    {
        public CutRange(double start, double end)
        {
            Start = start;
            End = end;
        }

        public double Start { get; }
        public double End { get; }
        public string Label => Translator.Format("EditorCutLabel", DisplayFormat.Time(Start), DisplayFormat.Time(End), DisplayFormat.Time(End - Start));
    }

    /// <summary>单个视频的剪辑状态：已剪除的区间（保留片段 = 原时长 − 剪除区间）。</summary>
    public class EditClip : BindableBase
    {
        public EditClip(FileItem source)
        {
            Source = source;
            // Any add, remove or reset of Cuts raises a Summary change notification, so bound
            // views show the new count and kept time.
            Cuts.CollectionChanged += (S, E) => RaisePropertyChanged(nameof(Summary));
        }

        public FileItem Source { get; }
        public string Name => Source.Name;
        public double Duration => Source.Media.Duration;
        public ObservableCollection<CutRange> Cuts { get; } = new();

        /// <summary>保留片段 = [0,Duration] − 剪除区间（按开始排序合并）。</summary>
        public List<(double Start, double End)> Kept
        {
            get
            {
                var kept = new List<(double, double)>();
                double pos = 0;
                foreach (var Cut in Cuts.OrderBy(C => C.Start))
                {
                    // A gap of 0.05 s or less between the previous end and the next cut is dropped
                    // rather than kept as a tiny segment.
                    if (Cut.Start - pos > 0.05) kept.Add((pos, Cut.Start));
                    // Max absorbs overlapping or nested cuts: with Duration 10 and cuts [2,4] and
                    // [3,6], pos becomes 4 then 6, so Kept is (0,2),(6,10).
                    pos = Math.Max(pos, Cut.End);
                }
                if (Duration - pos > 0.05) kept.Add((pos, Duration));
                return kept;
            }
        }
        public double KeptSeconds => Kept.Sum(K => K.End - K.Start);

        public string Summary => Cuts.Count == 0
            ? Translator.Format("EditorClipInfoNone", DisplayFormat.Time(Duration))
            : Translator.Format("EditorClipInfo", DisplayFormat.Time(Duration), Cuts.Count, DisplayFormat.Time(KeptSeconds));

        /// <summary>
        /// Raises the Summary notification manually, for changes that do not come through the Cuts
        /// collection.
        /// </summary>
        public void Refresh() => RaisePropertyChanged(nameof(Summary));
    }
}
