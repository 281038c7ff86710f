/*
 * Scans every .cs file under 001_FenveRen/src with a regex for file paths written as literals and
 * checks each match against the build output. Image URIs must be among the WPF resources compiled
 * into FenveRen.exe, and Data paths must exist beside the exe with a nonzero length.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveRen.Tests
{
    public class PlaceholderFilesTests
    {
        private static readonly string m_outputDir = AppDomain.CurrentDomain.BaseDirectory;

        private static string SourceDir()
        {
            DirectoryInfo dir = new DirectoryInfo(m_outputDir);
            // Climbs from the test output folder until a parent holds 001_FenveRen/src, so the
            // tests must run from a build inside the source tree.
            while (!Directory.Exists(Path.Combine(dir.FullName, "001_FenveRen", "src")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "001_FenveRen", "src");
        }

        private static List<string> NamesInCode(string pattern)
        {
            List<string> names = new List<string>();
            foreach (string file in Directory.GetFiles(SourceDir(), "*.cs", SearchOption.AllDirectories))
            {
                foreach (Match m in Regex.Matches(File.ReadAllText(file), pattern))
                {
                    // Source text writes backslashes doubled inside ordinary literals, so the
                    // pairs are halved: Data\\a.png in the file becomes Data\a.png.
                    names.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                }
            }
            return names;
        }

        // Every pack://application image URI in the screens must be a Resource of FenveRen.exe, or
        // the window or dialog that loads it throws. "/../Images/x" resolves to "/Images/x".
        [Fact]
        public void EveryPackImageTheScreensLoadIsAResource()
        {
            Assembly fenveRen = Assembly.LoadFrom(Path.Combine(m_outputDir, "FenveRen.exe"));
            HashSet<string> keys = new HashSet<string>();
            // Keys in g.resources are lowercase relative paths, which is why each name is
            // lowercased before the lookup.
            using (ResourceReader reader = new ResourceReader(fenveRen.GetManifestResourceStream("FenveRen.g.resources")))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    keys.Add((string)entry.Key);
                }
            }

            // Captures from Images/ up to the closing quote, skipping an optional ../ in front.
            List<string> names = NamesInCode(@"pack://application:,,,/(?:\.\./)?(Images/[^""]+)""");
            Assert.NotEmpty(names);
            foreach (string name in names)
            {
                Assert.Contains(name.ToLowerInvariant(), keys);
            }
        }

        // The Data\ files the code opens by a relative path are copied beside the exe.
        [Fact]
        public void EveryDataFileTheCodeOpensIsBesideTheExe()
        {
            List<string> names = NamesInCode(@"""(Data\\{1,2}[A-Za-z_\\]+\.(?:png|wav|jpg))""");
            Assert.NotEmpty(names);
            foreach (string name in names)
            {
                // Backslashes are turned into the platform separator before the path is joined to
                // the output folder.
                FileInfo file = new FileInfo(Path.Combine(m_outputDir, name.Replace('\\', Path.DirectorySeparatorChar)));
                Assert.True(file.Exists && file.Length > 0, name);
            }
        }
    }
}
