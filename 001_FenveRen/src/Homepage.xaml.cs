using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace FenveRen
{
    public partial class Homepage : Window
    {
        public const double COLUMN_WIDTH        = 380; // width of the first or second column of the grid
        public const double TOTAL_COLUMNS_WIDTH = 1000; // width of both columns of the grid
        public const double THREE_COLUMN_WIDTH  = 250; // width of the three columns (second column is divided into two)
        public const double TOTAL_GRID_HEIGHT   = 500;
        public const double WEATHER_HEIGHT      = 300; // the height of the weather page (which is an html document)
        public const int MAX_LINKS              = 6;

        public Homepage()
        {
            InitializeComponent();
            this.WindowState = WindowState.Maximized;
            Global.DisableContextMenu(textBoxSearch);
        }
        public void CreateWeatherPage()
        {
            Global.Log("Browser: Creating the local weather for our homepage.", false);
            string weatherPageFile = WeatherPage;

            try
            {
                // File.CreateText replaces any existing weather page. If the Admin\Temp folder is
                // missing, the exception is caught and logged, and no page is written.
                using (TextWriter tw = File.CreateText(weatherPageFile))
                {
                    tw.Write("<html>");
                    tw.Write("<head>");
                    // The weather script is written only when the city is exactly "London",
                    // case-sensitive. For any other city the page is an empty document.
                    if (Global.CurrentUserData.CityOfResidence == "London")
                        tw.Write("<script type=\"text/javascript\" src=\"http://weather.ibegin.com/js/ca/on/london/0/1/1/1/0/custom.js&background_color=F0F0F0&color=000000&width=300&padding=0&border_width=0&border_color=F0F0F0&font_size=30&font_family=Calibri&showicons=1\"></script><noscript><a href=\"http://weather.ibegin.com/ca/on/london/\">Weather for London, ON</a></noscript>");
                    tw.Write("</head>");
                    tw.Write("<body>");
                    tw.Write("</body>");
                    tw.Write("</html>");
                }
            }
            catch (Exception e)
            {
                Global.Log("Browser: Could not create " + weatherPageFile + " error = " + e.Message, true);
            }
        }
        private void buttonHome_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before hiding. Hiding rather than closing leaves this window object
            // usable to show again.
            Global.OkayToRestartAndUpdate = true;
            this.Hide();
        }

        private void moreSavedWebsites_Click(object sender, RoutedEventArgs e)
        {
            Bookmarks bookmarks = new Bookmarks(Bookmarks.BOOKMARK_TYPES.SAVED_BOOKMARKS);
            bookmarks.Show();
            this.Hide();
        }

        private void moreEmailedWebsites_Click(object sender, RoutedEventArgs e)
        {
            Bookmarks bookmarks = new Bookmarks(Bookmarks.BOOKMARK_TYPES.EMAILED_BOOKMARKS);
            bookmarks.Show();
            this.Hide();
        }

        void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
     
            if (e.Key == Key.Return)
            {
                processSearchCommand();
            }
            else if (e.Key == Key.Tab || e.Key == Key.Apps)
            {
                // Marking Tab and the Apps key as handled keeps focus in the search box and stops
                // the context-menu key from acting.
                e.Handled = true;
            }


        }
        protected override void OnActivated(EventArgs e)
        {
           
            base.OnActivated(e);

            // Activation also happens while the window is hidden. Only a visible window is reset,
            // so the search box clears and the links are rebuilt each time the user comes back to
            // it.
            if (this.Visibility == Visibility.Visible)
            {
                this.textBoxSearch.Text = "";
                InsertUserLinks();
                this.textBoxSearch.Focus();
            }
        }
        public void InsertUserLinks()
        {
            Global.Log("Homepage: Updating the homepage to reflect our bookmarks", false);

            // clear and redo the website links
            SavedWebsitesListView.Items.Clear();

            int i = 1;
            string numberString;
            TextBlock tb;
            Hyperlink hl;
            string hyperlinkText;

            foreach (WebLink wl in Global.CurrentUserData.BookmarkList)
            {
                if (i > Homepage.MAX_LINKS)
                    break;

                numberString = i + ".    ";

                tb = new TextBlock();
                tb.FontSize = 30 * Global.ScaleHeightFactor();
                tb.TextWrapping = TextWrapping.NoWrap;
                tb.Inlines.Add(numberString);

                hl = new Hyperlink();
                hl.FontSize = 30 * Global.ScaleHeightFactor();
                hl.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(HandleRequestNavigate); // hyperlink requested automatically handles navigation to a site rather than using TextButton
                // A bookmark URL that is not a well-formed absolute address gets no link target,
                // so its line does nothing when touched and the rest of the list is still built.
                Uri linkUri;
                if (Uri.TryCreate(wl.URL, UriKind.Absolute, out linkUri))
                    hl.NavigateUri = linkUri;
                hl.Name = "link" + i.ToString();

                // shorten or pad the page title to a fixed width
                wl.Title = ConvertWebPageNameToTitle(wl.Title); 
                
                // if the website was emailed, build the hyperlink by adding the sender's name to the end of the hyperlink text
                if (wl.Sender != "")
                    hyperlinkText = wl.Title + "..(" + wl.Sender + ")";
                else
                    hyperlinkText = wl.Title;

                hyperlinkText += "-> Click Here";

                hl.Inlines.Add(hyperlinkText);
                hl.ToolTip = "Click here to visit this website!";
                
                tb.Inlines.Add(hl);

                this.SavedWebsitesListView.Items.Add(tb);

                i++; // next
            }

            if (Global.CurrentUserData.BookmarkList.Count > 0)
            {
                // After the loop i is one past the last link shown, so i - 1 is the number shown,
                // at most MAX_LINKS. With 10 bookmarks, 6 are shown and the label reads "Your Top
                // 6 Websites". With one bookmark it reads "Your Favorite Website".
                i = i - 1;
                if (i > 1)
                    labelSavedWebsites.Content = "Your Top " + i + " Websites    ";
                else
                    labelSavedWebsites.Content = "Your Favorite Website ";

                this.buttonManageSavedWebsites.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.buttonManageSavedWebsites.Visibility = System.Windows.Visibility.Hidden;        
                labelSavedWebsites.Content = "You have no Saved Websites";
            }
        }

        private void httpLinkButton_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            TextButton textButton = sender as TextButton;
            Global.Log("Homepage - httpLinkButton_MyButtonClicked - saved website button clicked: " + textButton.MyText, false);

            // Tag must hold an absolute URL string. A null or relative value makes the Uri
            // constructor throw.
            Uri uri = new Uri(textButton.Tag as string);

            // radio stations not allowed during this function
            if (uri.AbsolutePath.EndsWith(".pls", StringComparison.OrdinalIgnoreCase))
                return;

            FormBrowser.BrowserState browserState = FormBrowser.BrowserState.FROM_HOMEPAGE_BOOKMARK;

            FormBrowser browser = new FormBrowser(browserState);
            
            this.Hide();
            browser.ShowAndTryNavigation(uri.AbsoluteUri);
        }

        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperLink = sender as Hyperlink;

            Console.WriteLine("Homepage - navigating to " + hyperLink.NavigateUri);
            // An address whose path ends in ".pls" is played as radio instead of opening the
            // browser, and no usage is recorded for it.
            if (hyperLink.NavigateUri.AbsolutePath.EndsWith(".pls", StringComparison.OrdinalIgnoreCase)) // play a shoutcast station
            {
                PlayInternetRadio(hyperLink);
                return;
            }
                
            FormBrowser.BrowserState browserState = FormBrowser.BrowserState.FROM_HOMEPAGE_BOOKMARK;

            FormBrowser browser = new FormBrowser(browserState);
            browser.ShowAndTryNavigation(hyperLink.NavigateUri.AbsoluteUri);

            // log
            Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID,
                                                     UsageRecorder.USAGE_HEADER_LABELS.INTERNET,
                                                     "HomepageBookmarkClicked",
                                                     hyperLink.NavigateUri.AbsoluteUri);
        }

        // takes a hyperlink if it is a police scanner or radio station
        private static void PlayInternetRadio(Hyperlink hl)
        {
            string radioStation = "";
            // The label comes from the last Run among the inlines. That is the text built in
            // InsertUserLinks, so the "-> Click Here" suffix and the padding spaces added there
            // are stripped here.
            foreach (Inline inline in hl.Inlines)
            {
                if (inline.GetType().ToString() == "System.Windows.Documents.Run")
                {
                    Run r = inline as Run;
                    radioStation = r.Text;
                    radioStation = radioStation.Replace("_", "");
                    radioStation = radioStation.Replace("-> Click Here", "");
                    radioStation = radioStation.Trim();
                }
            }
            // Nothing plays if no Run text was found.
            if (radioStation == "")
                return;

            DialogSinglePrompt dialogSinglePrompt = new DialogSinglePrompt(new BitmapImage(new Uri("pack://application:,,,/Images/radioImage.jpg")),
                                                                           "You are listening to:\n\n" + radioStation,
                                                                           "Stop Listening");

            dialogSinglePrompt.Topmost = true; // so we can see it despite no border

            // start the station
            Browser.StartWinamp(hl.NavigateUri.OriginalString); 
            dialogSinglePrompt.ShowDialog(); // will block

            // when we close the dialog, stop the stream
            Browser.StopWinamp();
        }

        private void buttonTypeInAddress_Click(object sender, RoutedEventArgs e)
        {
            DialogEnterSite dialogEnterSite = new DialogEnterSite();
            // ShowDialog blocks until the user closes the dialog. A null URL means no address was
            // given, and the homepage stays shown.
            dialogEnterSite.ShowDialog();

            if (dialogEnterSite.URL != null) // if we were provided an url
            {
                FormBrowser.BrowserState browserState = FormBrowser.BrowserState.FROM_HOMEPAGE_SEARCH_TERM;
                FormBrowser browser = new FormBrowser(browserState);
                this.Hide();
                browser.ShowAndTryNavigation(dialogEnterSite.URL);
            }
        }

        
        /// <summary>
        /// Only a title of exactly 30 characters is handled; any other length returns "". The end
        /// of the title is overwritten rather than lengthened: appending "(Bob)" keeps the first 25
        /// characters and puts "(Bob)" after them, still 30 long. appendThis must be at most 30
        /// characters or Insert gets a negative index and throws.
        /// </summary>
        public static string PutAtEndOfWebPageTitle(string linkTitle, string appendThis)
        {
            string appended = linkTitle; 
            
            // if the link title is 30 characters, overwite the end characters to make room for the appended string
            // otherwise there was a problem!
            if (linkTitle.Length == 30)
            {
                appended = appended.Insert(linkTitle.Length - appendThis.Length, appendThis); // don't go over boundary
                appended = appended.Substring(0, 30);
                return appended;
            }
            else // this is an error case
                Console.WriteLine("Homepage, error while trying to append " + appendThis + " to URL title " + linkTitle);

            return "";
        }

        /// <summary>
        /// Fits a title into exactly 30 characters so the links line up. A title over 27 characters
        /// keeps its first 27 and gets "..." (40 characters becomes 27 plus 3). If the 27th
        /// character is a space, three spaces are added instead. A title of 27 characters or fewer
        /// is padded with spaces to 30 ("Home" becomes "Home" plus 26 spaces).
        /// </summary>
        public static string ConvertWebPageNameToTitle(string title)
        {
            string threeDots = "...";
            int originalTitleLength = 30 - threeDots.Length; // 27 characters in the original title

            if (title.Length > originalTitleLength) // is it to long to fit with the three dots?
            {
                // cut it off: (0, 27) gets a string from start index (0) to 27 characters long (the maximum we can use for the title
                // before we run into the ..., which should fit into 30 characters
                title = title.Substring(0, originalTitleLength);

                // add dots - if we happen to stop on a letter after cutting off the string we need
                // an extra space so that we line up with strings that are cut off during a space
                if (title[title.Length - 1] != ' ')
                    title += threeDots;
                else
                    title += "   "; // we include three spaces where the three dots should
            }
            else // if it is not too long
            {
                // add spaces to the end of the title so that there is a total of 30 characters - this is done so that
                // when we append the sender's email item to the end of the title, it will line up with all titles 
                // that are not appended with a sender's email item, because there are three missing characters for
                // a normal full-length title that represents three placeholder spaces that are to be filled with
                // the three dots, for titles that are cut off.
                title = title.PadRight(30, ' ');

            }

            return title;   
        }

        private void processSearchCommand()
        {
            // Only an exactly empty box shows the prompt. Text made only of spaces still goes on
            // to the search.
            if (textBoxSearch.Text != "")
            {
                string inputString = textBoxSearch.Text;

                // is the input a web address rather than a search term?
                bool isValidUrl = Browser.IsValidURL(inputString);

                string locationAdress = Browser.AddPrefixToURL(inputString.Trim());
                FormBrowser browser = null;
                if (isValidUrl == false) // do a google search instead
                {
                    Global.Log("Homepage - processSearchCommand - term entered (" + textBoxSearch.Text + ") was not a valid URL - attempting google search instead!", false);
                    string googleSearch = "http://www.google.ca/search?hl=en&btnG=Google+Search&meta=";
                    // EscapeDataString keeps spaces, '&' and '#' in the typed text inside the q
                    // parameter instead of splitting the query.
                    googleSearch += "&q=" + Uri.EscapeDataString(textBoxSearch.Text);

                    locationAdress = googleSearch;

                   browser = new FormBrowser(FormBrowser.BrowserState.FROM_HOMEPAGE_SEARCH_TERM);

                    // log
                    Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID,
                                                             UsageRecorder.USAGE_HEADER_LABELS.INTERNET,
                                                             "SearchTerm",
                                                             textBoxSearch.Text);
                }
                else
                {
                    browser = new FormBrowser(FormBrowser.BrowserState.FROM_HOMEPAGE_SEARCH_URL);

                    // log
                    Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID,
                                                             UsageRecorder.USAGE_HEADER_LABELS.INTERNET,
                                                             "SearchURL",
                                                             textBoxSearch.Text);
                }

                browser.ShowAndTryNavigation(locationAdress);
            }
            else
            {
                DialogSinglePrompt dialogSinglePrompt = new DialogSinglePrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")),
                        "Please type what you are searching for before pressing 'Search Now!'" +
                        "\n\n" + "To continue touch OK.", "OK");
                dialogSinglePrompt.ShowDialog();
            }
        }


        /// <summary>
        /// Returns true only if a response arrives and its first line is read within the 1500 ms
        /// timeouts. Any exception, including an HTTP error status, gives false.
        /// </summary>
        bool testWebsite(string URL)
        {
            bool itWorks = true;

            Global.Log("testWebsite: Retrieving <" + URL + ">...", false);

            Encoding enc = Encoding.GetEncoding("utf-8");

            System.Net.WebRequest objRequest = System.Net.WebRequest.Create(URL);
            ((System.Net.HttpWebRequest)objRequest).UserAgent = "msie";
            ((System.Net.HttpWebRequest)objRequest).Timeout = 1500;
            ((System.Net.HttpWebRequest)objRequest).ReadWriteTimeout = 1500;
            ((System.Net.HttpWebRequest)objRequest).KeepAlive = true;
            ((System.Net.HttpWebRequest)objRequest).AllowAutoRedirect = true;

            try
            {
                System.Net.HttpWebResponse objResponse = (System.Net.HttpWebResponse)objRequest.GetResponse();
                Stream resStream = objResponse.GetResponseStream();
                StreamReader r = new StreamReader(resStream, enc);
                string s = r.ReadLine();
                r.Close();
                resStream.Close();
            }
            catch (Exception e)
            {
                Global.Log("testWebsite: ... got response: " + e.Message, true);
                return false;
            }

            return itWorks;
        }

        public void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            processSearchCommand();
        }
        
        public string WeatherPage
        {
            get
            {
                // The path is built by plain concatenation, so CurrentProgramPath must already end
                // with a path separator.
                return Global.CurrentProgramPath + "Admin\\Temp\\weather.html";
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

    }
}
