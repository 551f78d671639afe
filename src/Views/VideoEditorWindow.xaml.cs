/*
 * Lets the user reorder source videos, mark time ranges to remove from each one, and render the
 * kept parts into one new MP4 with FFmpeg. Each EditClip owns its Cuts list. The Timeline control
 * edits a selection over the current clip, and the cut and keep handlers rewrite that clip's Cuts
 * as sorted ranges. UpdateTotal runs after every change to refresh the clips, the kept total and
 * the button states. Apply_Click builds a filter graph from every clip's Kept segments and runs
 * FFmpeg with progress on stdout. On success it sets ResultPath and UsedSources and closes the
 * window; while it runs, _busy locks the rest of the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EasyVideoCompressor.Models;
using Tao.CustomControl;

namespace EasyVideoCompressor.Views;

/// <summary>视频编辑弹窗的代码隐藏：负责合并与裁剪——给每段素材时间轴上挖掉选中的区间，再把剩余的段按列表顺序拼成一支新视频。</summary>
public partial class VideoEditorWindow : AppWindow
{
    /// <summary>编辑后的路径，[确定]后指向新文件，[取消]保持null。</summary>
    public string? ResultPath { get; private set; }

    /// <summary>本次用到的素材，生成成功后才填。</summary>
    public IList<FileItem> UsedSources { get; private set; } = new List<FileItem>();

    /// <summary>
    /// List order is the output order and also the -i input order, which BuildFilter relies on when
    /// it writes [i:v] and [i:a].
    /// </summary>
    private readonly ObservableCollection<EditClip> _clips = new();
    private EditClip? _current;
    /// <summary>
    /// Debounce timer: every seek restarts it, so a frame is grabbed only once the timeline has
    /// been still for 150 ms.
    /// </summary>
    private readonly DispatcherTimer _frameTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Each grab request increments this counter, and a grab that finishes with an older number is
    /// discarded.
    /// </summary>
    private int _frameVersion;
    private bool _busy;

    /// <summary>正在跑的FFmpeg进程，生成中[取消]杀的是这个而不是关窗口。</summary>
    private Process? _ffmpeg;

    /// <summary>
    /// Kept in a field so the failure path can delete a partially written output.
    /// </summary>
    private string? _output;

    private VideoEditorWindow(IEnumerable<FileItem> items)
    {
        InitializeComponent();
        foreach (var f in items)
        {
            _clips.Add(new EditClip(f));
        }
        ListClips.ItemsSource = _clips;
        _frameTimer.Tick += delegate
        {
            _frameTimer.Stop();
            // Uses the timeline position at tick time, which is the final position after a drag.
            _ = ShowFrameAsync(Timeline.Position);
        };
        Timeline.SeekRequested += t =>
        {
            TxtPos.Text = DisplayFormat.Time(t);
            _frameTimer.Stop();
            _frameTimer.Start();
        };
        Timeline.SelectionChanged += delegate { UpdateSelectionText(); };
        Closing += (_, e) =>
        {
            // Closing is refused while rendering; the Cancel button kills FFmpeg instead.
            if (_busy)
            {
                e.Cancel = true; // 正在生成时别关窗口，避免留下半截文件
            }
            else
            {
                _frameTimer.Stop();
            }
        };

        // 列表顺序就是输出顺序，上下箭头移动，删除是删条目而不是删文件。
        ListClips.SelectedIndex = 0;
        UpdateTotal();
    }

    /// <summary>弹出编辑窗口，[确定]时返回窗口本身，否则返回null。</summary>
    public static VideoEditorWindow? ShowFor(Window? owner, IEnumerable<FileItem> items)
    {
        var w = new VideoEditorWindow(items);
        if (owner is { IsVisible: true })
        {
            w.Owner = owner;
        }
        w.ShowDialog();
        // ResultPath is set only after a successful render, so closing, cancelling or failing all
        // return null.
        return w.ResultPath == null ? null : w;
    }

    private void ListClips_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _current = ListClips.SelectedItem as EditClip;
        ListCuts.ItemsSource = _current?.Cuts;

        var on = _current != null;
        BtnCut.IsEnabled = on;
        Timeline.IsEnabled = on;
        UpdateMoveButtons();

        if (!on)
        {
            Timeline.Duration = 0;
            ImgPreview.Source = null;
            return;
        }
        var dur = _current!.Duration;
        Timeline.Duration = dur;
        // 初始选区先放在30%到50%之间。
        Timeline.SelectionStart = dur * 0.3;
        Timeline.SelectionEnd = dur * 0.5;
        Timeline.Position = dur * 0.3;
        Timeline.Marks = _current.Cuts;
        Timeline.InvalidateVisual();
        TxtDur.Text = DisplayFormat.Time(dur);
        TxtPos.Text = DisplayFormat.Time(Timeline.Position);
        UpdateSelectionText();
        UpdateCutsUi();
        _ = ShowFrameAsync(Timeline.Position);
    }

    private void UpdateMoveButtons()
    {
        var i = ListClips.SelectedIndex;
        BtnUp.IsEnabled = !_busy && i > 0;
        // Down needs a clip below the selection. Drop needs at least two clips, so the list never
        // becomes empty.
        BtnDown.IsEnabled = !_busy && i >= 0 && i < _clips.Count - 1;
        BtnDropClip.IsEnabled = !_busy && i >= 0 && _clips.Count > 1;
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        var i = ListClips.SelectedIndex;
        if (i <= 0)
        {
            return;
        }
        _clips.Move(i, i - 1);
        ListClips.SelectedIndex = i - 1;
        UpdateTotal();
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        var i = ListClips.SelectedIndex;
        if (i < 0 || i >= _clips.Count - 1)
        {
            return;
        }
        _clips.Move(i, i + 1);
        ListClips.SelectedIndex = i + 1;
        UpdateTotal();
    }

    private void DropClip_Click(object sender, RoutedEventArgs e)
    {
        var i = ListClips.SelectedIndex;
        if (i < 0 || _clips.Count <= 1)
        {
            return; // 至少留一段
        }
        _clips.RemoveAt(i);
        // Keeps the same index, or the new last item if the last one was removed: dropping index 2
        // of 3 selects index 1.
        ListClips.SelectedIndex = Math.Min(i, _clips.Count - 1);
        UpdateTotal();
    }

    private void UpdateSelectionText()
    {
        TxtSelection.Text = Timeline.Duration > 0
            ? Translator.Format("EditorSelection", DisplayFormat.Time(Timeline.SelectionStart), DisplayFormat.Time(Timeline.SelectionEnd),
                DisplayFormat.Time(Timeline.SelectionEnd - Timeline.SelectionStart))
            : "";
    }

    /// <summary>没挖过空时显示空态文案，挖过之后不显示。</summary>
    private void UpdateCutsUi()
    {
        TxtNoCuts.Visibility = _current == null || _current.Cuts.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- 裁剪 ----

    private void Cut_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _busy)
        {
            return;
        }
        // Rounded to hundredths of a second; selections shorter than 0.1 s are ignored.
        var s = Math.Round(Timeline.SelectionStart, 2);
        var en = Math.Round(Timeline.SelectionEnd, 2);
        if (en - s < 0.1)
        {
            return;
        }
        // 选区压着的已有挖空要并进去，免得区间重叠。
        var items = new List<CutRange>();
        var ns = s;
        var ne = en;
        // Any existing cut that overlaps or touches the range (within 1 ms) widens the new range
        // and is dropped; the others are kept. Example: cuts [10,20] and [40,50] with selection
        // 15–45 become one cut [10,50].
        foreach (var c in _current.Cuts.OrderBy(C => C.Start))
        {
            if (c.End < ns - 0.001 || c.Start > ne + 0.001)
            {
                items.Add(c);
            }
            else
            {
                ns = Math.Min(ns, c.Start);
                ne = Math.Max(ne, c.End);
            }
        }
        // Rejects a cut that would leave less than 0.1 s of the clip: on a 60 s clip, 59.95 s of
        // cuts triggers the warning.
        if (items.Sum(C => C.End - C.Start) + (ne - ns) >= _current.Duration - 0.1)
        {
            Msg.Warn(this, Translator.Get("EditorWholeErr")); // 至少要留下一点
            return;
        }
        items.Add(new CutRange(ns, ne));
        // Rebuilt in Start order, so Cuts stays sorted and free of overlaps for the timeline and
        // the filter.
        _current.Cuts.Clear();
        foreach (var c in items.OrderBy(C => C.Start))
        {
            _current.Cuts.Add(c);
        }
        Timeline.InvalidateVisual();
        UpdateCutsUi();
        UpdateTotal();
    }

    /// <summary>把选区并入保留部分，其余都挖掉；没挖过空时等价于左右两端各裁一刀。</summary>
    private void Keep_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _busy)
        {
            return;
        }
        var s = Math.Round(Timeline.SelectionStart, 2);
        var en = Math.Round(Timeline.SelectionEnd, 2);
        if (en - s < 0.1)
        {
            return;
        }
        // 没挖过空时只保留选区；挖过空时选区并入已保留的部分。
        var keeps = _current.Cuts.Count == 0 ? [] : _current.Kept;
        keeps.Add((s, en));
        keeps.Sort((A, B) => A.Start.CompareTo(B.Start));
        var merged = new List<(double Start, double End)>();
        foreach (var k in keeps)
        {
            // Kept ranges separated by 0.05 s or less are joined: (0,10) and (10.03,20) become
            // (0,20).
            if (merged.Count > 0 && k.Start <= merged[merged.Count - 1].End + 0.05)
            {
                merged[merged.Count - 1] = (merged[merged.Count - 1].Start, Math.Max(merged[merged.Count - 1].End, k.End));
            }
            else
            {
                merged.Add(k);
            }
        }
        _current.Cuts.Clear();
        // The cuts are rebuilt as the gaps around the merged keeps, and gaps of 0.05 s or less are
        // dropped. With a 60 s duration and keeps (10,20) and (30,40), the cuts are [0,10],
        // [20,30] and [40,60].
        var from = 0.0;
        foreach (var k in merged)
        {
            if (k.Start - from > 0.05)
            {
                _current.Cuts.Add(new CutRange(from, k.Start));
            }
            from = Math.Max(from, k.End);
        }
        if (_current.Duration - from > 0.05)
        {
            _current.Cuts.Add(new CutRange(from, _current.Duration));
        }
        Timeline.InvalidateVisual();
        UpdateTotal();
    }

    private void Uncut_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || _busy)
        {
            return;
        }
        // Each row's remove button carries its CutRange in Tag; removing the range puts that time
        // back into the output.
        if (((System.Windows.Controls.Button)sender).Tag is CutRange c)
        {
            _current.Cuts.Remove(c);
            Timeline.InvalidateVisual();
            UpdateCutsUi();
            UpdateTotal();
        }
    }

    /// <summary>选中裁剪记录就选中那一刀并跳到开头看一眼。</summary>
    private void ListCuts_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ListCuts.SelectedItem is not CutRange c)
        {
            return;
        }
        Timeline.SelectionStart = c.Start;
        Timeline.SelectionEnd = c.End;
        Timeline.Position = c.Start;
        TxtPos.Text = DisplayFormat.Time(c.Start);
        UpdateSelectionText();
        // The preview goes through the debounce timer, so quickly stepping through entries grabs
        // only the last one.
        _frameTimer.Stop();
        _frameTimer.Start();
    }

    private void UpdateTotal()
    {
        // Called after every edit to the list or to any cut. It also re-evaluates the empty-state
        // text and the move buttons.
        foreach (var c in _clips)
        {
            c.Refresh();
        }
        var kept = _clips.Sum(C => C.KeptSeconds);
        TxtTotal.Text = Translator.Format("EditorTotal", DisplayFormat.Time(kept), _clips.Count);
        // Apply needs either several clips to merge or at least one cut; a single uncut clip would
        // just reproduce its source.
        BtnApply.IsEnabled = !_busy && (_clips.Count > 1 || _clips.Any(C => C.Cuts.Count > 0));
        UpdateCutsUi();
        UpdateMoveButtons();
    }

    // ---- 预览帧 ----

    private async Task ShowFrameAsync(double seconds)
    {
        // Captures the clip now, so the frame comes from the clip that was current when the
        // request was made.
        var clip = _current;
        if (clip == null)
        {
            return;
        }
        var version = ++_frameVersion; // 拖动时只认最后那帧，免得远近两张图顺序对调
        // A random 8-hex-digit name keeps overlapping grabs from sharing one file.
        var jpg = Path.Combine(AppPaths.TempDir, "edit_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".jpg");
        try
        {
            // A stale result returns early, but finally still deletes its temporary JPEG.
            if (!await FFmpegTools.GrabFrameAsync(clip.Source.Path, seconds, jpg, 960) || version != _frameVersion)
            {
                return;
            }
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad; // 文件马上要删
            img.UriSource = new Uri(jpg);
            img.EndInit();
            // Freezing the bitmap lets it be assigned to the Image and shared safely across
            // threads.
            img.Freeze();
            ImgPreview.Source = img;
        }
        catch
        {
            // 读不到帧就保持上一张，别为预览弹窗
        }
        finally
        {
            try
            {
                File.Delete(jpg);
            }
            catch
            {
            }
        }
    }

    // ---- 生成 ----

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            try
            {
                _ffmpeg?.Kill(); // Kill后WaitForExit返回，由Apply_Click收尾
            }
            catch
            {
                // 进程可能刚好跑完了
            }
            return;
        }
        Close();
    }

    /// <summary>给命令行参数加上双引号，内部的双引号转义。</summary>
    private static string QuoteArgument(string s)
    {
        // For example, a"b becomes "a\"b".
        return "\"" + s.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>滤镜里的数字固定用半角小数点，不受系统区域设置影响。</summary>
    private static string Inv(double v)
    {
        // Examples: 12.5 gives "12.5", 3.14159 gives "3.142" and 10 gives "10".
        return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>输出放第一个文件旁边，旁边有同名的就在后面编号，不动任何原文件。</summary>
    private string UniqueOutput(string firstSource)
    {
        var dir = Path.GetDirectoryName(firstSource)!;
        var baseName = Path.GetFileNameWithoutExtension(firstSource);
        // For clip.mov it tries clip_edit.mp4, then clip_edit2.mp4, clip_edit3.mp4 and so on until
        // a name is free.
        var p = Path.Combine(dir, baseName + "_edit.mp4");
        var n = 2;
        while (File.Exists(p))
        {
            p = Path.Combine(dir, baseName + "_edit" + n + ".mp4");
            n++;
        }
        return p;
    }

    /// <summary>按保留段建-/filter_complex滤镜，同时给出段数和总时长（总时长是进度的分母）。
    /// 没有音轨的段用静音补齐。</summary>
    private string BuildFilter(out int segments, out double total)
    {
        var dw = _clips[0].Source.Media.DisplayWidth;
        var dh = _clips[0].Source.Media.DisplayHeight;
        // The canvas comes from the first clip, rounded down to even numbers with a minimum of 16:
        // 1921×1081 gives 1920×1080. The frame rate is the first clip's if it is above 1 and at
        // most 60, otherwise 30.
        var w = Math.Max(16, dw / 2 * 2);
        var h = Math.Max(16, dh / 2 * 2);
        var fps = _clips[0].Source.Media.Fps > 1 && _clips[0].Source.Media.Fps <= 60 ? _clips[0].Source.Media.Fps : 30;
        var body = new StringBuilder();
        var concat = new StringBuilder();
        segments = 0;
        total = 0;
        for (var i = 0; i < _clips.Count; i++)
        {
            var hasAudio = _clips[i].Source.Media.AudioCodec != null;
            foreach (var (s, en) in _clips[i].Kept)
            {
                // Each kept segment gets its own v{idx} and a{idx} labels, and total adds up their
                // lengths in seconds.
                var idx = segments++;
                total += en - s;
                // Trimming and then resetting timestamps makes every segment start at zero. Scale
                // plus pad letterboxes each one onto the shared canvas without distortion.
                body.Append($"[{i}:v]trim=start={Inv(s)}:end={Inv(en)},setpts=PTS-STARTPTS,")
                    // 缩放到统一画布。
                    .Append($"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setsar=1,")
                    .Append($"fps={Inv(fps)},format=yuv420p[v{idx}];\n");
                if (hasAudio)
                {
                    body.Append($"[{i}:a]atrim=start={Inv(s)}:end={Inv(en)},asetpts=PTS-STARTPTS,")
                        .Append($"aresample=48000,aformat=sample_rates=48000:channel_layouts=stereo[a{idx}];\n");
                }
                else
                {
                    // Generates silent 48 kHz stereo of exactly the segment's length, so every
                    // segment offers the audio input that concat with a=1 expects.
                    body.Append($"anullsrc=r=48000:cl=stereo,atrim=duration={Inv(en - s)},asetpts=PTS-STARTPTS[a{idx}];\n");
                }
                concat.Append($"[v{idx}][a{idx}]");
            }
        }
        // With two segments this ends in "[v0][a0][v1][a1]concat=n=2:v=1:a=1[v][a]".
        body.Append($"{concat}concat=n={segments}:v=1:a=1[v][a]");
        return body.ToString();
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _clips.Count == 0)
        {
            return;
        }
        var fc = BuildFilter(out var segments, out var total);
        // Guards against a graph with no segments, or with a total too small to act as the
        // progress divisor.
        if (segments == 0 || total < 0.1)
        {
            Msg.Warn(this, Translator.Get("EditorWholeErr"));
            return;
        }
        _output = UniqueOutput(_clips[0].Source.Path);

        // 滤镜走临时文件（-/filter_complex <file>），不塞进命令行。
        var script = Path.Combine(AppPaths.TempDir, "edit_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        File.WriteAllText(script, fc, new UTF8Encoding(false));
        var sb = new StringBuilder("-hide_banner -v error -nostats -y ");
        foreach (var c in _clips)
        {
            sb.Append("-i ").Append(QuoteArgument(c.Source.Path)).Append(' ');
        }
        sb.Append("-/filter_complex ").Append(QuoteArgument(script));

        sb.Append(" -map [v] -map [a] -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p -c:a aac -b:a 192k -movflags +faststart ");
        // -progress pipe:1 writes key=value progress lines to stdout, which are parsed below. -v
        // error and -nostats keep stderr limited to errors, which IsCancelled depends on.
        sb.Append("-progress pipe:1 ").Append(QuoteArgument(_output));

        SetBusy(true);

        var error = new StringBuilder();
        var ok = false;
        try
        {
            var psi = new ProcessStartInfo(AppPaths.FFmpegExe, sb.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            var p = Process.Start(psi)!;
            _ffmpeg = p;
            // Output callbacks run on pool threads, so the shared buffer is locked.
            p.ErrorDataReceived += delegate (object _, DataReceivedEventArgs ea)
            {
                if (ea.Data != null)
                {
                    lock (error)
                    {
                        error.AppendLine(ea.Data);
                    }
                }
            };
            p.OutputDataReceived += delegate (object _, DataReceivedEventArgs ea)
            {
                if (ea.Data == null || !ea.Data.StartsWith("out_time_us=", StringComparison.Ordinal))
                {
                    return;
                }
                // out_time_us is in microseconds: 30,000,000 against a 120 s total gives 25%. The
                // value is capped at 99 until the render finishes, and the UI update is sent
                // through the Dispatcher.
                if (long.TryParse(ea.Data.Substring(12), out var t) && t >= 0)
                {
                    var pct = Math.Min(99.0, t / 1_000_000.0 / total * 100);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BarProgress.Value = pct;
                        TxtTotal.Text = Translator.Format("EditorRendering", (int)pct);
                    }));
                }
            };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            // Waiting on a worker thread keeps the window responsive; a Kill from Cancel_Click
            // makes this wait return.
            await Task.Run(() => p.WaitForExit());
            // Success needs both exit code 0 and an output file on disk.
            ok = p.ExitCode == 0 && File.Exists(_output);
            _ffmpeg = null;
            p.Dispose();
        }
        catch (Exception ex)
        {
            lock (error)
            {
                error.AppendLine(ex.Message);
            }
        }
        finally
        {
            try { File.Delete(script); } catch { }
        }

        if (!ok)
        {
            // On any failure or cancel, the partial output is removed and the UI is unlocked
            // before the error is reported.
            try { if (File.Exists(_output)) File.Delete(_output); } catch { }
            SetBusy(false);
            UpdateTotal();
            string last;
            lock (error)
            {
                last = error.ToString().Trim();
            }
            LastError = last;
            // Empty stderr is treated as a user cancel and shows no message; otherwise only the
            // last 600 characters are shown.
            if (!IsCancelled(last))
            {
                Msg.Error(this, Translator.Format("EditorFailed", last.Length > 600 ? last.Substring(last.Length - 600) : last));
            }
            return;
        }

        ResultPath = _output;
        // Sources are recorded in list order, which is the order they appear in the output.
        UsedSources = _clips.Select(C => C.Source).ToList();
        SetBusy(false);
        Close();
    }

    /// <summary>Kill之后错误输出为空，拿这个区分“中断”和“真的失败”。</summary>
    private static bool IsCancelled(string stderr)
    {
        return string.IsNullOrWhiteSpace(stderr);
    }

    internal string? LastError;

    /// <summary>生成中只允许[取消]，免得改到一半的列表和正在写的文件对不上。</summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        BarProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BarProgress.Value = 0;
        ListClips.IsEnabled = !busy;
        ListCuts.IsEnabled = !busy;
        // The timeline and cut button come back only if a clip is selected.
        Timeline.IsEnabled = !busy && _current != null;
        BtnCut.IsEnabled = !busy && _current != null;
        BtnApply.IsEnabled = !busy;
        BtnCancel.Content = Translator.Get("Cancel");
        if (busy)
        {
            TxtTotal.Text = Translator.Format("EditorRendering", 0);
        }
        UpdateMoveButtons();
    }
}
