/*
 * Shows one of the current user's two bookmark lists, the saved one or the one received by email,
 * as a maximized window. Users can open, reorder and delete bookmarks, and scroll with their own
 * buttons. The constructor picks the list from Global.CurrentUserData, and InsertUserLinks
 * rebuilds every row from that list. Every reorder or delete changes the list object first, then
 * calls InsertUserLinks so the rows match the new order. Changes only set m_bBookmarksHaveChanged.
 * The actual save through UpdateBookmarks happens once, in OnClosing. Scrolling is tracked by hand
 * in m_position and pushed to the list view's ScrollViewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenveRen {
    
    
    /// <summary>
    /// Bookmarks
    /// </summary>
    public partial class Bookmarks : System.Windows.Window {
        
        
        #region Fields

        public const double COLUMN_WIDTH = 380;
        
        public const double TOTAL_COLUMNS_WIDTH = 1000;
        
        public const double THREE_COLUMN_WIDTH = 250;
        
        public const double TOTAL_GRID_HEIGHT = 500;
        
        /// <summary>
        /// Once the list holds more rows than this, updateScrollingButtons shows the scroll-down
        /// button.
        /// </summary>
        public const int MAX_LINKS = 8;
        
        private bool m_bBookmarksHaveChanged; // this keeps track of whether any bookmarks have been moved or deleted

        /// <summary>
        /// Size of one scroll step: scrollUp and scrollDown move m_position by this much.
        /// InsertUserLinks sets it to 1 after each rebuild.
        /// </summary>
        public double rowHeight;

        /// <summary>
        /// Vertical offset this window last sent to ScrollViewer.ScrollToVerticalOffset. It is kept
        /// here rather than read back from the viewer, so the button logic compares against it.
        /// </summary>
        private double m_position;
        
        private System.Collections.Generic.List<WebLink> currentBookmarkList;  // this is the bookmark list of local user
        
        private Bookmarks.BOOKMARK_TYPES curBookmarkType;

        
        #endregion
        

        #region Changeable objects

        /// <summary>
        /// The relative part is appended to CurrentProgramPath with no separator added between
        /// them.
        /// </summary>
        public string WeatherPage {
            get {
                return Global.CurrentProgramPath + "Admin\\Temp\\weather.html";
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize the bookmarks window.
        /// </summary>
        public Bookmarks(BOOKMARK_TYPES bkTypes) {
            this.InitializeComponent();

            // The window opens maximized. Sizes in InsertUserLinks are further scaled by
            // Global.ScaleHeightFactor.
            this.WindowState = System.Windows.WindowState.Maximized;

            curBookmarkType = bkTypes;
            // Only the two enum values set a title and a list. The chosen list is the one every
            // later reorder and delete acts on.
            if (bkTypes == BOOKMARK_TYPES.SAVED_BOOKMARKS) {
                textBlockPageTitle.Text = "Your Saved Websites";
                currentBookmarkList = Global.CurrentUserData.BookmarkList;
            }
            else if (bkTypes == BOOKMARK_TYPES.EMAILED_BOOKMARKS) {
                textBlockPageTitle.Text = "Websites from Email";
                currentBookmarkList = Global.CurrentUserData.FromEmailList;
            }
            InsertUserLinks();
        } // constructor
        #endregion

        private void buttonHome_Click(object sender, System.Windows.RoutedEventArgs e) {
            // just close the window and pull back to the browser
            Close();
        }

        /// <summary>
        /// Unlike buttonHome_Click, this brings the browser window forward before closing. Both
        /// paths end in OnClosing, so pending bookmark changes are saved either way.
        /// </summary>
        private void buttonPrevious_Click(object sender, System.Windows.RoutedEventArgs e) {
            Global.BrowserForm.Show();
            Global.BrowserForm.Activate();
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            // The save below does not check e.Cancel, so it runs even if a Closing handler cancels
            // the close.
            base.OnClosing(e);

            // save the users data
            if (m_bBookmarksHaveChanged) {
                Global.Log("Bookmarks - OnClosing - Bookmarks have been altered! Saving these changes.", false, ProgramSettings.LogLevels.INFO);
                Global.CurrentUserData.UpdateBookmarks();
            }
        }

        /// <summary>
        /// Rebuilds every row from currentBookmarkList. It is called after construction, after each
        /// move and after each delete, because rows hold list positions that go stale when the
        /// order changes. Each row is a one-row Grid: link text, delete button, then optional up
        /// and down buttons.
        /// </summary>
        public void InsertUserLinks() {
            Global.Log("Bookmarks - InsertUserLinks - updating the displayed list of bookmarks", false);
            this.SavedWebsitesListView.Items.Clear(); // first clear all of the existing rows

            // Shown numbers start at 1. Every Tag and button-name suffix uses bookmarkCounter - 1,
            // the 0-based list index.
            int bookmarkCounter = 1;
            foreach (WebLink link in this.currentBookmarkList) {
                // create the label for the numbering formatting
                string numberLabel = bookmarkCounter + ".    ";

                // create grid for containing a row
                Grid newRow = new Grid();
                newRow.HorizontalAlignment = HorizontalAlignment.Stretch;

                ColumnDefinition column_name = new ColumnDefinition();
                // Star widths 6:2:1:1 split the row's width in proportion. On a 1000-unit-wide row
                // the columns are 600, 200, 100 and 100.
                column_name.Width = new GridLength(6, GridUnitType.Star);
                newRow.ColumnDefinitions.Add(column_name);

                ColumnDefinition column_delete = new ColumnDefinition();
                column_delete.Width = new GridLength(2, GridUnitType.Star);
                newRow.ColumnDefinitions.Add(column_delete);
                
                ColumnDefinition column_up = new ColumnDefinition();
                column_up.Width = new GridLength(1, GridUnitType.Star);
                newRow.ColumnDefinitions.Add(column_up);
                
                ColumnDefinition column_down = new ColumnDefinition();
                column_down.Width = new GridLength(1, GridUnitType.Star);
                newRow.ColumnDefinitions.Add(column_down);
                // now create the clickable link element
                TextBlock rowStart = new TextBlock();
                rowStart.FontSize = 30 * Global.ScaleHeightFactor();
                rowStart.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                rowStart.TextWrapping = System.Windows.TextWrapping.Wrap;
                rowStart.Inlines.Add(numberLabel);
                System.Windows.Documents.Hyperlink newLink = new System.Windows.Documents.Hyperlink();
                newLink.FontSize = 30 * Global.ScaleHeightFactor();
                newLink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.HandleRequestNavigate);
                // also add a header event when entering the mouse over it
                newLink.MouseEnter += new System.Windows.Input.MouseEventHandler(this.button_MouseEnter);
                // A malformed or relative URL gets no link target, so its row does nothing when
                // touched but can still be moved or deleted.
                System.Uri linkUri;
                if (System.Uri.TryCreate(link.URL, System.UriKind.Absolute, out linkUri)) {
                    newLink.NavigateUri = linkUri;
                }
                // Uses the 1-based counter, unlike the delete and move button names, which carry
                // the 0-based index.
                newLink.Name = "link" + bookmarkCounter;

                // setup the tag field to navigate to ourselves
                newLink.Tag = bookmarkCounter - 1;

                // undo any HTML celanings
                link.Title = Homepage.ConvertWebPageNameToTitle(link.Title);
                string theLabel;
                // A non-empty Sender is shown after the title. For example, title "News" and
                // sender "Ann" give "News..(Ann)".
                if (link.Sender != "") {
                    theLabel = link.Title + "..(" + link.Sender + ")";
                }
                else {
                    theLabel = link.Title;
                }
                newLink.Inlines.Add(theLabel);
                newLink.ToolTip = "Click here to visit this website!";  // add a tool tip
                rowStart.Inlines.Add(newLink);  // add our numbering with link.

                Viewbox deleteButtonBox = new Viewbox();
                deleteButtonBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                ImageOnLeftAndSingleTextButton deleteButton = new ImageOnLeftAndSingleTextButton();
                deleteButton.MyButtonClicked += new RoutedEventHandler(this.DeleteButtonPressed);
                deleteButton.MyText = "Delete";
                // setup the name correctly
                deleteButton.Name = "delete" + (bookmarkCounter - 1);
                deleteButton.MyImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Images/delete.png"));
                deleteButton.Height = 50 * Global.ScaleHeightFactor();
                deleteButton.HorizontalAlignment = HorizontalAlignment.Right;
                deleteButton.MouseEnter += new System.Windows.Input.MouseEventHandler(this.button_MouseEnter);
                deleteButton.Tag = bookmarkCounter - 1;
                deleteButton.Margin = new Thickness(5, 0, 5, 0);
                deleteButtonBox.Child = deleteButton;
                
                // create the buttonUp
                if (bookmarkCounter > 1) {
                    Viewbox UpButtonBox = new Viewbox();
                    UpButtonBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    ImageButton buttonUp = new ImageButton();
                    buttonUp.MyButtonClicked += new RoutedEventHandler(this.UpDownButtonPressed);
                    // UpDownButtonPressed tells direction by whether the lowercased name contains
                    // "up" or "down". The index itself comes from Tag.
                    buttonUp.Name = "buttonUp" + (bookmarkCounter - 1);
                    buttonUp.MyImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Images/up_good.png"));
                    buttonUp.Height = 50 * Global.ScaleHeightFactor();
                    buttonUp.MouseEnter += new System.Windows.Input.MouseEventHandler(this.button_MouseEnter);
                    buttonUp.Margin = new Thickness(5, 0, 5, 0);
                    buttonUp.Padding = new Thickness(0, 0, 0, 0);
                    buttonUp.Tag = bookmarkCounter - 1;
                    UpButtonBox.Child = buttonUp;
                    newRow.Children.Add(UpButtonBox);
                    Grid.SetRow(UpButtonBox, 0);
                    Grid.SetColumn(UpButtonBox, 2);
                }
                
                // create the buttonDown
                if (bookmarkCounter < this.currentBookmarkList.Count) {
                    Viewbox DownButtonBox = new Viewbox();
                    DownButtonBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    ImageButton buttonDown = new ImageButton();
                    buttonDown.MyButtonClicked += new RoutedEventHandler(this.UpDownButtonPressed);
                    buttonDown.Name = "buttonDown" + (bookmarkCounter - 1);
                    buttonDown.MyImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Images/down_good.png"));
                    buttonDown.Height = 50 * Global.ScaleHeightFactor();
                    buttonDown.MouseEnter += new System.Windows.Input.MouseEventHandler(this.button_MouseEnter);
                    buttonDown.Margin = new Thickness(5, 0, 5, 0);
                    buttonDown.Padding = new Thickness(0, 0, 0, 0);
                    buttonDown.Tag = bookmarkCounter - 1;
                    DownButtonBox.Child = buttonDown;
                    newRow.Children.Add(DownButtonBox);
                    Grid.SetRow(DownButtonBox, 0);
                    Grid.SetColumn(DownButtonBox, 3);
                }

                newRow.Children.Add(rowStart);
                Grid.SetRow(rowStart, 0);
                Grid.SetColumn(rowStart, 0);
                
                newRow.Children.Add(deleteButtonBox);
                Grid.SetRow(deleteButtonBox, 0);
                Grid.SetColumn(deleteButtonBox, 1);

                this.SavedWebsitesListView.Items.Add(newRow);                
                
                bookmarkCounter++;
            }
            // Scroll steps are one unit long. This is reset on each rebuild, but m_position keeps
            // its value.
            rowHeight = 1;
            // Button visibility depends on the row count just built, so this must run after the
            // rows are added.
            updateScrollingButtons();
        }

        /// <summary>
        /// Selects the row under the pointer by reading the 0-based index stored in the Tag. It
        /// tries the delete button's type first, then ImageButton (up/down), then Hyperlink. A
        /// sender of any other type leaves the index at -1, and the selection is not changed.
        /// </summary>
        private void button_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            ImageOnLeftAndSingleTextButton theImageOnLeftButton = sender as ImageOnLeftAndSingleTextButton;
            int newTagIndex = -1;
            if (theImageOnLeftButton != null) {
                // The cast assumes Tag holds a boxed int, which InsertUserLinks sets for all three
                // element kinds.
                newTagIndex = (int)theImageOnLeftButton.Tag;
            }
            else {
                // try only the simple image button
                ImageButton simpleImageButton = sender as ImageButton;
                if (simpleImageButton != null) {
                    newTagIndex = (int)simpleImageButton.Tag;
                }
                else {
                    // try the title hyplerlink
                    System.Windows.Documents.Hyperlink theHyperLink = sender as System.Windows.Documents.Hyperlink;
                    if (theHyperLink != null) {
                        newTagIndex = (int)theHyperLink.Tag;
                    }
                }
            }
            if (newTagIndex > -1) {
                this.SavedWebsitesListView.SelectedIndex = newTagIndex;
            }
        }

        private void updateScrollingButtons() {
            System.Console.WriteLine("FormContacts - updateContactScrollButtons");
            
            // check for the need for the scroll buttons
            if (this.SavedWebsitesListView.Items.Count <= MAX_LINKS) {
                this.buttonScrollUp.Visibility = System.Windows.Visibility.Hidden;
                this.buttonScrollDown.Visibility = System.Windows.Visibility.Hidden;
            }
            else {
                this.buttonScrollDown.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows the down button only when one more full step still fits inside the content.
        /// </summary>
        private void updateScrollDownButton() {
            ScrollViewer sv = Global.FindScroll(this.SavedWebsitesListView);
            if (sv != null) {
                System.Console.WriteLine("Bookarmsk - SCROLL_STEPSIZE =" + rowHeight + " sv.ViewPortHeight = " + sv.ViewportHeight + " sv.ExtentHeight = " + sv.ExtentHeight);
                // see if there is more to scroll below
                if ((m_position + rowHeight - 0.1) + sv.ViewportHeight < sv.ExtentHeight) {
                    this.buttonScrollDown.Visibility = System.Windows.Visibility.Visible;
                }
                else {
                    this.buttonScrollDown.Visibility = System.Windows.Visibility.Hidden;                    
                }
            }
        }

        /// <summary>
        /// Moves down one rowHeight if a full step fits. Returns whether it moved. Throws when no
        /// ScrollViewer can be found under the list view.
        /// </summary>
        private bool scrollDown() {
            bool didScroll = false;
            
            ScrollViewer sv = Global.FindScroll(this.SavedWebsitesListView);
            Console.WriteLine("Bookmarks - Trying to scroll down");
            if (sv != null) {
                // see if there is more to scroll below
                if ((m_position + rowHeight - 0.1) + sv.ViewportHeight < sv.ExtentHeight) {
                    m_position += rowHeight;
                    // After moving, the same test is rerun at the new position. This hides the
                    // down button as soon as the next step would no longer fit, instead of waiting
                    // for a click that does nothing.
                    if ((m_position + rowHeight - 0.1) + sv.ViewportHeight >= sv.ExtentHeight) {
                        this.buttonScrollDown.Visibility = System.Windows.Visibility.Hidden;
                    }
                    this.buttonScrollUp.Visibility = System.Windows.Visibility.Visible;
                    didScroll = true;
                }
                // Called even when no step was taken, so the viewer is always placed back at
                // m_position.
                sv.ScrollToVerticalOffset(m_position);
            }
            else
                throw new Exception("Could not find Bookmarks Scroll Viewer!");

            return didScroll;
        }

        private void scrollUp() {
            ScrollViewer sv = Global.FindScroll(this.SavedWebsitesListView);
            Console.WriteLine("Bookmarks - Trying to scroll up");
            if (sv != null) {
                // see if scrolling has reached the very top
                if (m_position - rowHeight <= 0) {
                    m_position = 0;
                    this.buttonScrollUp.Visibility = System.Windows.Visibility.Hidden;
                    if ((m_position + rowHeight - 0.1) + sv.ViewportHeight < sv.ExtentHeight) {
                        this.buttonScrollDown.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else {
                    m_position -= rowHeight;
                    // Any step up leaves content below, so the down button is shown without
                    // testing.
                    this.buttonScrollDown.Visibility = System.Windows.Visibility.Visible;
                }
                sv.ScrollToVerticalOffset(m_position);
            }
            else
                throw new Exception("Could not find Contacts Scroll Viewer!");
        }

        private void buttonUp_Click(object sender, System.Windows.RoutedEventArgs e) {
            scrollUp();
        }

        private void buttonDown_Click(object sender, System.Windows.RoutedEventArgs e) {
            scrollDown();
        }

        /// <summary>
        /// Swaps a bookmark with its neighbour by reversing a two-element range of the list, then
        /// rebuilds the rows whether or not a swap happened.
        /// </summary>
        private void UpDownButtonPressed(object sender, System.Windows.RoutedEventArgs e) {
            ImageButton senderButton = sender as ImageButton;
            if (senderButton != null) {
                int theIndexToParse = -1;
                string theButtonName = senderButton.Name.ToLower();

                if (theButtonName.Contains("up")) {
                    theIndexToParse = (int)senderButton.Tag;
                    // Index 0 has no previous entry to swap with, so up is accepted only for
                    // indexes 1 and above.
                    if (theIndexToParse > 0 && theIndexToParse < this.currentBookmarkList.Count) {
                        Global.Log("Bookmarks - UpDownButtonPressed - User has pressed up on link # " + theIndexToParse, false);
                        // For [A, B, C], pressing up on index 2 reverses range (1, 2), giving [A,
                        // C, B].
                        this.currentBookmarkList.Reverse(theIndexToParse - 1, 2);  // reverse with the previous one
                        m_bBookmarksHaveChanged = true;
                    }
                }
                else if (theButtonName.Contains("down")) {
                    theIndexToParse = (int)senderButton.Tag;
                    // The last index has no next entry, so down is accepted only below Count - 1.
                    // Down on index 0 of [A, B, C] gives [B, A, C].
                    if (theIndexToParse > -1 && theIndexToParse < this.currentBookmarkList.Count - 1) {
                        Global.Log("Bookmarks - UpDownButtonPressed - User has pressed down on link # " + theIndexToParse, false);
                        this.currentBookmarkList.Reverse(theIndexToParse, 2);  // reverse with the next one
                        m_bBookmarksHaveChanged = true;
                    }
                }
                // now just reinsert these
                this.InsertUserLinks();
            }
        }

        /// <summary>
        /// Takes the target index from the button's name suffix rather than its Tag. It asks for
        /// confirmation in a modal DialogPrompt, and only a yes answer removes the entry and
        /// rebuilds.
        /// </summary>
        private void DeleteButtonPressed(object sender, System.Windows.RoutedEventArgs e) {
            ImageOnLeftAndSingleTextButton senderButton = sender as ImageOnLeftAndSingleTextButton;
            string buttonName = senderButton.Name;
            // parse out the number at the end
            buttonName = buttonName.Substring("delete".Length);
            // Convert.ToInt16 throws for a suffix that is not a number or lies outside
            // -32768..32767.
            int indToDelete = System.Convert.ToInt16(buttonName);
            // The index is checked again against the current list, since the list may have changed
            // since the rows were built.
            if (indToDelete >= 0 && indToDelete < currentBookmarkList.Count) {
                WebLink theLinkToDelete = currentBookmarkList[indToDelete];
                if (theLinkToDelete != null) {
                    // before we delete it, ask for verification
                    Global.Log("Bookmarks - DeleteButtonPressed - User has clicked on delete for link # " + (indToDelete + 1), false);
                    DialogPrompt confirmDeleteBookmark = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Images/delete.png")), "Do you want to delete the bookmark: \"" + theLinkToDelete.Title.Trim() + "\"?");
                    confirmDeleteBookmark.ShowDialog();
                    if (confirmDeleteBookmark.AnswerToPromptIsYes) {
                        Global.Log("Bookmarks - DeleteButtonPressed - User has chosen to delete link # " + (indToDelete + 1), false);
                        currentBookmarkList.RemoveAt(indToDelete);
                        this.InsertUserLinks();
                        m_bBookmarksHaveChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the clicked address in a new FormBrowser started in its bookmark state, and
        /// records the visit in program usage. This window is hidden rather than closed, so
        /// OnClosing and any pending bookmark save do not run here.
        /// </summary>
        private void HandleRequestNavigate(object sender, System.Windows.RoutedEventArgs e) {
            // get a handle on the object which is trying to navigate
            System.Windows.Documents.Hyperlink cSender = sender as System.Windows.Documents.Hyperlink;
            Console.WriteLine("Homepage - navigating to " + cSender.NavigateUri);

            // create a new browser to handle the navigation as we should consider this internet navigation.
            FormBrowser newBrowser = new FormBrowser(FormBrowser.BrowserState.FROM_BOOKMARKS_BOOKMARK);
            // Hiding comes before navigation, so the new browser is the visible window while it
            // loads.
            this.Hide();

            // this will force the navigation to the wanted website
            newBrowser.ShowAndTryNavigation(cSender.NavigateUri.AbsoluteUri);
            Global.ProgramUsage.RecordEntireActivity(Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.INTERNET, "BookmarksBookmarkClicked", cSender.NavigateUri.AbsoluteUri);
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
        }

        /// <summary>
        /// Chosen when the window is created. Decides which of the user's lists is shown and
        /// edited, and the page heading.
        /// </summary>
        public enum BOOKMARK_TYPES {
            /// <summary>
            /// This is the set of bookmarks saved by the user themselves
            /// </summary>
            SAVED_BOOKMARKS,
            /// <summary>
            /// this is the list of bookmarks which were emailed to a user
            /// </summary>
            EMAILED_BOOKMARKS,
        }
    }
}
