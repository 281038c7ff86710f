/*
 * Captures a file's name, folder, last-write time and size once, in the constructor, and serves
 * them through read-only properties. Full and program-relative paths are rebuilt from the stored
 * folder and name on each read. Two photos are equal when their full paths match.
 * ConvertFilenameToUniqueName prefixes a file name with a cleaned email UID and the "_XX_"
 * delimiter, and GetEmailUIDFromFile reads that prefix back from the stored name.
 */
using System;
using System.IO;
using System.Windows;

namespace FenveRen
{
    public class Photo
    {
        /// <summary>
        /// These fields are set only in the constructor, so later changes to the file on disk are
        /// not reflected.
        /// </summary>
        private string name;
        private DateTime m_date;
        private string size;
        private string path;

        public Photo(string filename)
        {
            FileInfo f = new FileInfo(filename);

            // Integer division truncates before formatting: 1536 bytes gives 1 and "1 KB", and any
            // file under 1024 bytes shows "0 KB". "N0" adds the current culture's group
            // separators, so 2,500,000 bytes reads "2,441 KB".
            size = (f.Length / 1024).ToString("N0") + " KB";
            m_date = f.LastWriteTime;
            name = f.Name;
            path = f.DirectoryName;
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public DateTime DateTime
        {
            get
            {
                return m_date;
            }
        }

        public string Size
        {
            get
            {
                return size;
            }
        }

        public string Path
        {
            get
            {
                return path;
            }
        }

        public string FullPath
        {
            get
            {
                return System.IO.Path.Combine(Path, Name);
            }
        }

        /// <summary>
        /// Strips the program folder so the path reads relative to it, otherwise falls back to the
        /// full path.
        /// </summary>
        public string RelativeUserPath
        {
            get
            {
                if (Path.Contains(Global.CurrentProgramPath))
                {
                    // Drops as many leading characters as the program path is long, e.g.
                    // "C:\App\photos" with program path "C:\App" leaves "\photos", which Combine
                    // joins with the name.
                    string subpath = Path.Remove(0, Global.CurrentProgramPath.Length);
                    return System.IO.Path.Combine(subpath, Name);
                }
                else
                    return System.IO.Path.Combine(Path, Name);
            }
        }

        public override string ToString()
        {
            return FullPath;
        }

        public override bool Equals(object obj)
        {
            Photo thePhoto = obj as Photo;
            if (thePhoto != null)
            {
                if (thePhoto.FullPath == this.FullPath)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// Builds "&lt;cleaned UID&gt;_XX_&lt;photoFile&gt;" so the UID can later be recovered from
        /// the file name by GetEmailUIDFromFile.
        /// </summary>
        public static string ConvertFilenameToUniqueName(string emailUID, string photoFile)
        {
            // A null or empty UID is logged and yields an empty string rather than a name.
            if (emailUID == null || emailUID == "")
            {
                Global.Log("Photo - ConvertFilenameToUniqueName - Error while trying to convert a photo file based on a non-existant Email UID!", true);
                return "";
            }
            else
            {
                string subPath = Email.RemoveInvalidFilenameCharacters(emailUID);
                return subPath + "_XX_" + photoFile; // I put "_XX_" in an arbitrary location, in effect saying that there won't be length conflicts with regular paths.
            }
        }
        public string GetEmailUIDFromFile()
        {
            int delimiterIndex = Name.IndexOf("_XX_");
            // Uses the first "_XX_" found. A name with no delimiter (-1) or one that starts with
            // it (0, an empty UID) both return null.
            if(delimiterIndex > 0)
            {
                return Name.Substring(0, delimiterIndex);
            }
            else
            {
                return null;
            }
        }
    }
}
