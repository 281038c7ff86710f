using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FenveRen
{
    /// <summary>
    /// Web address rules shared by the homepage, the browser and the e-mail readers, and the
    /// internet radio player. The address methods do not use Global.
    /// </summary>
    public static class Browser
    {
        /// <summary>
        /// Started through the shell, which finds the player through its App Paths entry.
        /// </summary>
        private const string WINAMP_EXECUTABLE_NAME = "winamp.exe";
        private const string WINAMP_EXECUTABLE_NAME_MINUS_EXTENSION = "winamp";

        public static void Initialize()
        {
        }

        /// <summary>
        /// Every web address in the text, each starting with http:// or https://. An address must
        /// stand after a space, at the start of the text or after http(s)://, and any trailing
        /// punctuation from EMAIL_URL_TRAILING_PUNCTUATION_TO_SKIP is dropped.
        /// </summary>
        public static string[] GetURLsFromString(string text)
        {
            List<string> urls = new List<string>();

            foreach (Match match in Regex.Matches(" " + text + " ", ProgramSettings.VALID_URL_REGEX_STRING))
            {
                // The match ends with the one character after the address, e.g. the full stop
                // in "see example.com." or a space.
                string url = match.Value.Trim();
                foreach (string punctuation in ProgramSettings.EMAIL_URL_TRAILING_PUNCTUATION_TO_SKIP)
                {
                    if (url.EndsWith(punctuation))
                    {
                        url = url.Substring(0, url.Length - punctuation.Length);
                    }
                }

                urls.Add(AddPrefixToURL(url));
            }

            return urls.ToArray();
        }

        /// <summary>
        /// The host of the address without a leading "www.", e.g. "http://www.example.com/a" gives
        /// "example.com". Null when the text is not a web address.
        /// </summary>
        public static string GetDomainNameOnly(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(AddPrefixToURL(url.Trim()), UriKind.Absolute, out uri) || uri.Host == "")
            {
                return null;
            }

            string domainName = uri.Host;
            if (domainName.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                domainName = domainName.Substring("www.".Length);
            }

            return domainName;
        }

        /// <summary>
        /// True when the whole text is one web address, like "example.com" or
        /// "http://www.example.co.uk/page". Text with a space in it is a search term.
        /// </summary>
        public static bool IsValidURL(string url)
        {
            string address = url.Trim();
            if (address == "" || address.Contains(" "))
            {
                return false;
            }

            return Regex.IsMatch(" " + address + " ", ProgramSettings.VALID_URL_REGEX_STRING);
        }

        /// <summary>
        /// Puts "http://" in front of an address that has neither http:// nor https://.
        /// </summary>
        public static string AddPrefixToURL(string url)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            return "http://" + url;
        }

        /// <summary>
        /// Plays an internet radio station (.pls playlist) in Winamp.
        /// </summary>
        public static void StartWinamp(string url)
        {
            try
            {
                Global.Log("Browser - StartWinamp - Playing " + url, false);
                Process.Start(WINAMP_EXECUTABLE_NAME, "\"" + url + "\"");
            }
            catch (Exception ex)
            {
                Global.Log("Browser - StartWinamp - Error while trying to play " + url + ". Error = " + ex.Message, true);
            }
        }

        public static void StopWinamp()
        {
            Tools.KillProcess(WINAMP_EXECUTABLE_NAME_MINUS_EXTENSION);
        }
    }
}
