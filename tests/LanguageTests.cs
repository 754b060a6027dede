/*
 * Locates the source folder from the test output directory and loads a language's XAML string file
 * into a Hashtable. It then checks that every language defines each key the source code looks up
 * through a literal uiStrings["..."] index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Spycheck.Tests
{
    public class LanguageTests
    {
        internal static string SourceFolder()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent folders until one holds src/program.cs; if none does,
            // GetDirectoryName returns null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "src", "program.cs")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "src");
        }

        internal static Hashtable LoadStrings(string language)
        {
            var document = new XmlDocument();
            document.Load(Path.Combine(SourceFolder(), LangSupport.Languages[language].OriginalString));
            var strings = new Hashtable();
            foreach (XmlElement entry in document.DocumentElement.ChildNodes)
                strings[entry.GetAttribute("Key", "http://schemas.microsoft.com/winfx/2006/xaml")] = entry.InnerText;
            return strings;
        }

        [Fact]
        public void EveryLanguageDefinesEveryKeyTheCodeLooksUp()
        {
            var keys = new HashSet<string>();
            foreach (string file in Directory.GetFiles(SourceFolder(), "*.cs"))
                foreach (Match match in Regex.Matches(File.ReadAllText(file), "uiStrings\\[\"([^\"]+)\"\\]"))
                    keys.Add(match.Groups[1].Value);
            // These checks make sure the scan actually found lookups, so an empty key set cannot
            // pass the loop below.
            Assert.Contains("MsgBoxChoosePortType", keys);
            Assert.Contains("ReportExposed", keys);

            foreach (string language in LangSupport.Languages.Keys)
            {
                Hashtable strings = LoadStrings(language);
                foreach (string key in keys)
                    Assert.True(strings.ContainsKey(key), language + " lacks " + key);
            }
        }
    }
}
