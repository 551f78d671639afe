/*
 * Supplies localized text to XAML and to code. The markup extension returns a one-way binding to
 * the language manager's indexer for a key. The static helper reads the indexer once and formats
 * the result.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace EasyVideoCompressor
{
    [MarkupExtensionReturnType(typeof(object))]
    public class TrExtension : MarkupExtension
    {
        public TrExtension() { }
        public TrExtension(string Key) { this.Key = Key; }

        [ConstructorArgument("Key")]
        public string Key { get; set; }

        public string StringFormat { get; set; }

        public override object ProvideValue(IServiceProvider ServiceProvider)
        {
            // The path wraps the key in brackets to address the indexer, e.g. Key "Title" gives
            // the path "[Title]".
            var binding = new Binding($"[{Key}]")
            {
                Source = EasyVideoCompressor.Loc.LanguageManager.Instance,
                Mode = BindingMode.OneWay
            };
            if (!string.IsNullOrEmpty(StringFormat)) binding.StringFormat = StringFormat;
            return binding.ProvideValue(ServiceProvider);
        }
    }

    public static class Translator
    {
        public static string Get(string Key) => EasyVideoCompressor.Loc.LanguageManager.Instance[Key];

        public static string Format(string Key, params object[] Args)
        {
            var s = Get(Key);
            // If the text's placeholders don't fit Args, e.g. "{2}" with one argument,
            // string.Format throws and the unformatted text is returned.
            try { return string.Format(s, Args); }
            catch (System.FormatException) { return s; }
        }
    }
}
