/*
 * Switches the color theme at runtime and can start a new copy of the app. Apply records the
 * chosen name in Current and then replaces every merged resource dictionary with a fresh one
 * loaded from the same source URI. ColorsFile and ThemeColors read Current when they are built, so
 * a dictionary constructed after the switch picks the matching colors file. StartNewInstance
 * launches the same executable with cleaned arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace EasyVideoCompressor.Models
{
    /// <summary>
    /// Switches the color theme at runtime by reloading the merged dictionaries.
    /// </summary>
    public static class ThemeManager
    {
        public const string Default = "Default";
        public const string Claude = "Claude";

        internal static string ColorsFile
        {
            // Any value other than the second theme maps to the default colors file.
            get { return Current == Claude ? "Theme.Claude.xaml" : "Theme.Default.xaml"; }
        }

        public static string[] Themes { get; } = { Default, Claude };
        public static string Current { get; private set; } = Default;

        /// <summary>Reloads the merged dictionaries; every DynamicResource-bound control updates live.</summary>
        public static void Apply(string Theme)
        {
            // An unknown name falls back to Default, and asking for the theme that is already
            // current does nothing.
            if (!Themes.Contains(Theme))
            {
                Theme = Default;
            }
            if (Theme == Current)
            {
                return;
            }
            Collection<ResourceDictionary> Merged = Application.Current.Resources.MergedDictionaries;
            // The sources are captured before Clear so the dictionaries can be re-added in their
            // original order.
            List<Uri> Original = Merged.Select(M => M.Source).ToList();
            // Set before reloading so that anything reading ColorsFile during the reload sees the
            // new theme.
            Current = Theme;
            try
            {
                Merged.Clear();
                foreach (Uri Src in Original)
                {
                    Merged.Add(new ResourceDictionary { Source = Src });
                }
            }
            catch (Exception Ex)
            {
                // On a load error the warning is traced, Current reverts to Default and the
                // dictionaries are loaded again from the same URIs.
                Trace.TraceWarning(string.Format("Theme '{0}' failed: {1}", Theme, Ex));
                Current = Default;
                Merged.Clear();
                foreach (Uri Src in Original)
                {
                    Merged.Add(new ResourceDictionary { Source = Src });
                }
            }
        }

        /// <summary>
        /// Applies the same quoting rules as EvcVideoRunner.Quote; C:\a b\ becomes "C:\a b\\".
        /// </summary>
        private static string Quote(string Arg)
        {
            if (Arg.Length > 0 && Arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return Arg;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder("\"");
            int slashes = 0;
            foreach (char c in Arg)
            {
                if (c == '\\')
                {
                    slashes++;
                }
                else if (c == '"')
                {
                    sb.Append('\\', slashes * 2 + 1).Append('"');
                    slashes = 0;
                }
                else
                {
                    sb.Append('\\', slashes).Append(c);
                    slashes = 0;
                }
            }
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }

        public static bool RestartOnExit { get; set; }

        /// <summary>
        /// Starts a new instance with the current arguments; --theme, --snapshot,
        /// --reset and --restart are stripped and --restart is appended.
        /// </summary>
        public static void StartNewInstance()
        {
            try
            {
                // Skip(1) drops the executable path that GetCommandLineArgs puts first.
                List<string> Args = Environment.GetCommandLineArgs().Skip(1).ToList();
                List<string> Cleaned = new List<string>();
                for (int I = 0; I < Args.Count; I++)
                {
                    // The option name is the part before '=', lowercased, so --Theme=dark and
                    // --theme dark are both recognized.
                    string Name = Args[I].Split('=')[0].ToLowerInvariant();
                    if (Name == "--reset" || Name == "--restart")
                    {
                        continue;
                    }
                    if (Name == "--theme" || Name == "--snapshot")
                    {
                        // In the two-token form the following argument is the value and is skipped
                        // too. For example, a.mp4 --theme dark --reset becomes a.mp4 --restart.
                        if (!Args[I].Contains("=") && I + 1 < Args.Count)
                        {
                            I++; // skip the value token
                        }
                        continue;
                    }
                    Cleaned.Add(Args[I]);
                }
                Cleaned.Add("--restart");
                Process.Start(new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    Arguments = string.Join(" ", Cleaned.Select(Quote)),
                    UseShellExecute = false
                });
            }
            catch (Exception Ex)
            {
                Trace.TraceWarning(string.Format("Restart failed: {0}", Ex));
            }
        }
    }

    /// <summary>Loads the colors dictionary of the current theme.</summary>
    public class ThemeColors : ResourceDictionary
    {
        public ThemeColors()
        {
            // Points into this assembly's Style folder. The file is fixed by Current at
            // construction, so a later Apply does not change an existing instance.
            Source = new Uri("pack://application:,,,/EasyVideoCompressor;component/Style/" + ThemeManager.ColorsFile, UriKind.Absolute);
        }
    }
}
