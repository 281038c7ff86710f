using System;
using System.Windows.Controls;

namespace FenveRen
{
    /// <summary>
    /// The message list of FormEmail. It shows no scroll bars: the form moves through the list with
    /// its own up and down buttons. Its template (in FormEmail.xaml) is a Border around a
    /// ScrollViewer, which is what Global.FindScroll looks for.
    /// </summary>
    public class ListBoxNoScroll : ListBox
    {
    }
}
