/*
 * Hosts an embedded web browser control in a maximized, topmost WPF window with large buttons for
 * paging up and down, changing text size, saving bookmarks and going back. ShowAndTryNavigation
 * starts a background worker that fetches the first page over HTTP, hands the body to the control
 * on the window's thread, and then shows the window modally; connection failures instead show a
 * prompt and go back. When a completed page has a body, it gets the stored text-size stylesheet
 * linked in and is scrolled to the top. Every completed page is appended to a private history list
 * unless it repeats the last entry, and the Previous button walks that list backwards. The text
 * size is kept in a static field shared by every instance and copied into the current user's data.
 * Closing navigates to a blank page, marks the control as closed, and ends usage tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.ComponentModel;
using System.Threading;

namespace FenveRen
{
    public partial class FormBrowser : System.Windows.Window
    {
        /// <summary>
        /// The origin state decides which buttons show, whether the homepage browser form is shown
        /// again after closing, and whether usage is recorded as finished.
        /// </summary>
        public FormBrowser(BrowserState setBrowserState)
        {
            InitializeComponent();

            m_currentBrowserState = setBrowserState;

            // Windows opened from the games page get neither the save button nor the text-size
            // buttons.
            if (m_currentBrowserState == BrowserState.FROM_GAMES_PAGE)
            {
                this.buttonSave.Visibility = Visibility.Hidden;
                this.resizeButtonsGrid.Visibility = Visibility.Hidden;
            }

            // Extra browser configurations

            // Hide scrollbars
            wb.ScrollBarsEnabled = false;
            // Script errors are still swallowed per page, because wb_DocumentCompleted attaches
            // Window_Error to each loaded document's window.
            wb.ScriptErrorsSuppressed = false;
            wb.IsWebBrowserContextMenuEnabled = false;

            // If the user's stored style string matches one of m_fontSizeStrings, it becomes the
            // shared size. Otherwise the current size's string is written back, so the user data
            // always holds a recognised value.
            if ((Global.CurrentUserData != null))
            {
                FontSizes fontSize;

                if (GetFontSizeFromFontString(Global.CurrentUserData.BrowserFontSizeString, out fontSize))
                {
                    currentFontSize = fontSize;
                }
                else
                {
                    Global.CurrentUserData.BrowserFontSizeString = GetStyleFromCurrentFontSize(currentFontSize);
                }


                // OnClosed compares the user's string against this snapshot to decide whether
                // bookmarks need updating.
                m_initialFontSizeString = Global.CurrentUserData.BrowserFontSizeString;
            }

             wb.NewWindow += new System.ComponentModel.CancelEventHandler(wb_NewWindowEvent);

            wb.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(wb_Navigating);
            wb.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(wb_DocumentCompleted);
            // The history list is created here, before any DocumentCompleted can append to it.
            m_seriesOfWebsites = new List<string>();
            
            // The worker runs TryNavigation off the UI thread, so the blocking HTTP request does
            // not freeze the window.
            bwThread = new System.ComponentModel.BackgroundWorker();
            bwThread.WorkerSupportsCancellation = true;
            bwThread.DoWork += new DoWorkEventHandler(bwThread_DoWork);


            this.WindowState = System.Windows.WindowState.Maximized;
            this.Topmost = true;
        }

        #region "declarations"

        #region "Objects"
        /// <summary>
        /// Static, so a size chosen in one browser window carries over to the next window opened in
        /// the same process.
        /// </summary>
        private static FontSizes currentFontSize = FontSizes.LARGE;
        #endregion

        #region "Enumerations"
        /// <summary>
        /// The origin of the window. FROM_GAMES_PAGE hides saving and scrolling and skips the
        /// usage-finish record. The four homepage and bookmark values make GoBackToHomepage show
        /// Global.BrowserForm again.
        /// </summary>
        public enum BrowserState
        {
            FROM_HOMEPAGE_BOOKMARK,
            FROM_HOMEPAGE_SEARCH_TERM,
            FROM_HOMEPAGE_SEARCH_URL,
            FROM_BOOKMARKS_BOOKMARK,
            FROM_EMAIL,
            FROM_GAMES_PAGE
        };

        /// <summary>
        /// The numeric value of each size doubles as the stylesheet file number (MEDIUM = 3 gives
        /// "font3.css"). It also serves as the index into m_fontSizeStrings. NUM_FONT_SIZES is the
        /// count and the "not found" marker.
        /// </summary>
        private enum FontSizes
        {
            XX_SMALL = 0,
            X_SMALL,
            SMALL,
            MEDIUM,
            LARGE,
            X_LARGE,
            XX_LARGE,
            XXX_LARGE,
            XXXX_LARGE,
            NUM_FONT_SIZES
        };

        #endregion

        #region "Constants"
        /* This font css code links to the external css files that have styles to set the font size
         */
        private const string m_cssFilePrefix = "font";
        /// <summary>
        /// The stylesheet link is built as this directory plus m_cssFilePrefix, the size number and
        /// ".css".
        /// </summary>
        private const string m_baseCSSFileDirectory = "http://styles.example/textSizeStyles/";
        #endregion

        #region "Variables"
        private bool m_firstPageLoaded;
        /// <summary>
        /// The save button clears this so that the next activation skips base.OnActivated and the
        /// font-button refresh once; OnActivated then sets it again.
        /// </summary>
        private bool m_shouldActivateForm = true;
        /// <summary>
        /// Vertical scroll offset in pixels that the scroll buttons move in steps of 300. It is
        /// reset to 0 on every page with a body.
        /// </summary>
        private int m_position;
        /// <summary>
        /// Initial value of the current address, starting at a blank page.
        /// </summary>
        private string m_currentURI = "about:blank";
        /// <summary>
        /// Default origin state; the constructor overwrites it with the caller's value.
        /// </summary>
        private BrowserState m_currentBrowserState = BrowserState.FROM_HOMEPAGE_SEARCH_TERM;
        /// <summary>
        /// Index order must match FontSizes, because conversions in both directions use the
        /// position in this array.
        /// </summary>
        private String[] m_fontSizeStrings = { "font-size: xx-small;", "font-size: x-small;", "font-size: small;", "font-size: medium;", "font-size: large;", "font-size: x-large;", "font-size: xx-large;" };
        /// <summary>
        /// Set before the closing navigation to about:blank so that wb_Navigating lets that one
        /// through instead of cancelling it.
        /// </summary>
        private bool m_isClosing;

        /// <summary>
        /// Visited absolute URIs in order; the last entry is the page currently shown.
        /// wb_DocumentCompleted appends to it, and buttonPrevious_Click removes from the end.
        /// </summary>
        private List<String> m_seriesOfWebsites;
        private bool m_tryingToGoBack;
        /// <summary>
        /// Counts GoBack calls in the current back sequence; webBrowserGoBack resets it to 1 after
        /// it passes 3.
        /// </summary>
        private int m_iBackAttempt;
        private string m_URL_BeforeGoingBack;
        /// <summary>
        /// Stays null when there was no current user at construction, which makes OnClosed skip its
        /// comparison.
        /// </summary>
        private string m_initialFontSizeString;

        /// <summary>
        /// Page title saved by LoadingTitleBar so that RestoreTitleBar can put it back.
        /// </summary>
        private String m_sOldWebPageTitle;

        /// <summary>
        /// Set by the home button before closing so that other code can tell a home exit from
        /// another close.
        /// </summary>
        private bool m_HomeButtonClicked;

        private String[] m_filesNotToDownload = new String[]
        {
            ".zip",
            ".exe", // executable files, Windows
            ".bin", // executable files, Macintosh
            ".gz",  // gzip
            ".z",   // compress
            ".tar", // tar (non-GNU)
            ".arj", // archive
            ".lzh", // lharc
            ".rar",
            ".asf",
            ".avi",
            ".iso",
            ".mpeg",
            ".mpg",
            ".mpga",
            ".ra",
            ".rm",
            ".rmvb",
            "wma",
            ".wmp",
            ".wmv",
            ".msi",
            ".torrent"
        };
        #endregion

        #region "Special Cases"
        /// <summary>
        /// Fragments matched against the domain of each navigation; a match clears the cache before
        /// the page loads. Entries equal to "" are skipped by the check.
        /// </summary>
        private String[] m_URLsToClearCacheFirst = new String[]
        {
            ""
        };
        /// <summary>
        /// The starting URL passed to both RecordActivityStart and RecordActivityFinish, so the two
        /// records pair up.
        /// </summary>
        private String m_rememberInitialURLForUsage = "";
        /// <summary>
        /// The URL that the Previous button removed on its last click, used to drop a matching
        /// entry again on the next click.
        /// </summary>
        private String m_lastURLremoved = "";

        #region "Member variables"
        /// <summary>
        /// Created in the constructor; cancelled in OnClosing.
        /// </summary>
        BackgroundWorker bwThread;

        #endregion

        #endregion

        #endregion

        #region "Properties"

        /// <summary>
        /// Set by webBrowserGoBack when a back sequence starts. wb_DocumentCompleted clears it once
        /// the page reached is among the last three history entries.
        /// </summary>
        public bool TryingToGoBack
        {
            get { return m_tryingToGoBack; }
            set { m_tryingToGoBack = value; }
        }

        /// <summary>
        /// Exposed so that callers can see whether the window was left through the home button.
        /// </summary>
        public bool HomeButtonClicked
        {
            get { return m_HomeButtonClicked; }
            set { m_HomeButtonClicked = value; }
        }

        #endregion

        #region "Browser Font Size Functions"
        /// <summary>
        /// Builds only the file name from the shared size, for example LARGE = 4 gives "font4.css".
        /// setNewFontSize adds the directory.
        /// </summary>
        public string generateCSSFileFromFontSize()
        {
            int currentFontSizeAsInt = (int)currentFontSize;

            string s_cssFilename = m_cssFilePrefix + currentFontSizeAsInt.ToString() + ".css";

            return s_cssFilename;
        }

        /// <summary>
        /// Maps a size to its CSS declaration by array position. Values outside the enum's range
        /// give an empty string.
        /// </summary>
        private string GetStyleFromCurrentFontSize(FontSizes fontSize)
        {
            if ((int)fontSize >= 0 && (int)fontSize < (int)FontSizes.NUM_FONT_SIZES)
            {
                return m_fontSizeStrings[(int)fontSize];
            }

            return "";
        }

        /// <summary>
        /// Linear search by exact string match; the match's position becomes the size, so
        /// "font-size: medium;" gives MEDIUM. On no match it returns false and sets the size to
        /// NUM_FONT_SIZES.
        /// </summary>
        private bool GetFontSizeFromFontString(string fontString, out FontSizes fontSize)
        {
            int fontSizeIndex = 0;

            foreach (var s in m_fontSizeStrings)
            {
                if (s == fontString)
                {
                    fontSize = (FontSizes)fontSizeIndex;
                    return true;
                }
                ++fontSizeIndex;
            }

            fontSize = FontSizes.NUM_FONT_SIZES;

            return false;
        }



        /// <summary>
        /// A positive delta steps up one size, a negative delta steps down one, and zero keeps the
        /// size. It returns false without doing anything at either end of the enum. Otherwise it
        /// links the size's stylesheet into the current page, stores the style string for the user,
        /// and reloads the page when the size actually changed.
        /// </summary>
        private bool setNewFontSize(int deltaFontSize)
        {
            if (deltaFontSize > 0)
            {
                if (currentFontSize == FontSizes.XXXX_LARGE)
                {
                    return false;
                }

                currentFontSize += 1;
            }
            else if (deltaFontSize < 0)
            {
                if (currentFontSize == FontSizes.XX_SMALL)
                {
                    return false;
                }

                currentFontSize -= 1;
            }

            string currentFontSizeCSS = GetStyleFromCurrentFontSize(currentFontSize);

            Global.Log("FormBrowser - setNewFontSize to " + currentFontSizeCSS, false);

            // Pages without a document or body get no stylesheet, but the size is still stored for
            // the user below.
            if ((wb.Document != null) && (wb.Document.Body != null))
            {
                try
                {
                    // We can't set wb.Document.Body.Style, so link a stylesheet instead
                    System.Windows.Forms.HtmlElement elem = wb.Document.CreateElement("link");
                    elem.SetAttribute("rel", "stylesheet");
                    elem.SetAttribute("href", m_baseCSSFileDirectory + generateCSSFileFromFontSize());
                    System.Windows.Forms.HtmlElementCollection collection = wb.Document.GetElementsByTagName("head");
                    // The link is only added when the page has a head element; otherwise the page
                    // keeps its current styling.
                    if (collection.Count > 0)
                        collection[0].AppendChild(elem); 
                }
                catch (Exception ex)
                {
                    Global.Log("FormBrowser - setNewFontSize failed for the current document. Error = " + ex.Message, true);
                }
            }

            // Writing the string here is what makes OnClosed see a changed size and update the
            // user's bookmarks.
            if (Global.CurrentUserData != null)
            {
                Global.CurrentUserData.BrowserFontSizeString = currentFontSizeCSS;
            }

            // Need to resize a picture if there was one on the screen...
            if (deltaFontSize != 0)
            {
                // wb_DocumentCompleted calls this with zero, so the reload happens only for real
                // changes; a reload on zero would fire DocumentCompleted again and loop.
                wb.Navigate(wb.Url);
            }

            return true;
        }


        #endregion

        #region "TryNavigation"
        /// <summary>
        /// Runs on the worker thread with the URL passed to RunWorkerAsync; the result of
        /// TryNavigation is not used.
        /// </summary>
        private void bwThread_DoWork(object sender, DoWorkEventArgs e)
        {
            string navigateTo = (string)e.Argument;

            TryNavigation(navigateTo);
        }

        /// <summary>
        /// Blocks until the window closes. The worker is started before ShowDialog, and its
        /// Dispatcher.Invoke completes once the dialog's message loop starts processing.
        /// </summary>
        public void ShowAndTryNavigation(string navigateTo)
        {
            m_rememberInitialURLForUsage = navigateTo;
            // Global.CurrentUserData is dereferenced here without a check, so a current user must
            // exist before this is called.
            Global.ProgramUsage.RecordActivityStart(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.INTERNET, "BrowsingWeb", m_rememberInitialURLForUsage);

            if (bwThread.IsBusy)
                bwThread.CancelAsync();

            bwThread.RunWorkerAsync(navigateTo);

            try
            {
                ShowDialog();
            }
            catch (Exception exc)
            {
                string error = "FormBrowser - ShowAndTryNavigation - Error while running ShowDialog on FormBrowser starting at <" + navigateTo + ">. Error = " + exc.Message;
                Global.Log(error, true);
                Tools.SendErrorMessage(exc);
            }
        }

        /// <summary>
        /// Direct navigation on the browser control, with none of TryNavigation's HTTP pre-check or
        /// error prompt.
        /// </summary>
        public void Navigate(string navigateTo)
        {
            if (wb != null)
            {
                wb.Navigate(navigateTo);
            }
        }

        /// <summary>
        /// Fetches the URL itself first with a 15-second timeout, the default proxy credentials and
        /// a fixed user agent. On a 200 response it copies the body into memory and, on the
        /// window's thread, gives it to the control and navigates. Exceptions are logged, and
        /// certain connection failures lead to a prompt and a step back. It returns false only when
        /// the window was already closed.
        /// </summary>
        private bool TryNavigation(string navigateTo)
        {
            try
            {
                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(navigateTo);
                myRequest.Timeout = 15 * 1000;
                // Include Default Credentials for connecting to proxy server
                myRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                myRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; .NET CLR 1.0.3705; .NET CLR 1.1.4322)";
                using (HttpWebResponse resp = (HttpWebResponse)myRequest.GetResponse())
                {
                    // The protocol version is converted to a string, and the result is not used.
                    resp.ProtocolVersion.ToString();
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        // The control keeps the stream after the response is closed, so it gets a copy.
                        MemoryStream page = new MemoryStream();
                        // The body is read to the end while the response is still open, then
                        // rewound so the control reads it from the start.
                        resp.GetResponseStream().CopyTo(page);
                        page.Position = 0;
                        // The browser control belongs to the window's thread, and this can run on the worker.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            wb.DocumentStream = page;
                            // navigate
                            wb.Navigate(navigateTo);
                        }));
                    }
                    else
                    {
                        // Other success or redirect codes that reach here are only logged; the
                        // control is not navigated.
                        Global.Log("FormBrowser - AttemptNavigation - Navigation attempt to " + navigateTo + " return status code " + resp.StatusCode, false);
                    }
                }
            }
            catch (Exception exc)
            {
                // OnClosed tags the control as closed, which tells a late failure from a worker
                // that outlived the window to stop without prompting.
                if ((string)wb.Tag == "closed")
                {
                    Global.Log("FormBrowser - TryNavigation - Return after the browser had already been closed!", false);
                    return false;
                }

                Global.Log("FormBrowser - AttemptNavigation - Navigation error while trying to go to " + navigateTo + ". Error = " + exc.Message, true);
                WebException webException = exc as WebException; 
                if (webException != null)
                {
                    if (webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.Timeout || 
                        webException.Status == WebExceptionStatus.SendFailure || webException.Status == WebExceptionStatus.ConnectFailure)
                    {
                        Global.Log("FormBrowser - AttemptNavigation - NameResolution or Timeout connection failure. Prompting user then going back!", true);
                        // BeginInvoke queues the prompt on the window's thread without blocking
                        // the worker; the URL is passed through as the prompt's argument.
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Global.OneArgDelegate(this.ErrorOnBrowseGoBack), navigateTo);
                    }
                }
                else
                {
                    Global.Log("FormBrowser - AttemptNavigation - ignoring this error.", true);
                }
            }
            return true;
        }
        #endregion

        #region "Title Bar"
        /// <summary>
        /// Undoes LoadingTitleBar by restoring the saved title and hiding the progress bar.
        /// </summary>
        private void RestoreTitleBar()
        {
            this.textBlockPageTitle.Text = m_sOldWebPageTitle;
            this.progressBar.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the loading text with an animated progress bar. The saved title is left alone
        /// while "Loading..." is already shown, so consecutive navigations do not store
        /// "Loading..." as the title to restore.
        /// </summary>
        private void LoadingTitleBar()
        {
            if (this.textBlockPageTitle.Text != "Loading...")
            {
                m_sOldWebPageTitle = this.textBlockPageTitle.Text;
            }
            this.textBlockPageTitle.Text = "Loading...";
            this.progressBar.Visibility = Visibility.Visible;

            // Also start the progress bar!
            this.progressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new DoubleAnimation(0, 75, new Duration(new TimeSpan(0, 0, 10))));
        }
        #endregion

        #region "Event Handlers"
        /// <summary>
        /// Marks every script error on the page as handled, so the control shows no error dialog.
        /// </summary>
        private void Window_Error(object sender, System.Windows.Forms.HtmlElementErrorEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Runs before each navigation. It cancels blank and navigation-cancel pages unless the
        /// window is closing, and cancels URLs with a blocked suffix. It may clear the cache for
        /// listed domains and may offer to save playlist links. Every navigation that is not
        /// cancelled switches the title bar to its loading state.
        /// </summary>
        void wb_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            // We do not want the about:blank navigation
            if (e.Url.ToString() == "about:blank" || e.Url.AbsoluteUri.Contains("navcancl.htm"))
            {
                // While closing, about:blank is allowed through, so OnClosed's navigation to it
                // works; it then continues past the checks below.
                if (!m_isClosing)
                {
                    Global.Log("FormBrowser - wb_Navigating - about:blank page found!", false, ProgramSettings.LogLevels.TRACE);
                    Global.Log("FormBrowser - wb_Navigating - cancelling navigation!", false, ProgramSettings.LogLevels.TRACE);
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                string sUrlCurrent = e.Url.ToString();

                foreach (var s in m_filesNotToDownload)
                {
                    // EndsWith here is a case-sensitive comparison, so an upper-case suffix passes
                    // the check.
                    if (sUrlCurrent.EndsWith(s))
                    {
                        e.Cancel = true;
                        Global.Log("FormBrowser - wb_Navigating " + "- Stopping download of file of type " + s, false, ProgramSettings.LogLevels.INFO);
                        return;
                    }
                }

                // The cache list is matched only against the domain part of the URL.
                sUrlCurrent = Browser.GetDomainNameOnly(sUrlCurrent);

                foreach (var s in m_URLsToClearCacheFirst)
                {
                    if (s != "" && sUrlCurrent.Contains(s))
                    {
                        Global.Log("FormBrowser - wb_Navigating - Clearing the cache for " + e.Url.ToString(), false, ProgramSettings.LogLevels.INFO);
                        DeleteCache.ClearCache();
                    }
                }
            }

            // A URL whose path ends in ".pls" (a radio station playlist) triggers the radio
            // prompt. The navigation itself is not cancelled.
            if (e.Url.AbsolutePath.EndsWith(".pls", StringComparison.OrdinalIgnoreCase))
            {
                BookmarkShoutCastRadioStation(e);
            }

            LoadingTitleBar();

            Global.Log("FormBrowser - wb_Navigating - Beginning navigation towards " + e.Url, false, ProgramSettings.LogLevels.TRACE);

        }

        /// <summary>
        /// Cancels every request to open a new window. It loads the control's current status text
        /// through TryNavigation instead, synchronously on the UI thread.
        /// </summary>
        private void wb_NewWindowEvent(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TryNavigation(this.wb.StatusText);

            e.Cancel = true;
        }

        /// <summary>
        /// Called from wb_Navigating, so that navigation waits until both dialogs close. The player
        /// is started before the prompt so the station plays while the user decides, and it is
        /// stopped afterwards whatever the answer.
        /// </summary>
        private void BookmarkShoutCastRadioStation(System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            // Dropping Topmost lets the prompt dialogs appear above this maximized window; it is
            // restored at the end.
            this.Topmost = false;

            DialogPrompt promptToSave = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/save.png")), "This station will begin playing momentarily." + 
                "\n\nDo you want to save this Internet Radio Station?\n\n" + e.Url.OriginalString);

            promptToSave.Topmost = true;

            Browser.StartWinamp(e.Url.OriginalString);

            promptToSave.ShowDialog();

            // Save answer
            if (promptToSave.AnswerToPromptIsYes && wb != null)
            {
                DialogSingleTextInput promptToSaveInput = new DialogSingleTextInput(null, "Please enter a name for this radio station.\n\nTouch OK when finished.", 
                    "OK");

                promptToSaveInput.Topmost = true;

                promptToSaveInput.ShowDialog();

                // The bookmark keeps the full absolute URI of the playlist under the name the user
                // typed.
                WebLink webpage = new WebLink(promptToSaveInput.Answer, e.Url.AbsoluteUri);
                //add user's bookmarked URLS to the global variable
                Global.CurrentUserData.SaveBookmark(webpage);
            }

            Browser.StopWinamp();
            this.Topmost = true;
        }

        /// <summary>
        /// Runs on the window's thread after a connection failure in TryNavigation. It shows the
        /// failing address in readable form, hides this window while the modal prompt is open, then
        /// shows it again and steps back.
        /// </summary>
        private void ErrorOnBrowseGoBack(string URL)
        {
            String sURL = URL;
            Global.Log("FormBrowser - original URL is " + sURL, false);
            sURL = Homepage.ConvertWebPageNameToTitle(sURL);
            sURL = sURL.Trim();
            Global.Log("FormBrowser - new URL is " + sURL, false);

            DialogSinglePrompt promptToReturn = new DialogSinglePrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "We're having trouble finding <'" + 
                sURL + "'>.\n\nThere may be a problem with this website or your internet.\n\nTouch return.", "Return");
            
            Global.Log("FormBrowser - trying to open a new dialog", false);

            // Topmost is cleared and the window hidden so that the prompt is not covered; both are
            // restored after the prompt closes.
            this.Topmost = false;
            this.Hide();

            promptToReturn.ShowDialog();

            Global.Log("FormBrowser - returned from new dialog", false);

            this.Show();
            this.Topmost = true;

            webBrowserGoBack();
        }



        /// <summary>
        /// Runs when a page finishes loading. It hooks script-error suppression, continues an
        /// unfinished back sequence, updates the title, reapplies the text size, scrolls to the
        /// top, sets the scroll buttons, records the page in history, and kills popup processes.
        /// </summary>
        void wb_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            if (this.wb.Document != null && this.wb.Document.Window != null)
            {
                this.wb.Document.Window.Error += new System.Windows.Forms.HtmlElementErrorEventHandler(Window_Error);
            }

            string title;

            if (wb.Document != null)
            {
                title = wb.Document.Title;
            }
            else
            {
                title = wb.DocumentTitle;
            }

            Global.Log("FormBrowser - finished navigating to " + title + ", URL = " + wb.Url.AbsoluteUri, false, ProgramSettings.LogLevels.TRACE);

            //make sure that the user is going to back to one of the three last viewed webpages
            if (TryingToGoBack)
            {
                // Collects up to the last three history entries, newest first: with [A, B, C, D]
                // the list is D, C, B.
                List<string> pastURLs = new List<string>();
                //look at the three last webpages viewed
                for (int indexPast = m_seriesOfWebsites.Count - 1, count = 0;
                    indexPast >= 0 && count < 3; indexPast--, count++)
                {
                    pastURLs.Add(m_seriesOfWebsites[indexPast]);
                }

                //if the webpage that the user is currently experiencing 
                //is not one of the three previous websites the user visited
                if (!pastURLs.Contains(wb.Url.AbsoluteUri))
                {
                    // The page reached is not among them, so it steps back again and skips the
                    // rest; the title and history are not updated for this page.
                    webBrowserGoBack();
                    return;
                }
                else
                    TryingToGoBack = false;
            }

            this.textBlockPageTitle.Text = title;
            this.progressBar.Visibility = Visibility.Hidden;
            try
            {
                Global.Log("FormBrowser - found a valid URL " + wb.Url.AbsoluteUri, false, ProgramSettings.LogLevels.INFO);

                if (m_firstPageLoaded == false)
                {
                    m_firstPageLoaded = true;
                }

                if ((wb.Document != null) && (wb.Document.Body != null))
                {
                    // A delta of zero reapplies the stored size to the new page without a reload.
                    setNewFontSize(0);

                    // Every new page starts at the top, which hides the scroll-up button.
                    m_position = 0;

                    scrollBrowserWindowToCurrentPosition();

                    if (m_currentBrowserState == BrowserState.FROM_GAMES_PAGE)
                    {
                        this.NoScrollButtons();
                    }
                    else
                    {
                        UpdateScrollButtons();
                    }

                }
                else
                {
                    NoScrollButtons();
                }

                // Only add to the list if we haven't seen it last

                bool addToList = true;
                // The last history entry is compared so that reloads and Previous navigations do
                // not append a duplicate of the current page.
                if (m_seriesOfWebsites.Count > 0)
                {
                    if (m_seriesOfWebsites[m_seriesOfWebsites.Count - 1] == wb.Url.AbsoluteUri)
                    {
                        addToList = false;
                    }
                }

                if (addToList)
                {
                    //add new website to series of websites
                    m_seriesOfWebsites.Add(wb.Url.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                Global.Log("FormBrowser - error while trying to browse to " + textBlockPageTitle.Text + " error = " + ex.Message, true);
            }

            // This runs after every load, including loads that hit the error path above.
            KillPopups();

            Global.Log("FormBrowser - exiting wbDocumentedCompleted", false, ProgramSettings.LogLevels.TRACE);
        }

        private void NoScrollButtons()
        {
            this.buttonScrollUp.Visibility = Visibility.Hidden;
            this.buttonScrollDown.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Kills every running process with the name IEXPLORE; a failure for one process is logged,
        /// and the loop goes on to the rest.
        /// </summary>
        private void KillPopups()
        {
            Global.Log("FormBrowser - KillPopups started", false, ProgramSettings.LogLevels.TRACE);
            //check to see if additional browsers have been opened due to pop up blocking?
            Process[] runningProcesses = System.Diagnostics.Process.GetProcessesByName("IEXPLORE");

            foreach (Process p in runningProcesses)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception ex)
                {
                    Global.Log("FormBrowser - KillPopups - Error while trying to kill process " + p.ToString() + ". Error = " + ex.Message, true);
                }
            }

            Global.Log("FormBrowser - KillPopups ended", false, ProgramSettings.LogLevels.TRACE);
        }

        /// <summary>
        /// Up is shown whenever the position is not zero, and down whenever canScrollDown still
        /// finds room below.
        /// </summary>
        private void UpdateScrollButtons()
        {
            if (m_position == 0)
                this.buttonScrollUp.Visibility = Visibility.Hidden;
            else
                this.buttonScrollUp.Visibility = Visibility.Visible;

            if (canScrollDown() == true)
                this.buttonScrollDown.Visibility = Visibility.Visible;
            else
                this.buttonScrollDown.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Saves the current page as a bookmark after a yes/no prompt and a name prompt. Nothing
        /// happens without a control or with no real URL loaded.
        /// </summary>
        public void buttonSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (wb == null)
            {
                Global.Log("FormBrowser - buttonSave_Click - Error while trying to save the website! No browser found.", false);
                return;
            }
            if (wb.Url == null || wb.Url.AbsoluteUri == "" || wb.Url.AbsoluteUri == "about:blank")
            {
                Global.Log("FormBrowser - buttonSave_Click - User clicked save when there was no website URL loaded!. Ignoring.", false);
                return;
            }

            string title;

            //Get the current website title
            if (wb.Document != null)
            {
                title = wb.Document.Title;
            }
            else
            {
                title = wb.DocumentTitle;
            }

            // The converted and trimmed title is only used in the yes/no question; the name prompt
            // starts from the raw page title.
            string websiteTitle = Homepage.ConvertWebPageNameToTitle(title);
            websiteTitle = websiteTitle.Trim();
                
            this.Topmost = false;

            DialogPrompt promptToSave = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/save.png")), "Do you want to save the website: \"" + websiteTitle + "\"?");

            promptToSave.ShowDialog();
            this.Topmost = true;
            // Skips the next activation refresh, which the closing dialog would otherwise trigger.
            m_shouldActivateForm = false;

            // Save answer
            if (promptToSave.AnswerToPromptIsYes)
            {
                Global.Log("FormBrowser - buttonSave_Click - User has said they want to save the current website ", false);
                String websiteTitleToSave = title;

                WebLink webpage = new WebLink(websiteTitleToSave, this.wb.Url.AbsoluteUri);
                DialogSingleTextInput promptToSaveInput = new DialogSingleTextInput(new BitmapImage(new Uri("pack://application:,,,/Images/save.png")), "Please enter a name for this website.\n\nTouch OK when finished.", 
                    "OK", webpage.Title.Trim());

                // Limits the name the user can type to 30 characters.
                promptToSaveInput.SetTextEditMaxSize(30);

                // Show the keyboard first, leave topmost off for a sec
                this.Topmost = false;

                promptToSaveInput.ShowDialog();
                this.Topmost = true;

                if ((wb != null))
                {
                    // The stored title is whatever the user typed, which replaces the page title
                    // passed to the WebLink constructor.
                    webpage.Title = promptToSaveInput.Answer;

                    Global.CurrentUserData.SaveBookmark(webpage);
                }
            }
        }

        /// <summary>
        /// Down is possible only while the position is below the last reachable offset. A height of
        /// 0 after an error, or a negative height for a short page, means it is never possible.
        /// </summary>
        private bool canScrollDown()
        {
            int lastScrollHeight = getLastScrollHeight();

            if (m_position >= lastScrollHeight)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the page's scroll height minus the control's height, for example 2400 - 800 =
        /// 1600 pixels. Any failure, such as no document or an unreadable value, is logged and
        /// gives 0.
        /// </summary>
        int getLastScrollHeight()
        {
            int lastScrollHeight;
            try
            {
                // Once a Web page is completely loaded, one can access the width and height of 
                // the currently visible browser client region, as well as the entire width and 
                // height of the Web page in the browser window client region by using the 
                // ScrollWidth and ScrollHeight properties. These properties tell the size of 
                // the current page in pixels.
                String scrollHeight = wb.Document.Body.GetAttribute("scrollheight");
                // The attribute is parsed as a double first, so a fractional value is accepted and
                // then rounded to an int.
                int totalScrollHeight = System.Convert.ToInt32(System.Convert.ToDouble(scrollHeight));

                int wbClientOffset = wb.Size.Height;

                int scrollheight = totalScrollHeight - wbClientOffset;
                lastScrollHeight = scrollheight;
            }
            catch (Exception ex)
            {
                Global.Log("FormBrowser error while trying to calculate getLastScrollheight, error = " + ex.Message, true);
                lastScrollHeight = 0;
            }

            return lastScrollHeight;
        }


        /// <summary>
        /// Moves up 300 pixels, clamped at the top: 250 becomes 0 and 700 becomes 400.
        /// </summary>
        private void buttonScrollUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            if (m_position <= 300)
            {
                m_position = 0;
            }
            else
            {
                m_position = m_position - 300;
            }

            scrollBrowserWindowToCurrentPosition();

            UpdateScrollButtons();
        }

        /// <summary>
        /// Moves down 300 pixels, clamped at the last offset: with a last offset of 1600, a
        /// position of 1500 becomes 1600 and the down button then hides.
        /// </summary>
        private void buttonScrollDown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int lastScrollHeight;

            lastScrollHeight = getLastScrollHeight();

            m_position = m_position + 300;

            if (m_position > lastScrollHeight)
            {
                m_position = lastScrollHeight;
            }

            scrollBrowserWindowToCurrentPosition();

            UpdateScrollButtons();
        }


        /// <summary>
        /// Failures, such as a page without a document window, are logged and the page stays where
        /// it was.
        /// </summary>
        private void scrollBrowserWindowToCurrentPosition()
        {
            try
            {
                wb.Document.Window.ScrollTo(0, m_position);
            }
            catch (Exception ex)
            {
                Global.Log("FormBrowser - scrollBrowserWindowToCurrentPosition - failed while trying to access wb.Document.Window.ScrollTo" +
                    ", error = " + ex.Message, true);
            }
        }

        /// <summary>
        /// Leaves the browser for the home screen by hiding the email, games and browser forms and
        /// closing any open email reader windows. It also allows restart and update, then closes
        /// this window.
        /// </summary>
        private void buttonHome_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_HomeButtonClicked = true;

            Global.EmailsForm.Hide();
            if (Global.EmailsForm.WindowNewEmailReader != null)
                Global.EmailsForm.WindowNewEmailReader.Close();
            if (Global.EmailsForm.WindowOldEmail != null)
                Global.EmailsForm.WindowOldEmail.Close();
            Global.GamesForm.Hide();
            Global.BrowserForm.Hide();
            Global.OkayToRestartAndUpdate = true;

            this.Close();
        }

        /// <summary>
        /// Steps the size up one. The increase button hides on reaching XX_LARGE, and the decrease
        /// button comes back because a smaller size is now available.
        /// </summary>
        private void buttonIncreaseFontSize(object sender, System.Windows.RoutedEventArgs e)
        {
            setNewFontSize(1);

            if (currentFontSize == FontSizes.XX_LARGE)
            {
                this.buttonIncreaseFont.Visibility = Visibility.Hidden;
            }

            if (this.buttonDecreaseFont.IsVisible == false)
            {
                this.buttonDecreaseFont.Visibility = Visibility.Visible;
            }

            // The page height changes with the text size, so scroll-button visibility is
            // recalculated.
            UpdateScrollButtons();
        }

        /// <summary>
        /// Steps the size down one; the decrease button hides at XX_SMALL, and the increase button
        /// comes back.
        /// </summary>
        private void buttonDecreaseFontSize(object sender, System.Windows.RoutedEventArgs e)
        {
            setNewFontSize(-1);

            if (currentFontSize == FontSizes.XX_SMALL)
            {
                this.buttonDecreaseFont.Visibility = Visibility.Hidden;
            }

            if (this.buttonIncreaseFont.IsVisible == false)
            {
                this.buttonIncreaseFont.Visibility = Visibility.Visible;
            }

            UpdateScrollButtons();
        }
        #endregion


        #region "Ending the browser"

        /// <summary>
        /// Sets m_isClosing before navigating to about:blank, because wb_Navigating cancels that
        /// page otherwise. The "closed" tag is what TryNavigation checks after a late failure.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            m_isClosing = true;

            //once the window is closed, go to the blank page
            //so that you can have sound from the browser close right above the FenveRen home button
            wb.Navigate("about:blank");
            wb.Tag = "closed";
            
            if (Global.CurrentUserData != null)
            {
                if (m_initialFontSizeString != null)
                {
                    // Only a size that differs from the one at construction triggers the bookmark
                    // update.
                    if (m_initialFontSizeString != Global.CurrentUserData.BrowserFontSizeString)
                    {
                        Global.Log("FormBrowser - Browser font size has changed, updating the user's settings.", false, ProgramSettings.LogLevels.INFO);
                        Global.CurrentUserData.UpdateBookmarks();
                    }
                }
            }

            KillPopups();
        }

        /// <summary>
        /// Sets the closing flag, then closes this window.
        /// </summary>
        private void GoBackToHomepage()
        {
            m_isClosing = true;

            this.Close();

            // Only windows opened from the homepage or bookmarks show the browser form again,
            // which hid itself, and hand it focus. Email and games origins get nothing here.
            if (m_currentBrowserState == BrowserState.FROM_HOMEPAGE_BOOKMARK
                     || m_currentBrowserState == BrowserState.FROM_HOMEPAGE_SEARCH_TERM
                     || m_currentBrowserState == BrowserState.FROM_HOMEPAGE_SEARCH_URL
                     || m_currentBrowserState == BrowserState.FROM_BOOKMARKS_BOOKMARK)
            {
                Global.BrowserForm.Show();
                Global.BrowserForm.Activate();
            }
        }

        /// <summary>
        /// Steps the control back one page, or returns to the homepage when there is no page to go
        /// back to or no page has loaded yet. The first step starts a back sequence that
        /// wb_DocumentCompleted continues while the page reached is not among the last three
        /// history entries.
        /// </summary>
        private void webBrowserGoBack()
        {
            Global.Log("FormBrowser - going back 1", false);

            if (!wb.GoBack() || m_firstPageLoaded == false)
            {
                GoBackToHomepage();
            }
            else
            {
                //wbDocumentCompleted calls webBrowserGoBack when it determines that the page currently 
                //viewed by the user was not one of the three last webpages visited
                if (TryingToGoBack)
                {
                    // Each further step counts up. On the fourth, the count resets to 1 and a
                    // second GoBack is issued at once, so the sequence moves two pages for that
                    // step.
                    m_iBackAttempt++;
                    if (m_iBackAttempt > 3)
                    {
                        Global.Log("FormBrowser - GoBack - Attempt # " + m_iBackAttempt + " to go back. Trying two consecutive webBrowserGoBacks", false);
                        m_iBackAttempt = 1;
                        webBrowserGoBack();
                    }
                }
                else
                {
                    // Start of a sequence: the counter begins at 1, and setting the flag makes the
                    // next completed page go through the three-entry check.
                    m_iBackAttempt = 1;
                    TryingToGoBack = true;
                }
            }
        }


        /// <summary>
        /// Walks the private history rather than the control's: it drops the current page from the
        /// end and navigates to the new last entry. With [A, B, C] it removes C, remembers C and
        /// loads A's successor B; B is not appended again because it matches the last entry. An
        /// empty list returns to the homepage.
        /// </summary>
        private void buttonPrevious_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (m_seriesOfWebsites.Count > 0)
            {
                // The last entry is dropped first if it equals the URL removed on the previous
                // click.
                if (m_lastURLremoved == m_seriesOfWebsites[m_seriesOfWebsites.Count - 1])
                {
                    m_seriesOfWebsites.RemoveAt(m_seriesOfWebsites.Count - 1);
                }

                if (m_seriesOfWebsites.Count > 0)
                {
                    m_lastURLremoved = m_seriesOfWebsites[m_seriesOfWebsites.Count - 1];
                    m_seriesOfWebsites.RemoveAt(m_seriesOfWebsites.Count - 1);
                }
            }

            //if there is anywhere to go back to
            if (m_seriesOfWebsites.Count > 0)
            {
                wb.Navigate(m_seriesOfWebsites[m_seriesOfWebsites.Count - 1]);
            }
            else
            {
                GoBackToHomepage();
            }

            //For the back button, we need to kill any cross site scripting popups that IE might have thrown at us
            KillPopups();
        }

        #endregion

        #region "Activation"

        /// <summary>
        /// Normally refreshes the font buttons to match the shared size. After a save dialog it
        /// skips that once, including the base call, and only resets the flag. Popup processes are
        /// killed on every activation.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            //need to activate when we go back or else the whole thing is frozen
            if (m_shouldActivateForm)
            {
                base.OnActivated(e);

                if (currentFontSize == FontSizes.XX_LARGE)
                {
                    this.buttonIncreaseFont.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.buttonIncreaseFont.Visibility = Visibility.Visible;
                }
                if (currentFontSize == FontSizes.XX_SMALL)
                {
                    this.buttonDecreaseFont.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.buttonDecreaseFont.Visibility = Visibility.Visible;
                }
            }
            else
            {
                m_shouldActivateForm = true;
            }

            //Stop anything that IE might have including popups!
            KillPopups();

        }
        #endregion

        /// <summary>
        /// Cancels the worker before the window goes away. For every origin except the games page,
        /// it records the end of the browsing activity against the starting URL and posts the usage
        /// data.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Global.Log("FormBrowser - OnClosing...", false);
            bwThread.CancelAsync();

            if (m_currentBrowserState != BrowserState.FROM_GAMES_PAGE)
            {
                Global.ProgramUsage.RecordActivityFinish(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.INTERNET, "BrowsingWeb", m_rememberInitialURLForUsage);
                Global.ProgramUsage.Post();
            }
        }
    }
}
