using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using EasyVideoCompressor.Licensing;
using EasyVideoCompressor.Models;
using EasyVideoCompressor.Views;
using Tao.CustomControl;

namespace EasyVideoCompressor
{
    /// <summary>
    /// The application's main window.
    /// </summary>
    public partial class MainWindow : AppWindow
    {
        private readonly ObservableCollection<FileItem> _files = new ObservableCollection<FileItem>();
        /// <summary>
        /// The config the next Start saves: a copy of the chosen preset, or an imported file.
        /// </summary>
        private VideoConfig _config = new VideoConfig();
        /// <summary>
        /// The running batch, or null; while it is set, Start acts as Cancel.
        /// </summary>
        private EvcVideoRunner _runner;
        /// <summary>
        /// Bumped on every preview request; a frame whose number is no longer current is dropped.
        /// </summary>
        private int _frameVersion;

        public MainWindow()
        {
            InitializeComponent();
            ListFiles.ItemsSource = _files;
            ComboAspectMode.ItemsSource = new[]
            {
                new Choice(Translator.Get("AspectCrop"), "crop"),
                new Choice(Translator.Get("AspectBlur"), "blur")
            };
            ComboPreset.ItemsSource = Presets.BuiltIn();
            ComboPreset.SelectedIndex = 0;
            UpdateTitle();
            // Activation and reset both raise Changed; the trial text in the title follows them.
            LicenseService.Changed += UpdateTitle;
            Closed += (S, E) => LicenseService.Changed -= UpdateTitle;
        }

        /// <summary>
        /// The product name, and while unregistered the trial's state, as RegisterWindow shows it.
        /// </summary>
        private void UpdateTitle()
        {
            var Status = LicenseService.GetStatus();
            Title = Status.Registered ? App.ProductName
                : App.ProductName + " - " + (Status.TrialExpired
                    ? Translator.Get("RegTrialExpired")
                    : Translator.Format("RegTrialLeft", Status.TrialDaysLeft));
        }

        private void Window_ContentRendered(object Sender, EventArgs E)
        {
            // Only now, once this window is shown: a dialog closed before it would be the last
            // window, and closing it would end the application.
            if (LicenseService.ShouldNagUnregistered) RegisterWindow.ShowDialogFor(this);
        }

        // ---- Files ----

        private void Add_Click(object Sender, RoutedEventArgs E)
        {
            var Dialog = new OpenFileDialog { Multiselect = true };
            if (Dialog.ShowDialog(this) != true) return;
            foreach (string Path in Dialog.FileNames) AddFile(Path);
        }

        /// <summary>
        /// Adds a row and probes it; a file that fails stays in the list, marked failed.
        /// </summary>
        private async void AddFile(string Path, int Index = -1)
        {
            var Item = new FileItem(Path);
            _files.Insert(Index < 0 ? _files.Count : Index, Item);
            try
            {
                Item.Media = await FFmpegTools.ProbeAsync(Path);
                Item.Info = MediaText(Item.Media);
            }
            catch (Exception Ex)
            {
                Item.State = FileState.Failed;
                Item.StatusTip = Ex.Message;
            }
        }

        private static string MediaText(MediaInfo Media) =>
            $"{Media.DisplayWidth}x{Media.DisplayHeight} · {DisplayFormat.Time(Media.Duration)} · {DisplayFormat.Size(Media.Size)}";

        private void Remove_Click(object Sender, RoutedEventArgs E)
        {
            foreach (var Item in ListFiles.SelectedItems.Cast<FileItem>().ToList()) _files.Remove(Item);
        }

        /// <summary>
        /// Opens the selected rows that have Media in the editor, in list order; its result
        /// replaces the sources it used, at the place of the first of them.
        /// </summary>
        private void Edit_Click(object Sender, RoutedEventArgs E)
        {
            var Items = _files.Where(F => F.Media != null && ListFiles.SelectedItems.Contains(F)).ToList();
            if (Items.Count == 0) return;
            var Editor = VideoEditorWindow.ShowFor(this, Items);
            if (Editor == null) return;
            int Index = Editor.UsedSources.Select(F => _files.IndexOf(F)).Where(I => I >= 0).DefaultIfEmpty(_files.Count).Min();
            foreach (var Used in Editor.UsedSources) _files.Remove(Used);
            AddFile(Editor.ResultPath, Index);
        }

        // ---- Preview ----

        private void ListFiles_SelectionChanged(object Sender, System.Windows.Controls.SelectionChangedEventArgs E)
        {
            _ = ShowFrameAsync(ListFiles.SelectedItem as FileItem);
        }

        /// <summary>
        /// A frame of the row in the crop preview, loaded as VideoEditorWindow loads its frames.
        /// </summary>
        private async Task ShowFrameAsync(FileItem Item)
        {
            var Version = ++_frameVersion;
            if (Item?.Media == null)
            {
                Preview.Source = null;
                return;
            }
            var Jpg = Path.Combine(AppPaths.TempDir, "preview_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".jpg");
            try
            {
                if (!await FFmpegTools.GrabFrameAsync(Item.Path, Item.Media.Duration / 2, Jpg) || Version != _frameVersion)
                {
                    return;
                }
                var Img = new BitmapImage();
                Img.BeginInit();
                Img.CacheOption = BitmapCacheOption.OnLoad; // the file is deleted below
                Img.UriSource = new Uri(Jpg);
                Img.EndInit();
                Img.Freeze();
                Preview.Source = Img;
            }
            catch
            {
                // Without a frame the preview keeps the last one.
            }
            finally
            {
                try { File.Delete(Jpg); } catch { }
            }
        }

        /// <summary>
        /// Shows the current config's Aspect section in the preview and the mode choice.
        /// </summary>
        private void RefreshPreview()
        {
            AspectSection Aspect = _config.Aspect;
            Preview.Ratio = Aspect.Enabled ? ParseRatio(Aspect.Ratio) : 0;
            Preview.Mode = Aspect.Mode;
            Preview.AnchorX = Aspect.AnchorX;
            Preview.AnchorY = Aspect.AnchorY;
            Preview.Region = Aspect.Region == null ? Rect.Empty : new Rect(Aspect.Region.X, Aspect.Region.Y, Aspect.Region.W, Aspect.Region.H);
            ComboAspectMode.SelectedValue = Aspect.Mode;
            ComboAspectMode.IsEnabled = Aspect.Enabled;
        }

        /// <summary>"9:16" gives 9/16; anything else 0, which shows no cut-out.</summary>
        private static double ParseRatio(string Ratio)
        {
            var Parts = (Ratio ?? "").Split(':');
            var Inv = System.Globalization.CultureInfo.InvariantCulture;
            return Parts.Length == 2 && double.TryParse(Parts[0], System.Globalization.NumberStyles.Float, Inv, out double W)
                && double.TryParse(Parts[1], System.Globalization.NumberStyles.Float, Inv, out double H) && W > 0 && H > 0 ? W / H : 0;
        }

        private void Preview_AnchorChanged(object Sender, EventArgs E)
        {
            _config.Aspect.AnchorX = Preview.AnchorX;
            _config.Aspect.AnchorY = Preview.AnchorY;
        }

        private void Preview_RegionChanged(object Sender, EventArgs E)
        {
            Rect R = Preview.Region;
            _config.Aspect.Region = R.IsEmpty ? null : new RegionRect { X = R.X, Y = R.Y, W = R.Width, H = R.Height };
        }

        private void ResetRegion_Click(object Sender, RoutedEventArgs E) => Preview.ResetRegion();

        // ---- Options ----

        private void Preset_SelectionChanged(object Sender, System.Windows.Controls.SelectionChangedEventArgs E)
        {
            if (ComboPreset.SelectedItem is not Preset P) return;
            _config = P.Config.Clone();
            RefreshPreview();
        }

        private void AspectMode_SelectionChanged(object Sender, System.Windows.Controls.SelectionChangedEventArgs E)
        {
            if (ComboAspectMode.SelectedValue is not string Mode) return;
            _config.Aspect.Mode = Mode;
            Preview.Mode = Mode;
        }

        private void Browse_Click(object Sender, RoutedEventArgs E)
        {
            var Dialog = new OpenFolderDialog();
            if (Dialog.ShowDialog(this) == true) TxtOutput.Text = Dialog.FolderName;
        }

        private void Import_Click(object Sender, RoutedEventArgs E)
        {
            var Dialog = new OpenFileDialog();
            if (Dialog.ShowDialog(this) != true) return;
            try
            {
                var Loaded = VideoConfig.Load(Dialog.FileName);
                // The imported config is no longer any preset.
                ComboPreset.SelectedIndex = -1;
                _config = Loaded;
                RefreshPreview();
            }
            catch (Exception Ex)
            {
                Msg.Error(this, Ex.Message);
            }
        }

        // ---- Run ----

        private async void Start_Click(object Sender, RoutedEventArgs E)
        {
            if (_runner != null)
            {
                _runner.Cancel();
                return;
            }
            if (!EvcVideoRunner.IsAvailable)
            {
                Msg.Error(this, Translator.Get("ErrNoEvcVideo"));
                return;
            }
            if (LicenseService.IsTrialExpired)
            {
                RegisterWindow.ShowDialogFor(this);
                if (!LicenseService.IsRegistered) return;
            }
            // Rows that could not be probed are left out; an event's Id is the row's line here.
            List<FileItem> Items = _files.Where(F => F.Media != null).ToList();
            if (Items.Count == 0) return;

            string ConfigPath = Path.Combine(AppPaths.TempDir, "run.evc");
            try
            {
                _config.Save(ConfigPath);
            }
            catch (LicenseRequiredException Ex)
            {
                Msg.Error(this, Ex.Message);
                RegisterWindow.ShowDialogFor(this);
                return;
            }
            string ListPath = Path.Combine(AppPaths.TempDir, "run-inputs.txt");
            EvcVideoRunner.WriteInputList(ListPath, Items.Select(F => (F.Path, (string)null)));

            foreach (var Item in Items)
            {
                Item.State = FileState.Waiting;
                Item.Progress = 0;
                Item.StatusTip = null;
            }
            var Runner = new EvcVideoRunner();
            // Both events come from pool threads.
            Runner.EventReceived += Evt => Dispatcher.BeginInvoke(new Action(() => OnRunEvent(Runner, Items, Evt)));
            Runner.LogLine += Line => Trace.WriteLine(Line);
            SetRunning(Runner);
            try
            {
                await Runner.RunAsync(EvcVideoRunner.BuildArguments(ConfigPath, ListPath, TxtOutput.Text.Trim()));
            }
            catch (Exception Ex)
            {
                Msg.Error(this, Ex.Message);
            }
            finally
            {
                SetRunning(null);
            }
        }

        private void OnRunEvent(EvcVideoRunner Runner, List<FileItem> Items, RunEvent Evt)
        {
            FileItem Item = Evt.Id >= 0 && Evt.Id < Items.Count ? Items[Evt.Id] : null;
            if (Item == null && Evt.Event != "summary") return;
            switch (Evt.Event)
            {
                case "start":
                    Item.State = FileState.Processing;
                    break;
                case "progress":
                    Item.Progress = Evt.Fraction;
                    if (Evt.Overall.HasValue) BarOverall.Value = Evt.Overall.Value;
                    break;
                case "done":
                    Item.State = FileState.Done;
                    Item.OutputPath = Evt.Output;
                    Item.OutputBytes = Evt.Bytes;
                    Item.Info = MediaText(Item.Media) + " → " + DisplayFormat.Size(Evt.Bytes);
                    break;
                case "skipped":
                    Item.State = FileState.Skipped;
                    Item.StatusTip = Evt.Reason;
                    break;
                case "failed":
                    Item.State = FileState.Failed;
                    Item.StatusTip = Evt.Message;
                    break;
                case "summary":
                    BarOverall.Value = BarOverall.Maximum;
                    if (!Runner.CancelRequested)
                        Msg.Info(this, Translator.Format("RunSummary", Evt.Ok, Evt.Failed, Evt.Skipped));
                    break;
            }
        }

        /// <summary>
        /// While a batch runs, Start becomes Cancel and the list and options are locked.
        /// </summary>
        private void SetRunning(EvcVideoRunner Runner)
        {
            _runner = Runner;
            BtnStart.Content = Translator.Get(Runner != null ? "Cancel" : "MainStart");
            ListFiles.IsEnabled = PanelFileButtons.IsEnabled = PanelOptions.IsEnabled = Runner == null;
            if (Runner != null) BarOverall.Value = 0;
        }

        // ---- Settings and registration ----

        private void Settings_Click(object Sender, RoutedEventArgs E) => SettingsWindow.ShowDialogFor(this);

        private void Register_Click(object Sender, RoutedEventArgs E) => RegisterWindow.ShowDialogFor(this);

        /// <summary>
        /// Closes the window, and with it the application; App.OnExit then starts a new instance.
        /// </summary>
        public void RestartApp()
        {
            ThemeManager.RestartOnExit = true;
            Close();
        }
    }
}
