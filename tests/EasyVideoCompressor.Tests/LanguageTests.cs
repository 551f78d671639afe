using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EasyVideoCompressor;
using EasyVideoCompressor.Loc;
using Newtonsoft.Json.Linq;
using Xunit;

// The language, the settings folder and the tool links are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyVideoCompressor.Tests
{
    public class LanguageTests : IDisposable
    {
        /// <summary>
        /// The Languages folder beside the entry assembly. When there is no entry assembly, the
        /// test assembly's folder is used instead.
        /// </summary>
        private static readonly string Dir = Path.Combine(
            Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? typeof(LanguageTests).Assembly.Location), "Languages");

        public LanguageTests()
        {
            // A throwaway pack: "Cancel" is blank and "Pair" takes two arguments.
            File.WriteAllText(Path.Combine(Dir, "xx-Test.json"),
                "{ \"Ok\": \"test-ok\", \"Cancel\": \"  \", \"Pair\": \"{0}|{1}\" }");
        }

        public void Dispose()
        {
            // Restores English before the pack is deleted, since the language is shared by every
            // test.
            LanguageManager.Instance.Language = "en";
            File.Delete(Path.Combine(Dir, "xx-Test.json"));
        }

        [Fact]
        public void LookupFallsFromPackToEnglishToKey()
        {
            var Changed = new List<string>();
            LanguageManager.Instance.PropertyChanged += (S, E) => Changed.Add(E.PropertyName);
            LanguageManager.Instance.Language = "xx-Test";

            // One change only: the indexer, as "Item[]", so bindings to it refresh.
            Assert.Equal(new[] { "Item[]" }, Changed);
            Assert.Equal("test-ok", Translator.Get("Ok"));
            // A blank entry falls through to the English pack.
            var English = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "en.json")));
            Assert.Equal((string)English["Cancel"], Translator.Get("Cancel"));
            // A key found in no pack comes back as itself.
            Assert.Equal("NoSuchKey", Translator.Get("NoSuchKey"));
            Assert.Equal("", LanguageManager.Instance[null]);
        }

        [Fact]
        public void FormatFillsArgumentsAndKeepsTextThatDoesNotFit()
        {
            LanguageManager.Instance.Language = "xx-Test";
            Assert.Equal("a|b", Translator.Format("Pair", "a", "b"));
            // With too few arguments, the raw text is returned instead of throwing.
            Assert.Equal("{0}|{1}", Translator.Format("Pair", "a"));
        }

        [Fact]
        public void PacksHoldTheSameKeysAndPlaceholders()
        {
            var English = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "en.json")));
            var Chinese = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "zh-CN.json")));
            Assert.Equal(Keys(English), Keys(Chinese));
            foreach (var P in English.Properties())
            {
                // Only {0} to {3} are compared, so higher placeholders go unchecked.
                for (int I = 0; I < 4; I++)
                {
                    string Mark = "{" + I + "}";
                    Assert.True(((string)P.Value).Contains(Mark) == ((string)Chinese[P.Name]).Contains(Mark), P.Name);
                }
            }
        }

        private static SortedSet<string> Keys(JObject Pack)
        {
            var Set = new SortedSet<string>();
            foreach (var P in Pack.Properties()) Set.Add(P.Name);
            return Set;
        }
    }
}
