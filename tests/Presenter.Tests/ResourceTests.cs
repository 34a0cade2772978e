/*
 * Checks that the en-US and zh-CN dictionaries define identical keys and that every key the source
 * reads exists in English. Every .cs and .xaml file under src is scanned with regular expressions
 * for three lookup forms.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Presenter.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// Five levels up from the test output folder is taken as the repository root, matching
        /// tests/Presenter.Tests/bin/&lt;config&gt;/&lt;framework&gt;.
        /// </summary>
        private static readonly string Source = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../../../src"));

        private static HashSet<string> Keys(string culture)
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var dictionary = XDocument.Load(Path.Combine(Source, "Presenter/Resources", culture, "Dictionary.xaml"));
            // Each top-level element's x:Key becomes an entry. A keyless element adds null, and
            // duplicate keys collapse into one.
            return dictionary.Root.Elements().Select(e => (string)e.Attribute(x + "Key")).ToHashSet();
        }

        [Fact]
        public void EveryStringTheViewsReadIsInBothLanguages()
        {
            var english = Keys("en-US");
            // Set equality ignores order, so neither culture may have a missing or extra key.
            Assert.Equal(english, Keys("zh-CN"));

            var read = new HashSet<string>();
            foreach (var file in Directory.EnumerateFiles(Source, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")))
            {
                var text = File.ReadAllText(file);
                // Group 1 matches GetResource("Name") calls and group 2 matches DynamicResource
                // Name} bindings. Only literal word-character names match, so keys built at run
                // time are not seen.
                foreach (Match m in Regex.Matches(text, @"GetResource\(""(\w+)""\)|DynamicResource (\w+)\}"))
                    read.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                // The second and third MsgWnd.Show arguments are both keys.
                foreach (Match m in Regex.Matches(text, @"MsgWnd\.Show\([^,]+,\s*""(\w+)"",\s*""(\w+)"""))
                {
                    read.Add(m.Groups[1].Value);
                    read.Add(m.Groups[2].Value);
                }
            }
            // Requiring more than 100 keys guards against a scan that finds nothing, such as one
            // with a wrong source path, which would make the Except check pass vacuously.
            Assert.True(read.Count > 100);
            Assert.Empty(read.Except(english));
        }
    }
}
