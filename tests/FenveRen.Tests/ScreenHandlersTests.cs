using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FenveRen.Tests
{
    public class ScreenHandlersTests
    {
        private static string SourceDir()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "001_FenveRen", "src")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "001_FenveRen", "src");
        }

        // The build does not check the events of the button controls (MyButtonClicked...) named in
        // XAML: they are bound by name when the window is made, and a missing handler or one of
        // another signature throws there. Each must be a method (object, RoutedEventArgs) of the
        // window's class.
        [Fact]
        public void EveryButtonEventInTheScreensHasItsHandler()
        {
            string src = SourceDir();
            Dictionary<string, string> code = new Dictionary<string, string>();
            foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            {
                code[file] = File.ReadAllText(file);
            }

            int checkedHandlers = 0;
            foreach (string xamlFile in Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories))
            {
                string xaml = File.ReadAllText(xamlFile);
                Match cls = Regex.Match(xaml, @"x:Class=""[\w.]*\.(\w+)""");
                if (!cls.Success)
                {
                    continue;
                }
                string classCode = "";
                foreach (string text in code.Values)
                {
                    if (Regex.IsMatch(text, @"partial class " + cls.Groups[1].Value + @"\b"))
                    {
                        classCode += text;
                    }
                }
                foreach (Match ev in Regex.Matches(xaml, @"\bMyButton\w*=""(\w+)"""))
                {
                    string handler = ev.Groups[1].Value;
                    Assert.True(Regex.IsMatch(classCode, @"void\s+" + handler + @"\s*\(\s*(System\.)?[oO]bject\s+\w+\s*,\s*(System\.Windows\.)?RoutedEventArgs\s+\w+\s*\)"),
                        Path.GetFileName(xamlFile) + ": " + handler);
                    checkedHandlers++;
                }
            }
            Assert.True(checkedHandlers > 50);
        }
    }
}
