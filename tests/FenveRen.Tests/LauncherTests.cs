using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace FenveRen.Tests
{
    // The launcher's Program class is internal, so its update step is reached by name. It works
    // relative to the current directory, which each test sets to a folder of its own.
    public class LauncherTests
    {
        private static bool CopyUpdatedFileToMainDirectory(string updateFileName, string destFileFullPath, string destFileName)
        {
            MethodInfo copy = Type.GetType("FenveRenLauncher.Program, FenveRenLauncher").GetMethod("CopyUpdatedFileToMainDirectory");
            return (bool)copy.Invoke(null, new object[] { updateFileName, destFileFullPath, destFileName });
        }

        // Two same-named files of different folders are recycled within the same second, so the
        // second old file must not collide with the first in Admin\Recycled.
        [Fact]
        public void SameNamedFilesUpdatedTogether_AreBothReplaced()
        {
            string oldDirectory = Environment.CurrentDirectory;
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            Environment.CurrentDirectory = directory;
            try
            {
                foreach (string folder in new[] { "a", "b" })
                {
                    File.WriteAllText("staged_" + folder, "new");
                    File.WriteAllText(folder + "_same.txt", "old");
                    Assert.True(CopyUpdatedFileToMainDirectory("staged_" + folder, folder + "_same.txt", "same.txt"));
                    Assert.Equal("new", File.ReadAllText(folder + "_same.txt"));
                }
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                Directory.Delete(directory, true);
            }
        }
    }
}
