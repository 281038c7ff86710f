using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenveRen
{
    /// <summary>
    /// What AbstractEmailReader reads and sets on an email reader window (FormEmail and
    /// FormNewEmailReader): the shared email view, the message box and its paging values, and the
    /// handlers it hooks to the buttons and pictures it builds into the message box.
    /// </summary>
    public interface IEmailReader
    {
        ICollectionView View { get; set; }
        Emails EmailList { get; set; }
        RichTextBox MessageBox { get; set; }
        int CurrentPage { get; set; }
        int PageCount { get; set; }
        double TextSize { get; set; }
        int Offset { get; set; }
        int VerticalOffsetToSubtractFromTextbox { get; set; }

        void buttonAccept_MyButtonClicked(object sender, RoutedEventArgs e);
        void buttonIgnore_MyButtonClicked(object sender, RoutedEventArgs e);
        void buttonNextEmail_MyButtonClicked(object sender, RoutedEventArgs e);
        void buttonReply_MyButtonClicked(object sender, RoutedEventArgs e);
        void ImageThumbnail_MouseDown(object sender, MouseButtonEventArgs e);
        void voicemailButton_MyButtonClicked(object sender, RoutedEventArgs e);
        void voicemailButtonImageOnLeft_MyButtonClicked(object sender, RoutedEventArgs e);
        void photoButton_MyButtonClicked(object sender, RoutedEventArgs e);
        void urlButton_MyButtonClicked(object sender, RoutedEventArgs e);
    }
}
