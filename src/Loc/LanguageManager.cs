/*
 * Supplies UI strings from per-language JSON files in a Languages folder next to the entry
 * assembly, through one shared instance. The current table is chosen from the UI culture at
 * startup and replaced whenever Language is set. Lookups try the current table, then the English
 * table, then return the key itself. Setting Language raises PropertyChanged for "Item[]" so
 * bindings to the indexer refresh.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EasyVideoCompressor.Loc
{
    /// <summary>
    /// 可插拔语言包：程序目录下 Languages/*.json（key → 字符串），缺项回退英文 en.json。
    /// </summary>
    public class LanguageManager : INotifyPropertyChanged
    {
        public static LanguageManager Instance { get; } = new LanguageManager();
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly JObject _default;
        private JObject _current;
        private string _dir;
        /// <summary>
        /// Any Chinese UI culture starts the name as zh-CN; every other culture starts it as en.
        /// </summary>
        private string _currentName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh-CN" : "en";

        private LanguageManager()
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location);
            _dir = Path.Combine(exeDir ?? ".", "Languages");
            _default = Load("en");
            var cur = System.Globalization.CultureInfo.CurrentUICulture.Name;
            _current = Load(cur);
            // If the exact culture file, e.g. zh-TW.json, is missing or empty, zh-CN is used for
            // Chinese cultures and en for all others.
            if (_current.Count == 0)
                _current = Load(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh-CN" : "en");
        }

        public string Language
        {
            get => _currentName;
            // The value is not checked; an unknown name loads an empty table, so every lookup
            // falls through to English.
            set { _currentName = value; _current = Load(value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]")); }
        }

        private JObject Load(string id)
        {
            // A missing, unreadable or malformed file yields an empty object instead of an
            // exception.
            try { return JObject.Parse(File.ReadAllText(Path.Combine(_dir, id + ".json"))); }
            catch { return new JObject(); }
        }

        // 查找顺序：当前语言 → 英文 → key 本身
        public string this[string key]
        {
            get
            {
                if (key == null) return "";
                // Values that are empty or only whitespace are treated as absent, so the lookup
                // moves on to the next table.
                if (_current.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v.ToString())) return v.ToString();
                if (_default.TryGetValue(key, out var d) && !string.IsNullOrWhiteSpace(d.ToString())) return d.ToString();
                return key;
            }
        }
    }
}
