/*
 * Stores the user's language and theme as indented UTF-8 JSON without a BOM in the data directory,
 * and applies them at runtime. Load returns defaults when the file is missing or unreadable, or
 * when it holds JSON null. Save only logs a warning on failure. Apply sets the language only when
 * it is not "auto", then applies the theme.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using EasyVideoCompressor.Loc;
using Newtonsoft.Json;

namespace EasyVideoCompressor.Models;

/// <summary>用户偏好设置，保存到<see cref="AppPaths.DataDir"/>下的JSON文件。
/// 语言为auto时不改界面语言。</summary>
public class AppSettings
{
    public string Language { get; set; } = DefaultLanguage;
    public string Theme { get; set; } = ThemeManager.Default;

    public const string LanguageAuto = "auto";
    public const string DefaultLanguage = "zh-CN";

    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // The ?? covers a file whose content deserializes to null, such as the literal
                // null.
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new AppSettings();
            }
        }
        catch (Exception)
        {
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Save settings failed: " + ex.Message);
        }
    }

    /// <summary>应用语言与主题。</summary>
    public void Apply()
    {
        if (Language != LanguageAuto)
        {
            LanguageManager.Instance.Language = Language;
        }
        ThemeManager.Apply(Theme);
    }
}
