using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using NAudio.Wave;
using Pop3;

namespace FenveRen
{
    /// <summary>
    /// Static helpers shared by the email reader windows. All state is read from and written to the
    /// IEmailReader passed in.
    /// </summary>
    public class AbstractEmailReader
    {
        /// <summary>
        /// Rebuilds the whole message box for the view's current email and resets paging.
        /// lastEmailInList switches the next-email prompt to a "no more emails" line. With no
        /// current email the box is left empty and both page values stay 0.
        /// </summary>
        public static void DisplayEmailInTextBox(IEmailReader ER, bool lastEmailInList)
        {
            //Reset the number of pages displayed to be 0
            ER.CurrentPage = 0;
            ER.PageCount = 0;

            //Clear the message box if it has stuff in it 
            ER.MessageBox.Document.Blocks.Clear();
            Email e = ER.View.CurrentItem as Email;
            if (e == null)
                return;

            //NOTE: This changes the font size of the email box text which adjusts the number of pages in the document
            ER.MessageBox.Document.FontSize = ER.TextSize;

            ER.MessageBox.Document.TextAlignment = TextAlignment.Left;

            //Check to see if this is an unkown sender and if so do not show the email in the box but instead tell the user they need to confirm it
            //This occurs when Emails are sent from FenveRen from other users within FenveRen but they are not yet in your address book.
            //Check one - determine if this email has flagged itself as an "Unknown Sender"
            //Check two - double-check and make sure the sender email is actually a FenveRen user
            if (e.UnknownSender && Emails.URLContainsFenveRenEmailSuffix(e.EmailAddress))
            {
                // Both checks must hold. An unknown sender whose address is not a FenveRen address
                // falls through and the email is shown normally.
                StackPanel sp = new StackPanel();
                sp.ClipToBounds = false;
                sp.Margin = new Thickness(0);

                TextBlock tb = new TextBlock();
                tb.TextAlignment = TextAlignment.Center;
                tb.FontSize = 28 * Global.ScaleHeightFactor();
                tb.Text = "This message was sent from someone who is not in your address book!\n";
                tb.FontWeight = FontWeights.Bold;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Margin = new Thickness(0, 10, 0, 0);
                sp.Children.Add(tb);

                TextBlock tb1 = new TextBlock();
                tb1.TextAlignment = TextAlignment.Center;
                tb1.Text = e.Sender;
                tb1.FontSize = 30 * Global.ScaleHeightFactor();
                tb1.FontFamily = new System.Windows.Media.FontFamily("Arial");
                tb1.FontWeight = FontWeights.ExtraBold;
                tb1.Margin = new Thickness(0);
                tb1.TextWrapping = TextWrapping.Wrap;
                sp.Children.Add(tb1);

                TextBlock tb2 = new TextBlock();
                tb2.Text = "(" + e.EmailAddress + ")";
                tb2.FontStyle = FontStyles.Italic;
                tb2.TextAlignment = TextAlignment.Center;
                tb2.FontSize = 26 * Global.ScaleHeightFactor();
                tb2.TextWrapping = TextWrapping.Wrap;
                sp.Children.Add(tb2);

                StackPanel spButtons = new StackPanel();
                spButtons.Orientation = Orientation.Vertical;
                spButtons.Margin = new Thickness(0);
                spButtons.ClipToBounds = true;

                // The index goes into the Tag of both buttons. If the email is missing from
                // EmailList the method returns with the box empty and PageCount left at 0.
                int emailPositionInList = ER.EmailList.IndexOf(e);
                if (emailPositionInList == -1)
                {
                    Global.Log("FormEmail - current email was not found within the set of emails " + e.EmailAddress, true);
                    return;
                }

                TextButton tbAccept = new TextButton();
                tbAccept.MyText = "Add this person!";
                tbAccept.FontSize = 26 * Global.ScaleHeightFactor();
                tbAccept.MyButtonClicked += new RoutedEventHandler(ER.buttonAccept_MyButtonClicked);
                tbAccept.Tag = emailPositionInList;
                tbAccept.Margin = new Thickness(30, 15, 30, 0);
                spButtons.Children.Add(tbAccept);

                TextButton tbIgnore = new TextButton();
                tbIgnore.MyText = "Ignore this person";
                tbIgnore.FontSize = 26 * Global.ScaleHeightFactor();
                tbIgnore.MyButtonClicked += new RoutedEventHandler(ER.buttonIgnore_MyButtonClicked);
                tbIgnore.Tag = emailPositionInList;
                tbIgnore.Margin = new Thickness(30, 15, 30, 15);
                spButtons.Children.Add(tbIgnore);

                Paragraph para4 = new Paragraph();
                para4.Inlines.Add(sp);
                para4.Inlines.Add(spButtons);

                ER.MessageBox.Document.Blocks.Add(para4);
                // Only the warning and the two buttons are shown, so the body never appears for an
                // unknown sender and paging is fixed at one page.
                ER.PageCount = 1;

                return;
            }

            //DETERMINE IF THIS EMAIL HAS A VOICEMAIL ATTACHED TO IT
            bool foundValidURLs = false;
            bool foundValidImages = false;
            bool foundValidVoiceMail = false;
            bool isFenveRenVoicemailFromSomeone = false;

            string aLower;
            foreach (string f in e.AttachmentFileNames)
            {
                aLower = f.ToLower();
                // Contains matches the extension text anywhere in the name, not only at the end. A
                // voicemail counts only if the file already exists in the user's Voicemail folder.
                foreach (string s in ProgramSettings.SOUND_EXTENSIONS)
                {
                    if (aLower.Contains(s))
                        if (File.Exists(Global.CurrentUserPath + "Emails\\Voicemail\\" + aLower))
                            foundValidVoiceMail = true;
                }
            }

            if (Emails.IsFenveRenVoiceMail(e))
                isFenveRenVoicemailFromSomeone = true;

            //DETERMINE IF THIS EMAIL HAS ANY IMAGES INSIDE
            foreach (string f in e.AttachmentFileNames)
            {
                aLower = f.ToLower();
                foreach (string s in ProgramSettings.IMAGE_EXTENSIONS)
                {
                    if (aLower.Contains(s))
                        if (Photos.GetPictureOriginalPath(f) != "")
                            foundValidImages = true;
                }
            }

            //Create the text that will be displayed in the textbox and then append it to the textbox after it is formatted as a Bold Paragraph
            string displayMe = Emails.StripOutQuotations(e.FilteredBody);

            //PREPEND SIDE NOTES TO THE EMAIL CONTENT

            string sidenote1 = "";

            //Prepend any photo warning notes to the bottom or top of the email contents
            if (foundValidImages)
                sidenote1 = "Note: " + e.Sender_FirstName + " has sent photo(s) with this email. Touch the \"Show Big Photos\" button to view them.\n\n";

            // This is assigned after the photo note, so when both photos and voicemail are present
            // the voicemail note replaces it.
            if (foundValidVoiceMail)
            {
                if (isFenveRenVoicemailFromSomeone)
                    sidenote1 = "This is a special Voice Mail sent by " + e.Sender_FirstName + " to you. To hear " + e.Sender_FirstName + " speak touch the \"Listen to Voice Mail\" button.";
                else
                    sidenote1 = "Note: " + e.Sender_FirstName + " has sent a Voice Mail with this email. Touch the button to the right of this text to hear it.\n\n";
            }

            Run run = new Run(sidenote1);
            run.FontStyle = FontStyles.Italic;

            //Appended a header that says where it was sent from and what the contents are about
            if (e.Subject != null)
            {
                // Null and empty subjects produce the same header.
                if (e.Subject.Length > 0)
                    displayMe = "In an email about \"" + e.Subject + "\" " + e.Sender_FirstName + " wrote:\n\n" + displayMe;
                else
                    displayMe = e.Sender_FirstName + " wrote:\n\n" + displayMe;
            }
            else
                displayMe = e.Sender_FirstName + " wrote:\n\n" + displayMe;
            
            //Strip out these standard email inserted links as they clutter up the system and over-complicate emails
            displayMe = Emails.StripOutEmailFooters(displayMe, false);

            //Do not append the actual email textual contents if this is a voicemail message only, this can only be accessed in the media button at top right
            if (isFenveRenVoicemailFromSomeone)
                displayMe = "";

            // For a FenveRen voicemail this run is empty, and the message can only be heard through
            // the listen button added further down.
            Run bodyRun = new Run(displayMe);

            Paragraph para = new Paragraph();
            para.Inlines.Add(run);
            para.Inlines.Add(bodyRun);
            para.Margin = new Thickness(0);

            //PREPEND THE VOICEMAIL AND IMAGES TO THE TOP RIGHT OF THE EMAILS CONTENT AS A BUTTON ONLY
            Figure figure = new Figure();
            figure.HorizontalAnchor = FigureHorizontalAnchor.ContentRight;    // Position for the box on the textbox = top right corner       
            figure.VerticalAnchor = FigureVerticalAnchor.ContentTop;
            figure.Margin = new Thickness(7, 0, 0, 0);
            figure.Padding = new Thickness(0);
            // Sets the side column width. With a thumbnail max width of 150, the column is 180
            // wide.
            figure.Width = new System.Windows.FigureLength(Photos.GetThumbnailMaxWidth() * 1.2);
            double height = Photos.GetThumbnailMaxWidth();

            BlockUIContainer blockContainer = new BlockUIContainer();
            blockContainer.Margin = new Thickness(0);
            blockContainer.Padding = new Thickness(0);

            Border border = new Border();
            border.ClipToBounds = false;
            border.BorderBrush = Brushes.LightGray;
            border.CornerRadius = new System.Windows.CornerRadius(5);
            border.Padding = new Thickness(7);
            border.Margin = new Thickness(0);

            StackPanel sp2 = new StackPanel();
            sp2.ClipToBounds = false;
            sp2.Margin = new Thickness(0);           

            //Find the valid voicemail files and add a button for each of them
            if (foundValidVoiceMail)
            {
                TextBlock tb = new TextBlock();
                tb.TextAlignment = TextAlignment.Center;
                tb.FontSize = 26 * Global.ScaleHeightFactor();
                tb.Text = "This email contains Voicemail!";
                tb.FontWeight = FontWeights.Bold;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Margin = new Thickness(0, 0, 0, 0);
                sp2.Children.Add(tb);

                int vmCount = 0;
                foreach (string f in e.AttachmentFileNames)
                {
                    foreach (string s in ProgramSettings.SOUND_EXTENSIONS)
                    {
                        // Like the detection loop above, the extension test is on the lowercased
                        // name. vmCount numbers the buttons in the order the attachments are met.
                        if (f.ToLower().Contains(s))
                        {
                            if (File.Exists(Global.CurrentUserPath + "Emails\\Voicemail\\" + f))
                            {
                                vmCount++;

                                ImageAndSingleTextButtonTwoLiner io = new ImageAndSingleTextButtonTwoLiner();
                                io.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/headphones.png"));
                                io.MyText = "   Listen to   ";
                                io.MyText2 = " VoiceMail " + vmCount + " ";
                                io.MyButtonClicked += new RoutedEventHandler(ER.voicemailButton_MyButtonClicked);
                                io.Margin = new Thickness(0, 7, 0, 7);
                                io.StringData = Global.CurrentUserPath + "Emails\\Voicemail\\" + f;
                                sp2.Children.Add(io);
                            }
                        }
                    }
                }
            }

            if (foundValidImages)
            {
                TextBlock tb = new TextBlock();
                tb.TextAlignment = TextAlignment.Center;
                tb.FontSize = 26 * Global.ScaleHeightFactor();

                // The plural is chosen from the total attachment count, which includes voicemail
                // and other non-image files.
                if (e.AttachmentFileNames.Count > 1)
                    tb.Text = "Photos in this email:";
                else
                    tb.Text = "Photo in this email:";

                tb.FontWeight = FontWeights.Bold;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Margin = new Thickness(0, 0, 0, 0);
                sp2.Children.Add(tb);

                //Holds the thumbnails of the attached photos
                int imageCount = 0;
                StackPanel sp3 = new StackPanel();
                sp3.Orientation = Orientation.Horizontal;
                Viewbox viewboxStackPanelPhotos = new Viewbox();
                viewboxStackPanelPhotos.Child = sp3;
                sp2.Children.Add(viewboxStackPanelPhotos);

                string picturePath1 = "";

                foreach (string f in e.AttachmentFileNames)
                {
                    string aLower1 = f.ToLower();
                    bool foundValidImage = false;
                    foreach (string s in ProgramSettings.IMAGE_EXTENSIONS)
                    {
                        if (aLower1.Contains(s))
                            foundValidImage = true;
                    }
                    if (foundValidImage)
                    {
                        Image i = new Image();

                        if (Photos.GetPictureOriginalPath(f) != "")
                        {
                            string path = Global.CurrentProgramPath + Photos.GetPicturePath(f);
                            if (path != "")
                            {
                                try
                                {
                                    Uri uri = new Uri(path);
                                    i.Source = new BitmapImage(uri);
                                    i.Margin = new Thickness(3);                                 
                                    // With a thumbnail max width of 150, each thumbnail is 100
                                    // wide.
                                    i.Width = Photos.GetThumbnailMaxWidth() / 1.5;
                                    i.MouseDown += new System.Windows.Input.MouseButtonEventHandler(ER.ImageThumbnail_MouseDown);
                                    sp3.Children.Add(i);

                                    imageCount++;

                                    //Only two thumbnails are shown, the rest are counted
                                    if (imageCount > 1)
                                    {
                                        // This counts the photos left after the thumbnails, found
                                        // as in the detection loop above. Example: five photos with
                                        // two thumbnails shown gives "+ 3 more!".
                                        int remainingAttachments = e.AttachmentFileNames.Count(a => ProgramSettings.IMAGE_EXTENSIONS.Any(x => a.ToLower().Contains(x)) && Photos.GetPictureOriginalPath(a) != "") - imageCount;
                                        if (remainingAttachments > 0)
                                        {
                                            TextBlock tb1 = new TextBlock();
                                            tb1.TextAlignment = TextAlignment.Center;
                                            tb1.FontFamily = new System.Windows.Media.FontFamily("Calibri");
                                            tb1.FontSize = 24 * Global.ScaleHeightFactor();
                                            tb1.Text = "+ " + remainingAttachments + " more!";
                                            tb1.TextWrapping = TextWrapping.Wrap;
                                            tb1.Margin = new Thickness(0, 0, 0, 0);
                                            sp2.Children.Add(tb1);
                                        }

                                        // Stops after the second thumbnail. picturePath1 keeps
                                        // only the first thumbnail's path.
                                        break;
                                    }
                                    else
                                        if (imageCount == 1)
                                            picturePath1 = path;
                                }
                                catch (Exception ee)
                                {
                                    Global.Log("FormEmail: adding thumbnail picture views failure! error = " + ee.Message, true);
                                }
                            }
                        }

                    }
                }

                //Enable the user to click to see ALL THE PHOTOS
                e.AttachmentFileNames.Reverse();

                TextButtonTwoLiner tb2 = new TextButtonTwoLiner();
                tb2.MyText = "Show Big";

                if(imageCount > 1)
                    tb2.MyText2 = " Photos ";
                else
                    tb2.MyText2 = "  Photo  ";
                tb2.MyButtonClicked += new RoutedEventHandler(ER.photoButton_MyButtonClicked);
                tb2.Margin = new Thickness(0, 7, 0, 7);          
                tb2.Height = Photos.GetThumbnailMaxHeight() / 1.5;
                // The button opens the first thumbnail's image. It stays empty if no thumbnail
                // loaded.
                tb2.StringData = picturePath1;
                sp2.Children.Add(tb2);
            }

            //BUILD UP THE LINK BUTTONS FOR THE WEBSITES IN THE EMAIL
            foundValidURLs = false;
            int urlCount = 0;
            StackPanel spURLs = new StackPanel();

            // Links are taken from displayMe after the header is added and footers are stripped.
            // For a FenveRen voicemail the text was cleared, so no links are found.
            string[] links = Browser.GetURLsFromString(displayMe);
            foreach (string s in links)
            {
                // At most two link buttons are made.
                if (urlCount >= 2)
                    break;

                TextButton tb = new TextButton();
                string name = Browser.GetDomainNameOnly(s);
                // A link that has no domain name or points at a FenveRen address is skipped, and
                // later links in the body still get a button.
                if ((name == null) || Emails.URLContainsFenveRenEmailSuffix(s))
                    continue;
                else
                {
                    foundValidURLs = true;
                    urlCount++;
                    // Long domain names are swapped for a numbered label to keep the button
                    // narrow. "example.com" has 11 characters and becomes "Link #1".
                    if (name.Length > 10)
                        name = "Link #" + urlCount;
                    tb.MyText = name;
                    tb.Margin = new Thickness(0, 0, 0, 5);
                    tb.StringData = s;
                    tb.Height = Photos.GetThumbnailMaxHeight() / 1.6;
                    tb.ToolTip = "Click here to go to " + s;
                    tb.MyButtonClicked += new RoutedEventHandler(ER.urlButton_MyButtonClicked);
                    spURLs.Children.Add(tb);
                }
            }

            if (urlCount > 0)
            {
                TextBlock tb1 = new TextBlock();
                tb1.TextAlignment = TextAlignment.Center;
                tb1.FontSize = 26 * Global.ScaleHeightFactor();

                if (foundValidImages)
                    tb1.Text = "Websites:";
                else
                    tb1.Text = "Websites in this email:";

                tb1.FontWeight = FontWeights.Bold;
                tb1.TextWrapping = TextWrapping.Wrap;
                tb1.Margin = new Thickness(0, 0, 0, 7);
                sp2.Children.Add(tb1);
            }

            sp2.Children.Add(spURLs);
            //End building up the StackPanel of buttons that would be displayed
            //-------------------------------------------------------------------

            border.Child = sp2;
            blockContainer.Child = border;

            //Fill the Figure with the StackPanel that holds my Thumbnails images
            figure.Blocks.Add(blockContainer);

            //Insert the Figure and the wrapped StackPanel image back in the paragraph
            //Only display the big buttons if there is a URL or a photo
            if( ( foundValidURLs || foundValidImages || foundValidVoiceMail) && ! isFenveRenVoicemailFromSomeone )
                para.Inlines.InsertBefore(para.Inlines.FirstInline, figure);

            //APPEND SIDE MESSAGE NOTE AT THE BOTTOM OF THE EMAIL ALSO ABOUT HAVING PHOTOS AND VOICEMAIL
            string sidenote = "";

            if (foundValidImages)
                sidenote = "\n\nNote: " + e.Sender_FirstName + " has sent photo(s) with this email. Touch the button on the right of this email to view them.\n";

            // Same precedence as the top note: voicemail text overrides photo text. A FenveRen
            // voicemail gets a listen button here instead of a note.
            if (foundValidVoiceMail)
            {
                if (!isFenveRenVoicemailFromSomeone)
                    sidenote = "\n\nNote: " + e.Sender_FirstName + " has sent a Voicemail with this email. Touch the button to the top right of this email to hear it.\n";
                else
                {
                    sidenote = "";

                    //MAKE A BUTTON TO LISTEN TO THE VOICEMAIL FROM THE BOTTOM OF THE EMAIL

                    InlineUIContainer inlineUIContainer = new InlineUIContainer();

                    ImageOnLeftAndSingleTextButton bvoice = new ImageOnLeftAndSingleTextButton();
                    bvoice.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/headphones.png"));
                    bvoice.MyText = "Listen to Voice Mail";
                    bvoice.Margin = new Thickness(40); 

                    // The listen button plays the first attachment. With no attachments its
                    // StringData is never set.
                    if (e.AttachmentFileNames.Count > 0)
                        bvoice.StringData = Global.CurrentUserPath + "Emails\\Voicemail\\" + e.AttachmentFileNames[0];

                    inlineUIContainer.Child = bvoice;

                    bvoice.MyButtonClicked += new RoutedEventHandler(ER.voicemailButtonImageOnLeft_MyButtonClicked);
                    para.Inlines.Add(inlineUIContainer);
                }
            }
            
            //APPEND SIDE NOTE TO THE BESIDE IMAGES AT THE BOTTOM OF EMAIL
            Run sidenote2 = new Run(sidenote);
            sidenote2.FontStyle = FontStyles.Italic;
            para.Inlines.Add(sidenote2);

            //APPEND SOME PHOTOS TO THE BOTTOM OF EMAIL
            if (foundValidImages)
            {
                BlockUIContainer blockContainer2 = new BlockUIContainer();

                StackPanel spEndClick = new StackPanel();
                // List.Reverse flips the list in place. Together with the reversal after the
                // thumbnail loop, this one returns the list to its stored order before every photo
                // is listed at the bottom.
                e.AttachmentFileNames.Reverse();

                //Show ALL the images that were attached - each in its own horizontally orientated stack panel
                foreach (string f in e.AttachmentFileNames)
                {
                    StackPanel sp3 = new StackPanel();
                    sp3.Orientation = Orientation.Horizontal;
                    Viewbox viewboxStackPanelPhotos = new Viewbox();
                    viewboxStackPanelPhotos.Child = sp3;

                    bool foundValidImage = false;
                    aLower = f.ToLower();
                    foreach (string s in ProgramSettings.IMAGE_EXTENSIONS)
                    {
                        if (aLower.Contains(s))
                            foundValidImage = true;
                    }

                    if (foundValidImage)
                    {
                        if (Photos.GetPictureOriginalPath(f) != "")
                        {                     
                            //NOTE: Want to display only the width here since it was nicely proportional with the height and we are showing more and expanded them to 2x size
                            Image i = new Image();
                            string path = Global.CurrentProgramPath + Photos.GetOptimizedPicturePath(f);
                            try
                            {
                                if (path != "")
                                {
                                    Uri uri = new Uri(path);
                                    i.Source = new BitmapImage(uri);
                                    i.Margin = new Thickness(3);
                                    // With a thumbnail max width of 150, each bottom photo is 375
                                    // wide.
                                    i.Width = Photos.GetThumbnailMaxWidth() * 2.5;
                                    i.MouseDown += new System.Windows.Input.MouseButtonEventHandler(ER.ImageThumbnail_MouseDown);
                                    sp3.Children.Add(i);
                                }

                                TextButtonTwoLiner tb2 = new TextButtonTwoLiner();
                                tb2.MyText = "Show Big";
                                tb2.MyText2 = "  Photo  ";
                                tb2.StringData = Global.CurrentProgramPath + Photos.GetPicturePath(f);
                                tb2.MyButtonClicked += new RoutedEventHandler(ER.photoButton_MyButtonClicked);
                                tb2.Margin = new Thickness(7, 7, 7, 7);
                                tb2.Height = Photos.GetThumbnailMaxHeight() ;
                                sp3.Children.Add(tb2);
                            }
                            catch (Exception)
                            {
                                //Ignore can not find picture
                            }

                            // The row is added after the try, so a failed load still adds an
                            // entry. That entry may be empty.
                            spEndClick.Children.Add(viewboxStackPanelPhotos);
                        }
                    }
                }

                blockContainer2.Child = spEndClick;

                //Append the photos to the end of the paragraph
                Figure figure2 = new Figure();
                figure2.Blocks.Add(blockContainer2);
                para.Inlines.Add(figure2);
            }

            //APPEND SOME BLANK SPACES TO THE END OF THE EMAIL
            LineBreak lb2 = new LineBreak();
            para.Inlines.Add(lb2);

            Run end = new Run("[ End of Message ]");

            para.Inlines.Add(end);

            LineBreak lb99 = new LineBreak();
            para.Inlines.Add(lb99);

            LineBreak lb9 = new LineBreak();
            para.Inlines.Add(lb9);

            //Finally tell him how to reply and that he has more messages if they exist and keep it in its own boxes
            Run reply22 = new Run("To ");
            para.Inlines.Add(reply22);

            Run reply = new Run("reply");
            reply.FontWeight = FontWeights.Bold;
            para.Inlines.Add(reply);


            Run reply2 = new Run(" to this email touch ");
            para.Inlines.Add(reply2);

            ImageOnLeftAndSingleTextButton bReply = new ImageOnLeftAndSingleTextButton();
            bReply.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/../Images/mail-forward.png"));
            bReply.MyText = "here";
            bReply.Width = 125 * Global.ScaleHeightFactor();
            bReply.MyButtonClicked += new RoutedEventHandler(ER.buttonReply_MyButtonClicked);
            bReply.Margin = new Thickness(0);

            InlineUIContainer inlineUIContainer2 = new InlineUIContainer(bReply);
            // Centers the inline button on the text line instead of sitting it on the baseline.
            inlineUIContainer2.BaselineAlignment = BaselineAlignment.Center;
            para.Inlines.Add(inlineUIContainer2);

            Run reply3 = new Run(".");
            para.Inlines.Add(reply3);

            //Add in the additional 'read next email' text in the email if this is not the last email in the list, otherwise don't add it.
            LineBreak lb = new LineBreak();
            para.Inlines.Add(lb);

            if (!lastEmailInList)
            {
                Run urun = new Run("Touch ");
                para.Inlines.Add(urun);

                ImageOnRightAndSingleTextButton bReadNextEmail = new ImageOnRightAndSingleTextButton();
                bReadNextEmail.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/../Images/right_good.png"));
                bReadNextEmail.MyText = "here";
                bReadNextEmail.Width = 125 * Global.ScaleHeightFactor();
                bReadNextEmail.MyButtonClicked += new RoutedEventHandler(ER.buttonNextEmail_MyButtonClicked);
                bReadNextEmail.Margin = new Thickness(0);

                InlineUIContainer inlineUIContainer3 = new InlineUIContainer(bReadNextEmail);
                inlineUIContainer3.BaselineAlignment = BaselineAlignment.Center;
                para.Inlines.Add(inlineUIContainer3);

                Run wrun4 = new Run(" to read your ");
                para.Inlines.Add(wrun4);

                Run urun2 = new Run("next email");
                urun2.FontWeight = FontWeights.Bold;
                para.Inlines.Add(urun2);

                Run wrun2 = new Run(".");
                para.Inlines.Add(wrun2);
            }
            else
            {
                LineBreak lb2a = new LineBreak();
                para.Inlines.Add(lb2a);

                Run urun = new Run("You have no more emails.");
                para.Inlines.Add(urun);
            }

            // This runs for every email shown. When photos were found the list has been flipped
            // three times by this point, otherwise once, so code that reads the attachment order
            // after this call must allow for that.
            e.AttachmentFileNames.Reverse();

            //Append all the paragraphs to the messsage box        
            ER.MessageBox.Document.Blocks.Add(para);

            //Do this to enable the autoresize and see the valid bounds of the ViewportHeight
            ER.MessageBox.UpdateLayout();
            // The page count is taken here, after UpdateLayout and before the padding paragraph
            // below is added, so the blank padding never counts as a page. UpdateLayout is needed
            // first because ExtentHeight and ViewportHeight only reflect the new document after a
            // layout pass.
            ER.PageCount = GetNumberOfPages(ER.MessageBox, ER.Offset);

            //Pad the bottom in case the content is hidden under the footer
            Paragraph paddingPara = new Paragraph();
            // These blank lines let the last real lines be scrolled up past the footer that covers
            // the bottom of the box. They are added after PageCount is set, so paging ignores
            // them.
            paddingPara.Inlines.Add(new Run("\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n"));
            ER.MessageBox.Document.Blocks.Add(paddingPara);

            ER.MessageBox.UpdateLayout();

            // Returns to the top to match CurrentPage being reset to 0.
            ER.MessageBox.ScrollToHome();
        }

        /// <summary>
        /// Returns how many viewport heights, less offset, the content fills.
        /// </summary>
        private static int GetNumberOfPages(RichTextBox textBox, int offset)
        {
            double height = textBox.ViewportHeight - offset;
            double extentHeight = textBox.ExtentHeight;
            // Both are zero before the first layout pass or for an empty document. Returning 0
            // avoids a division by zero.
            if (extentHeight == 0 || height == 0)
                return 0;
            else
            {
                // Rounds up so a partly filled last page still counts. Example: extent 2500,
                // viewport 1000 and offset 200 give 2500 / 800 = 3.125, so 4 pages.
                // Convert.ToInt16 throws OverflowException if the result passes 32767.
                int i = Convert.ToInt16(Math.Ceiling(extentHeight / height));
                return i;
            }
        }

        public static void SetTextboxHeightToMultipleOfIndividualLineHeight(RichTextBox textBox, double textSize, int offset)
        {
            //Make the RTB Height be a multiple of the number of lines that can be displayed in the height 
            double viewportHeight = textBox.ViewportHeight;
            double lines = viewportHeight / textSize;
            // Example: viewport 700 and text size 32 give 21.875 lines, floored to 21, so 672
            // minus offset.
            textBox.Height = textSize * Math.Floor(lines) - offset;
            Console.WriteLine("Textsize: " + textSize + " Oldheight: " + viewportHeight + " Newheight: " + textBox.Height);
        }

        #region Controller Functions 
        public static void buttonPreviousEmail_MyButtonClicked(IEmailReader ER)
        {
            ER.View.MoveCurrentToPrevious();
            // Moving back from the first item leaves the view before the first, so this clamps it
            // back to the first item.
            if (ER.View.IsCurrentBeforeFirst)
                ER.View.MoveCurrentToFirst();

            // lastEmailInList is true only when the view sits on the final item, which replaces
            // the next-email prompt with "no more emails".
            DisplayEmailInTextBox(ER, ER.View.CurrentPosition == ER.EmailList.Count - 1);
        }

        public static void buttonPreviousPage_MyButtonClicked(IEmailReader ER)
        {
            ER.CurrentPage--;
            // Each page is one box height less VerticalOffsetToSubtractFromTextbox. Example:
            // height 800, offset 50 and page 2 scroll to 1500.
            double pageOffset = (ER.MessageBox.ActualHeight - ER.VerticalOffsetToSubtractFromTextbox) * ER.CurrentPage;
            ER.MessageBox.ScrollToVerticalOffset(pageOffset);
        }

        public static void buttonNextEmail_MyButtonClicked(IEmailReader ER)
        {
            ER.View.MoveCurrentToNext();
            // Moving past the last item leaves the view after the last, so this clamps it back to
            // the last item.
            if (ER.View.IsCurrentAfterLast)
                ER.View.MoveCurrentToLast();

            DisplayEmailInTextBox(ER, ER.View.CurrentPosition == ER.EmailList.Count - 1);
        }

        public static void buttonNextPage_MyButtonClicked(IEmailReader ER)
        {
            ER.CurrentPage++;
            // Uses the same page height as the previous-page step, so both directions land on the
            // same offsets.
            double pageOffset = (ER.MessageBox.ActualHeight - ER.VerticalOffsetToSubtractFromTextbox) * ER.CurrentPage;
            ER.MessageBox.ScrollToVerticalOffset(pageOffset);
        }

        public static void buttonAccept_MyButtonClicked(IEmailReader ER)
        {
            Email e = ER.View.CurrentItem as Email;

            if (e != null)
            {
                //Cache the current email position in the list so we can move back to it after accepting this ADD.
                int currentEmailPosition = ER.View.CurrentPosition;

                Global.Log("IEmailreader - buttonAccept_MyButtonClicked - User has chosen to accept the user " + e.EmailAddress + " as a contact.", false, ProgramSettings.LogLevels.INFO);

                Contact newContact;
                UserData copyOfUserData = Global.CurrentUserData;
                Contact.AddNewContact(e.Sender, e.EmailAddress, "", false, false, out newContact, ref copyOfUserData, false, true, e.EmailUID);
                copyOfUserData.SetNewContactAdditionToIgnore(e.EmailAddress);

                e.UnknownSender = false;
                // This saves the cleared flag, so the next display shows the body instead of the
                // warning.
                e.Save();

                //Move back to initial email position in the list after having accepted the user.
                ER.View.MoveCurrentToPosition(currentEmailPosition);
            }
        }

        public static void buttonIgnore_MyButtonClicked(IEmailReader ER)
        {
            Email e = ER.View.CurrentItem as Email;
            if (e != null)
            {
                string currentPath = e.FullPath;
                string destPath = Global.CurrentUserData.UserDirectoryPath + "Emails\\Junk\\" + e.FileName;
                try
                {
                    // The email leaves the list before the move. If File.Move fails, for example
                    // because a file with that name is already in Junk, the file stays where it
                    // was but the email is gone from the list.
                    ER.EmailList.Remove(e);

                    //Move the email out of the way - This saves us from having to delete it.
                    File.Move(currentPath, destPath);
                }
                catch (Exception ee)
                {
                    Global.Log("FormEmail - error while trying to move " + currentPath + " to " + destPath + " error = " + ee.Message, true);
                }
            }
        }
  
        public static void buttonReply_MyButtonClicked(IEmailReader ER)
        {
            Email email = ER.View.CurrentItem as Email;

            //Try to find the contact from the current Email to send a response to
            Contact c = Contacts.getContact(email.EmailAddress, Global.CurrentUserData.UserDirectoryPath);
            if (c == null)
            {
                //The contact is not found so let's warn the user they are NOT in our address book anymore
                DialogSinglePrompt DP2 = new DialogSinglePrompt(null, "The person you are trying to reply to is not in your address book anymore," +
                    " so you cannot reply to them. Ask them to write you a new email to be added to your address book. To continue touch OK.", "OK");
                DP2.ShowDialog();
                return;
            }

            if (c.WarnThisContactIsAMailingList)
            {
                DialogPrompt DP = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/alert.png")),
                    "Your message to " + c.Name + " will be public and go to everyone on the list.\n\nDo you want write to this mailing list?", "Yes", "No");
                DP.ShowDialog();

                if (!DP.AnswerToPromptIsYes)
                    return;
            }

            FormTypeOrVoicemail f = new FormTypeOrVoicemail(c, email);
            f.ShowDialog();
        }
       
        public static void buttonSpeak_MyButtonClicked(IEmailReader ER)
        {
            Email ce = ER.View.CurrentItem as Email;
            Contact c = Contacts.getContact(ce.EmailAddress, Global.CurrentUserData.UserDirectoryPath);
            
            string displayme = "";

            // This is built like the on-screen header but without StripOutQuotations and with the
            // footer flag true, so the spoken text can differ from the text shown.
            if (ce.Subject != null)
            {
                if (ce.Subject.Length > 0)
                    displayme = "In a message about \"" + ce.Subject + "\" " + ce.Sender_FirstName + " wrote:\n\n" + Emails.StripOutEmailFooters(ce.FilteredBody, true);
                else
                    displayme = ce.Sender_FirstName + " wrote:\n\n" + Emails.StripOutEmailFooters(ce.FilteredBody, true);
            }
            else
                displayme = ce.Sender_FirstName + " wrote:\n\n" + Emails.StripOutEmailFooters(ce.FilteredBody, true);

            //TTS it out
            DialogSpeakText DSB = new DialogSpeakText(displayme, c, DialogSpeakText.ButtonLocation.Right);
            DSB.ShowDialog();
        }

        public static void ImageThumbnail_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the click as handled stops the surrounding RichTextBox and its parents from
            // also processing it.
            e.Handled = true;

            Image i = sender as Image;
            // The source URI is turned back into a local file path, so the viewer opens the same
            // file the thumbnail was loaded from.
            Uri uri = new Uri(i.Source.ToString());

            Global.PhotosForm.ViewPicture(uri.LocalPath);
            Global.PhotosForm.Show();
        }

        public static void voicemailButtonImageOnLeft_MyButtonClicked(object sender, RoutedEventArgs e, IEmailReader ER)
        {
            Email email = ER.View.CurrentItem as Email;
            ImageOnLeftAndSingleTextButton io = sender as ImageOnLeftAndSingleTextButton;

            if (email != null)
            {
                Contact c = Contacts.getContact(email.EmailAddress, Global.CurrentUserData.UserDirectoryPath);
                DialogAudioPlayPrompt DP = new DialogAudioPlayPrompt(io.StringData, c);
                DP.ShowDialog();
            }
        }

        public static void voicemailButton_MyButtonClicked(object sender, RoutedEventArgs e, IEmailReader ER)
        {
            Email email = ER.View.CurrentItem as Email;
            ImageAndSingleTextButtonTwoLiner io = sender as ImageAndSingleTextButtonTwoLiner;

            if (email != null)
            {
                Contact c = Contacts.getContact(email.EmailAddress, Global.CurrentUserData.UserDirectoryPath);
                DialogAudioPlayPrompt DP = new DialogAudioPlayPrompt(io.StringData, c);
                DP.ShowDialog();
            }
        }
        public static void photoButton_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            TextButtonTwoLiner b = sender as TextButtonTwoLiner;

            Global.PhotosForm.ViewPicture(b.StringData);

            Global.PhotosForm.Show();
        }

        public static void urlButton_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            TextButton b = sender as TextButton;
            FormBrowser fb = new FormBrowser(FormBrowser.BrowserState.FROM_EMAIL);
            
            fb.ShowAndTryNavigation(b.StringData);
        }

        //Opens a Browser form and navigates to the url specified by the hyperlink.
        public static void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            Hyperlink link = sender as Hyperlink;

            FormBrowser fb = new FormBrowser(FormBrowser.BrowserState.FROM_EMAIL);
            fb.ShowAndTryNavigation(link.NavigateUri.AbsoluteUri);
            
        }

        public static void MarkCurrentEmailRead(IEmailReader ER)
        {
            if (ER.View != null)
                if (ER.View.CurrentItem != null)
                {
                    Email email = ER.View.CurrentItem as Email;
                    // Read emails are queued rather than marked at once. Contains keeps only one
                    // entry per email.
                    if (email.UnRead)
                        if (!Global.EmailsForm.EmailListToMarkRead.Contains(email))
                            Global.EmailsForm.EmailListToMarkRead.Add(email);
                }
        }
        #endregion
    }
}
