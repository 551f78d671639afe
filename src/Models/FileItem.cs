/*
 * Bindable list row for one source file. Path, name and size text are set at construction, and a
 * run later updates State, Progress, StatusTip, OutputPath and OutputBytes. Setting State or Clip
 * also raises change notifications for the properties computed from them, so the status text,
 * brush, progress bar and clip label refresh together.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;


namespace EasyVideoCompressor.Models
{
    public class FileItem : Tao.Mvvm.BindableBase
    {
        public FileItem(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            Info = DisplayFormat.Size(SafeLength(path));
        }
        /// <summary>
        /// A missing or unreadable file counts as 0 bytes, which DisplayFormat.Size shows as 1 KB.
        /// </summary>
        private static long SafeLength(string Path) { try { return new FileInfo(Path).Length; } catch { return 0; } }

        public string Path { get; }
        public string Name { get; }
        public MediaInfo Media { get; set; }

        private string _info;
        public string Info { get => _info; set => SetProperty(ref _info, value); }

        private FileState _state;
        public FileState State
        {
            get => _state;
            // Status, StatusBrush and ProgressVisibility have no setters, so their notifications
            // go out here, and only when SetProperty reports an actual change.
            set { if (SetProperty(ref _state, value)) { RaisePropertyChanged("Status"); RaisePropertyChanged("StatusBrush"); RaisePropertyChanged("ProgressVisibility"); } }
        }

        private double _progress;
        public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

        private string _statusTip;
        public string StatusTip { get => _statusTip; set => SetProperty(ref _statusTip, value); }

        public string OutputPath { get; set; }

        /// <summary>Per-file clip range, or null.</summary>
        private TimeRange _clip;
        public TimeRange Clip
        {
            get => _clip;
            set
            {
                if (SetProperty(ref _clip, value))
                {
                    RaisePropertyChanged("ClipLabel");
                    RaisePropertyChanged("ClipVisibility");
                }
            }
        }
        /// <summary>
        /// Empty when there is no clip. Otherwise start and end are formatted by
        /// DisplayFormat.Time, so 65 s to 125 s reads as 01:05 and 02:05.
        /// </summary>
        public string ClipLabel => _clip == null ? "" : Translator.Format("ClipLabel", DisplayFormat.Time(_clip.Start), DisplayFormat.Time(_clip.End));
        public Visibility ClipVisibility => _clip == null ? Visibility.Collapsed : Visibility.Visible;

        public long OutputBytes { get; set; }

        public string Root { get; set; }

        public string Status
        {
            get
            {
                // Any state other than these four shows no status text.
                return State == FileState.Processing ? Translator.Get("StateProcessing")
                    : State == FileState.Done ? Translator.Get("StateDone")
                    : State == FileState.Failed ? Translator.Get("StateFailed")
                    : State == FileState.Skipped ? Translator.Get("StateSkipped") : "";
            }
        }
        public Brush StatusBrush
        {
            get
            {
                // A key missing from the application resources falls back to gray.
                string Key = State == FileState.Failed ? "Brush.Danger" : State == FileState.Done ? "Brush.Success" : "Brush.TextSecondary";
                return Application.Current.TryFindResource(Key) as Brush ?? Brushes.Gray;
            }
        }
        public Visibility ProgressVisibility { get { return State == FileState.Processing ? Visibility.Visible : Visibility.Collapsed; } }
    }
}
