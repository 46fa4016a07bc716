/*
 * Checks that each shipped language dictionary defines every key that MainWindow's code-behind
 * requests. It finds the src folder above the test output, pulls literal GetContent keys out of
 * MainWindow.xaml.cs with a regex, and compares them with the x:Key attributes on the dictionary's
 * top-level elements.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MsCssPro.Replace.Tests
{
    // WPF does not run here, so the shipped dictionaries are read as XML and checked against
    // the keys that MainWindow reads through LanguageHelper.GetContent.
    public class LanguageDictionaryTests
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Theory]
        [InlineData("English.xaml")]
        [InlineData("Chinese.xaml")]
        public void DictionaryHoldsEveryKeyTheWindowReads(string file)
        {
            string src = FindSrc();
            string code = File.ReadAllText(Path.Combine(src, "MainWindow.xaml.cs"));
            // Only literal keys made of word characters are caught, so a key passed as a variable
            // is never checked.
            var wanted = Regex.Matches(code, @"GetContent\(""(\w+)""\)").Select(m => m.Groups[1].Value).Distinct().ToList();
            var keys = XDocument.Load(Path.Combine(src, "lang", file)).Root!.Elements()
                .Select(e => (string?)e.Attribute(Xaml + "Key"));

            // Without this check, a regex that matched nothing would let the Except check pass
            // with no keys compared.
            Assert.NotEmpty(wanted);
            Assert.Empty(wanted.Except(keys));
        }

        private static string FindSrc()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "MainWindow.xaml.cs")))
            {
                // At the filesystem root Parent is null, so the search ends with this exception
                // instead of looping forever.
                dir = dir.Parent ?? throw new DirectoryNotFoundException("src/ not found above the test's folder");
            }
            return Path.Combine(dir.FullName, "src");
        }
    }
}
