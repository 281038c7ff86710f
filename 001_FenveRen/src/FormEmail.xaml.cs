/*
 * Shows a list of emails bound to an Emails collection and displays the selected email's body in a
 * paged rich text box. Selection changes, collection changes and the body box's Loaded event all
 * lead to UpdateControlsOnEntireForm. That method asks AbstractEmailReader to render the current
 * email, derives a viewing state from the current page and page count, and shows or hides buttons
 * to match. Most handlers delegate to AbstractEmailReader and pass this window, whose IEmailReader
 * properties give read and write access to the view, list, text box, text size and page counters.
 * The message list is scrolled in blocks of four items, and the collection-changed subscription
 * made in the constructor is removed in OnClosed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace FenveRen
{
	public partial class FormEmail : Window, IEmailReader
	{
		/// <summary>
		/// Where the reader is within the current email body's pages. UpdateTextViewingState
		/// computes it from m_currentPage and m_pageCount, and UpdateTextViewControls is its only
		/// consumer.
		/// </summary>
		public enum TextBodyViewingState
		{
			NoDocument,
			ViewingTopOfOnePageDocument,
			ViewingTopOfMultiPageDocument,
			ViewingMiddleofMultipageDocument,
			ViewingBottomOfMultiPageDocument
		}

		private Emails m_emailList;
		private RichTextBox m_messageBox;
		/// <summary>
		/// Zero-based page of the current email body. In this file it changes only through the
		/// CurrentPage property.
		/// </summary>
		private int m_currentPage;
		private int m_pageCount;
		/// <summary>
		/// Taken from Global.EmailsForm.View rather than built here. Its current item is the
		/// selected email, and its CurrentPosition drives the scroll buttons and the last-email
		/// flag.
		/// </summary>
		private ICollectionView m_view;
		private TextBodyViewingState m_messageBodyViewingState;

		// did not work to set offset in XAML for email pages, so set it here, can be different on different systems (adjust by value a bit to see what spot on page looks best)
		private int m_verticalOffsetToSubtractFromTextbox = Convert.ToInt16(7.5 * Global.ScaleHeightFactor());

		/// <summary>
		/// Exposes m_offset, which is read only when the body text box loads, so setting it later
		/// does not resize the box.
		/// </summary>
		public int Offset
		{
			get { return m_offset; }
			set { m_offset = value; }
		}

		private int m_offset = -5;

		/// <summary>
		/// Base size 28 scaled by the height factor, so a factor of 1.5 gives 42. It feeds the body
		/// box sizing and is exposed through TextSize.
		/// </summary>
		private double m_textSize = 28 * Global.ScaleHeightFactor();

		/// <summary>
		/// The speak button hidden here stays hidden, because the later visibility updates make it
		/// visible only when the same Vista check passes.
		/// </summary>
		public FormEmail(Emails emailList)
		{
			InitializeComponent();
			WindowState = WindowState.Maximized;

			if (!Global.RunningOnVista())
			{
				// hide the speak button (textbox)
				speakButton.Visibility = Visibility.Hidden;
			}

			// Alias of the XAML rich text box so AbstractEmailReader can reach it through the
			// MessageBox property.
			m_messageBox = textBoxMessageBody;

			m_emailList = emailList;
			m_emailList.CollectionChanged += m_emailList_CollectionChanged;

			// data bind the emails to the form
			DataContext = emailList;

			// register this for later usage
			listBoxMessages.Loaded += new RoutedEventHandler(listBoxMessages_Loaded);
			listBoxMessages.MouseUp += new MouseButtonEventHandler(listBoxMessages_MouseUp);
			listBoxMessages.SelectionChanged += new SelectionChangedEventHandler(listBoxMessages_SelectionChanged);
			textBoxMessageBody.PreviewMouseMove += textBoxMessageBody_PreviewMouseMove;
			textBoxMessageBody.Loaded += new RoutedEventHandler(textBoxMessageBody_Loaded);
			textBoxMessageBody.PreviewMouseWheel += new MouseWheelEventHandler(textBoxMessageBody_PreviewMouseWheel);

			// select the first one by default
			m_view = Global.EmailsForm.View;
			// This runs before the list box has loaded and is repeated in listBoxMessages_Loaded
			// once the list exists.
			m_view.MoveCurrentToFirst();
		}

		/// <summary>
		/// Sizing runs before UpdateControlsOnEntireForm, so the first email is rendered into the
		/// box at its adjusted height.
		/// </summary>
		void textBoxMessageBody_Loaded(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.SetTextboxHeightToMultipleOfIndividualLineHeight(textBoxMessageBody, m_textSize, m_offset);
			UpdateControlsOnEntireForm();
		}

		void listBoxMessages_Loaded(object sender, RoutedEventArgs e)
		{
			ScrollViewer scrollBarParent = Global.FindScroll(listBoxMessages);
			if (scrollBarParent != null)
			{
				// prevent mouse scroll wheel wrapping around on screllview, but keep keyboard on arrow key support
				scrollBarParent.CanContentScroll = false;
			}
			// Selects the first email again now that the list box is loaded, because the
			// constructor's call ran before that.
			m_view.MoveCurrentToFirst();
		}

		/// <summary>
		/// With no current item (for example when the list was empty and an email arrived), the
		/// first email is selected and everything is refreshed. Otherwise the selection is kept and
		/// only the controls that depend on the list count are refreshed.
		/// </summary>
		void m_emailList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (m_view.CurrentItem == null)
			{
				m_view.MoveCurrentToFirst();

				UpdateControlsOnEntireForm();
			}
			else
			{
				UpdateMessageListScrollButtonVisibility();
				UpdateListBoxScrollPosition();
			}
		}

		void listBoxMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Display and control refresh come before marking the email read.
			UpdateControlsOnEntireForm();

			// mark email as read
			AbstractEmailReader.MarkCurrentEmailRead(this);

		}

		protected override void OnClosed(EventArgs e)
		{
			// Unsubscribing means the shared email list no longer calls into this window after it
			// closes.
			base.OnClosed(e);

			// unregister callback when account changes/closes
			m_emailList.CollectionChanged -= m_emailList_CollectionChanged;
		}

		private void UpdateControlsOnEntireForm()
		{
			// The flag is true when the current position is the last index; with 3 emails,
			// position 2 passes true. Display runs first because the state below is derived from
			// m_currentPage and m_pageCount as they stand after rendering.
			AbstractEmailReader.DisplayEmailInTextBox(this, m_view.CurrentPosition == (m_emailList.Count - 1));
			UpdateTextViewingState();
			UpdateTextViewControls();
			UpdateMessageListScrollButtonVisibility();
			UpdateListBoxScrollPosition();
		}

		void listBoxMessages_MouseUp(object sender, MouseButtonEventArgs e)
		{

		}

		/// <summary>
		/// Called by the watcher when a file is created, deleted, or changed in the User/Email folder.
		/// Make sure to refresh the listbox numbering based on index change.
		/// </summary>
		public void UpdateNumberingOnListboxDelegate(FileSystemEventArgs e, string operation)
		{
			// The selection is captured before the rebinding, then restored through the view
			// afterwards.
			Email selectedItem = m_view.CurrentItem as Email;

			// collapse the list and re-expand it
			DataContext = null;

			// Clearing and resetting DataContext makes the bindings re-evaluate, so item numbering
			// follows the new indexes.
			DataContext = m_emailList;

			m_view.MoveCurrentTo(selectedItem);

		}


		/// <summary>
		/// Zero or one email hides both buttons. Otherwise the position decides: with 5 emails,
		/// position 0 shows only down, position 4 shows only up, and position 2 shows both.
		/// </summary>
		private void UpdateMessageListScrollButtonVisibility()
		{
			if (m_emailList.Count == 0)
			{
				scrollMessagesUpButton.Visibility = Visibility.Hidden;
				scrollMessagesDownButton.Visibility = Visibility.Hidden;
			}
			else if (m_emailList.Count == 1)
			{
				scrollMessagesUpButton.Visibility = Visibility.Hidden;
				scrollMessagesDownButton.Visibility = Visibility.Hidden;
			}
			else
			{
				if (m_view.CurrentPosition == 0)
				{
					scrollMessagesUpButton.Visibility = Visibility.Hidden;
					scrollMessagesDownButton.Visibility = Visibility.Visible;
				}
				else if (m_view.CurrentPosition == m_emailList.Count - 1)
				{
					scrollMessagesUpButton.Visibility = Visibility.Visible;
					scrollMessagesDownButton.Visibility = Visibility.Hidden;
				}
				else
				{
					scrollMessagesUpButton.Visibility = Visibility.Visible;
					scrollMessagesDownButton.Visibility = Visibility.Visible;
				}
			}
		}

		private void UpdateListBoxScrollPosition()
		{
			ScrollViewer scrollBarParent = Global.FindScroll(listBoxMessages);

			// sometimes the list box messages are blank, no scroll bar. just return.
			if (scrollBarParent == null)
				return;

			// prevent mouse scroll wheel wrapping around on screllview, but keep keyboard on arrow key support
			scrollBarParent.CanContentScroll = false;

			// Without a selection there is no block to compute, so the list is left where it is.
			if (listBoxMessages.SelectedIndex < 0)
				return;

			// scroll to selected item so that it movesto top.
			// this displays selected item and 3 blow it
			int frameIndex = (int)Math.Floor(((double)listBoxMessages.SelectedIndex) / 4);
			// Example: selected index 6 gives frame 1 and start index 4, so items 4 to 7 form the
			// block. The start index never exceeds the selected index, so it is always a valid
			// item.
			int startOfFrameIndex = frameIndex * 4;
			// Index of the last item. The list is first scrolled there so that scrolling back up
			// to the block start brings that item to the top edge.
			int itemsToJumpAhead = listBoxMessages.Items.Count - 1;

			// instead of snapping the list to the block of 4, first snap it to the end
			// then move it back so it lines up the blocks of 4
			listBoxMessages.UpdateLayout();
			// True whenever the list has at least one item, since the index is Count - 1.
			if (itemsToJumpAhead >= 0 && itemsToJumpAhead < listBoxMessages.Items.Count)
			{
				if (listBoxMessages.Items[itemsToJumpAhead] == null)
				{
					Global.Log("UpdateListBoxScrollPosition: Tried to scroll to end of message, but invalid!", true);
					return;
				}
				else
				{
					listBoxMessages.ScrollIntoView(listBoxMessages.Items[itemsToJumpAhead]);
				}

				// Layout is updated again so the second ScrollIntoView measures from the
				// scrolled-to-end position.
				listBoxMessages.UpdateLayout();
				if (listBoxMessages.Items[startOfFrameIndex] == null)
				{
					Global.Log("UpdateListBoxScrollPosition: Tried to scroll to start of correct frame: but invalid! " + startOfFrameIndex, true);
					return;
				}
				else
				{
					listBoxMessages.ScrollIntoView(listBoxMessages.Items[startOfFrameIndex]);
				}
			}
		}

		/// <summary>
		/// An empty list gives NoDocument whatever the page counters hold. Otherwise, for a 3-page
		/// body, page 0 is top, page 1 is middle and page 2 is bottom, while page 0 of 1 is the
		/// one-page case.
		/// </summary>
		private void UpdateTextViewingState()
		{
			if (m_emailList.Count == 0)
			{
				m_messageBodyViewingState = FormEmail.TextBodyViewingState.NoDocument;
			}
			// case where there's one page
			else if (m_currentPage == 0 && m_pageCount == 1)
			{
				m_messageBodyViewingState = FormEmail.TextBodyViewingState.ViewingTopOfOnePageDocument;
			}
			// case where there's multiple pages
			else if (m_currentPage == 0)
			{
				m_messageBodyViewingState = FormEmail.TextBodyViewingState.ViewingTopOfMultiPageDocument;
			}
			else if (m_currentPage == m_pageCount - 1)
			{
				m_messageBodyViewingState = FormEmail.TextBodyViewingState.ViewingBottomOfMultiPageDocument;
			}
			else
			{
				m_messageBodyViewingState = FormEmail.TextBodyViewingState.ViewingMiddleofMultipageDocument;
			}
		}

		/// <summary>
		/// The page label is one-based, so page index 1 of 3 reads "2 of 3". The next-message hint
		/// appears only on a one-page body or the last page, and only when the selected email is
		/// not the last in the list. The speak button is only ever made visible here when the Vista
		/// check passes.
		/// </summary>
		private void UpdateTextViewControls()
		{
			switch (m_messageBodyViewingState)
			{
				case FormEmail.TextBodyViewingState.NoDocument:
					buttonNextPage.Visibility = Visibility.Hidden;
					buttonPreviousPage.Visibility = Visibility.Hidden;
					textboxPageNumberString.Visibility = Visibility.Hidden;
					textboxPageText.Visibility = Visibility.Hidden;
					rectangleBottomBorder.Visibility = Visibility.Hidden;
					deleteButton.Visibility = Visibility.Hidden;
					speakButton.Visibility = Visibility.Hidden;
					replyButton.Visibility = Visibility.Hidden;
					buttonNextPage.Visibility = Visibility.Hidden;
					nextMessageInEmailText.Visibility = Visibility.Hidden;
					noMessagesBox.Visibility = Visibility.Visible;
					break;
				case FormEmail.TextBodyViewingState.ViewingTopOfOnePageDocument:
					rectangleBottomBorder.Visibility = Visibility.Hidden;
					buttonNextPage.Visibility = Visibility.Hidden;
					buttonPreviousPage.Visibility = Visibility.Hidden;
					textboxPageNumberString.Visibility = Visibility.Hidden;
					textboxPageText.Visibility = Visibility.Hidden;
					deleteButton.Visibility = Visibility.Visible;
					if (Global.RunningOnVista())
						speakButton.Visibility = Visibility.Visible;

					replyButton.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Hidden;
					if (listBoxMessages.SelectedIndex < (listBoxMessages.Items.Count - 1))
						nextMessageInEmailText.Visibility = Visibility.Visible;
					else 
						nextMessageInEmailText.Visibility = Visibility.Hidden;
					noMessagesBox.Visibility = Visibility.Hidden;
					break;
				case FormEmail.TextBodyViewingState.ViewingTopOfMultiPageDocument:
					rectangleBottomBorder.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Visible;
					buttonPreviousPage.Visibility = Visibility.Hidden;
					textboxPageText.Visibility = Visibility.Visible;
					textboxPageNumberString.Visibility = Visibility.Visible;
					textboxPageNumberString.Text = (m_currentPage + 1) + " of " + m_pageCount;
					deleteButton.Visibility = Visibility.Visible;
					if (Global.RunningOnVista())
						speakButton.Visibility = Visibility.Visible;
					replyButton.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Visible;
					nextMessageInEmailText.Visibility = Visibility.Hidden;
					noMessagesBox.Visibility = Visibility.Hidden;
					break;
				case FormEmail.TextBodyViewingState.ViewingMiddleofMultipageDocument:
					rectangleBottomBorder.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Visible;
					buttonPreviousPage.Visibility = Visibility.Visible;
					textboxPageText.Visibility = Visibility.Visible;
					textboxPageNumberString.Visibility = Visibility.Visible;
					textboxPageNumberString.Text = (m_currentPage + 1) + " of " + m_pageCount;
					deleteButton.Visibility = Visibility.Visible;
					if (Global.RunningOnVista())
						speakButton.Visibility = Visibility.Visible;
					replyButton.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Visible;
					nextMessageInEmailText.Visibility = Visibility.Hidden;
					noMessagesBox.Visibility = Visibility.Hidden;
					break;
				case FormEmail.TextBodyViewingState.ViewingBottomOfMultiPageDocument:
					rectangleBottomBorder.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Hidden;
					buttonPreviousPage.Visibility = Visibility.Visible;
					textboxPageText.Visibility = Visibility.Visible;
					textboxPageNumberString.Visibility = Visibility.Visible;
					textboxPageNumberString.Text = (m_currentPage + 1) + " of " + m_pageCount;
					deleteButton.Visibility = Visibility.Visible;
					if (Global.RunningOnVista())
						speakButton.Visibility = Visibility.Visible;
					replyButton.Visibility = Visibility.Visible;
					buttonNextPage.Visibility = Visibility.Hidden;
					if (listBoxMessages.SelectedIndex < (listBoxMessages.Items.Count - 1))
						nextMessageInEmailText.Visibility = Visibility.Visible;
					else
						nextMessageInEmailText.Visibility = Visibility.Hidden;
					noMessagesBox.Visibility = Visibility.Hidden;

					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Accept, ignore, previous and next email all pass this window, so the helper works
		/// through the IEmailReader members.
		/// </summary>
		public void buttonAccept_MyButtonClicked(object sender, RoutedEventArgs e)
		{

			AbstractEmailReader.buttonAccept_MyButtonClicked(this);
		}

		public void buttonIgnore_MyButtonClicked(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.buttonIgnore_MyButtonClicked(this);
		}

		public void buttonPreviousEmail_MyButtonClicked(object sender, RoutedEventArgs e)
		{

			AbstractEmailReader.buttonPreviousEmail_MyButtonClicked(this);
		}

		public void buttonNextEmail_MyButtonClicked(object sender, RoutedEventArgs e)
		{

			AbstractEmailReader.buttonNextEmail_MyButtonClicked(this);
		}

		/// <summary>
		/// The guard stops paging before page 0. After the helper changes the page, only the page
		/// state and its controls are refreshed; the list and the selected email stay as they are.
		/// </summary>
		private void buttonTextPreviousPage_Click(object sender, RoutedEventArgs e)
		{
			if ((m_currentPage - 1) >= 0)
			{
				AbstractEmailReader.buttonPreviousPage_MyButtonClicked(this);
				UpdateTextViewingState();
				UpdateTextViewControls();
			}
		}

		private void buttonTextNextPage_Click(object sender, RoutedEventArgs e)
		{
			// Paging stops at the last page: with 3 pages, page index 2 cannot advance.
			if ((m_currentPage + 1) < m_pageCount)
			{
				AbstractEmailReader.buttonNextPage_MyButtonClicked(this);
				UpdateTextViewingState();
				UpdateTextViewControls();
			}
		}

		/// <summary>
		/// Marking preview mouse moves and wheel turns handled keeps the rich text box from acting
		/// on them, so the body moves only through the page buttons.
		/// </summary>
		void textBoxMessageBody_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			e.Handled = true;
		}

		void textBoxMessageBody_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Asks for confirmation before deleting the selected email. The dialog names the matching
		/// contact if one is found, otherwise the sender's first name, and shows the contact's
		/// image or a default image.
		/// </summary>
		private void buttonMessageDelete(object sender, RoutedEventArgs e)
		{
			if (listBoxMessages.SelectedItem != null)
			{
			    Email item = m_view.CurrentItem as Email;
				
				Contact contactSendingEmail = Contacts.getContact(item.EmailAddress, Global.CurrentUserData.UserDirectoryPath);
				string contactName;
				DialogPrompt prompt;

				// Use the from field because that has the recipient name, the email address is the SMTP address
				if (contactSendingEmail != null)
					contactName = contactSendingEmail.Name;
				else
					contactName = item.Sender_FirstName;

				string contactMessage = "Delete the email from " + contactName + " that says: \"" + item.MessagePreview + "\"?";

				if (contactSendingEmail != null)
					prompt = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri(contactSendingEmail.ImagePath)), contactMessage);
				else
					prompt = new DialogPrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri(Global.getFullPathForURI("Data\\Graphics\\UnknownContact.png"))), contactMessage);


				prompt.ShowDialog();

				// on Exiting this dialog the value becomes assigned to either yes, no, or blank if they pressed 'Previous Page'
				if (prompt.AnswerToPromptIsYes)
				{
					Global.Log("MessageDelete: Delete msg at file " + item.FileName, false);

					// mark this UID as deleted so that it will be deleted
					if (item.EmailUID != null && item.EmailUID != "")
					{
						// make sure if this msg had already gone through here that we don't do it again!
						if (Global.CurrentUserData.EmailHasBeenDeleted.ContainsKey(item.EmailUID) &&
							Global.CurrentUserData.EmailHasBeenDeleted[item.EmailUID] == true)
						{
							Global.Log("MessageDelete: This message should have already been marked as DELETED: EmailPop3Index=" + item.EmailUID, true);
						}
						// The UID is recorded as deleted even when it was already marked; that
						// case is only logged.
						Global.CurrentUserData.SetEmailHasBeenDeleted(item.EmailUID, true);
					}

					// The email is recycled only after a yes answer, whether or not it had a UID.
					Emails.RecycleEmail(item, Global.CurrentUserData.UserDirectoryPath);

				}
			}

		}

		private void buttonReadAloud_Click(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.buttonSpeak_MyButtonClicked(this);
		}

		/// <summary>
		/// Marks the current email read, clears the bindings, and returns to the main menu. Close
		/// then triggers OnClosed, which removes the list subscription.
		/// </summary>
		private void buttonHome_Click(object sender, RoutedEventArgs e)
		{
			// mark the current email as read before going home
			AbstractEmailReader.MarkCurrentEmailRead(this);

			DataContext = null;
			Global.MainmenuForm.Show();
			Global.MainmenuForm.Activate();
			this.Close();
		}

		public void buttonReply_MyButtonClicked(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.buttonReply_MyButtonClicked(this);
		}

		public void ImageThumbnail_MouseDown(object sender, MouseButtonEventArgs e)
		{
			AbstractEmailReader.ImageThumbnail_MouseDown(sender, e);
		}

		public void voicemailButton_MyButtonClicked(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.voicemailButton_MyButtonClicked(sender, e, this);
		}

		public void voicemailButtonImageOnLeft_MyButtonClicked(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.voicemailButtonImageOnLeft_MyButtonClicked(sender, e, this);
		}

		public void photoButton_MyButtonClicked(object sender, RoutedEventArgs e)
		{
			// The email is marked read before the photo is opened.
			AbstractEmailReader.MarkCurrentEmailRead(this);
			AbstractEmailReader.photoButton_MyButtonClicked(sender, e);
		}

		public void urlButton_MyButtonClicked(object sender, RoutedEventArgs e)
		{
			// The email is marked read before the link is opened.
			AbstractEmailReader.MarkCurrentEmailRead(this);
			AbstractEmailReader.urlButton_MyButtonClicked(sender, e);
		}

		public void HandleRequestNavigate(object sender, RoutedEventArgs e)
		{
			AbstractEmailReader.HandleRequestNavigate(sender, e);
		}

		#region IEmailReader Members

		/// <summary>
		/// The members below give AbstractEmailReader read and write access to this window's state.
		/// </summary>
		public Grid MainGrid
		{
			get { return mainGrid; }
		}

		public ICollectionView View
		{
			get
			{
				return m_view;
			}
			set
			{
				m_view = value;
			}
		}

		public Emails EmailList
		{
			get
			{
				return m_emailList;
			}
			set
			{
				m_emailList = value;
			}
		}

		public double TextSize
		{
			get
			{
				return m_textSize;
			}
			set
			{
				m_textSize = value;
			}
		}

		/// <summary>
		/// Holds the scaled offset: 7.5 times a factor of 2 gives 15. With a factor of 1,
		/// Convert.ToInt16 rounds 7.5 half to even and gives 8.
		/// </summary>
		public int VerticalOffsetToSubtractFromTextbox
		{
			get
			{
				return m_verticalOffsetToSubtractFromTextbox;
			}
			set
			{
				m_verticalOffsetToSubtractFromTextbox = value;
			}
		}

		public RichTextBox MessageBox
		{
			get
			{
				return m_messageBox;
			}
			set
			{
				m_messageBox = value;
			}
		}

		/// <summary>
		/// Setting this does not update the buttons; they match the new value only after
		/// UpdateTextViewingState and UpdateTextViewControls run.
		/// </summary>
		public int PageCount
		{
			get
			{
				return m_pageCount;
			}
			set
			{
				m_pageCount = value;
			}
		}

		/// <summary>
		/// Must stay within 0 to PageCount - 1 for the paging guards and the page label to agree.
		/// </summary>
		public int CurrentPage
		{
			get
			{
				return m_currentPage;
			}
			set
			{
				m_currentPage = value;
			}
		}

		#endregion

	}
}
