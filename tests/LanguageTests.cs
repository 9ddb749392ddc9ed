using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace OutlookExpanderStyle.Tests
{
    public class LanguageTests
    {
        /// <summary>App.CurrentLanguage merges Resources\StringResources_&lt;lang&gt;.xaml, which WPF loads
        /// from the program's g.resources.</summary>
        [Fact]
        public void BuiltProgramHoldsEveryLanguageDictionary()
        {
            // tests/bin/<configuration>/net10.0 to 001_OutlookExpanderStyle/src/bin/<configuration>/net10.0-windows
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string program = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..",
                "001_OutlookExpanderStyle", "src", "bin", configuration, "net10.0-windows", "OutlookExpanderStyle.dll"));

            using (var stream = Assembly.LoadFile(program).GetManifestResourceStream("OutlookExpanderStyle.g.resources"))
            using (var reader = new ResourceReader(stream))
            {
                // WPF stores each compiled .xaml as a lowercase .baml entry in g.resources, so
                // names are matched in that form.
                var names = reader.Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
                // Each listed language must have its own compiled dictionary; any one missing
                // fails the test.
                foreach (string lang in new[] { "zh-tw", "zh-cn", "ja-jp", "fr-fr", "de-de", "it-it", "pt-pt", "es-es", "nl-nl", "ko-kr" })
                    Assert.Contains("resources/stringresources_" + lang + ".baml", names);
            }
        }
    }
}
