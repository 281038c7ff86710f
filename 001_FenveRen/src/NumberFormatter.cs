/*
 * Turns a ListViewItem into a one-based row label by asking the ListView that holds it for the
 * item's container index.
 */
namespace FenveRen
{
    using System;
    using System.Windows.Data;
    using System.Windows.Controls;

    public class NumberFormatter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                System.Windows.Controls.ListViewItem item = (System.Windows.Controls.ListViewItem)value;
                ListView listView = ItemsControl.ItemsControlFromItemContainer(item) as ListView;
                int index = listView.ItemContainerGenerator.IndexFromContainer(item);

                // The index is zero-based, so the first row reads "1." plus padding.
                return (index + 1) + ".    ";
            }
            catch (Exception err)
            {
                // A value that is not a ListViewItem, or an item outside a ListView, lands here
                // and shows as text.
                return "error = " + err.Message;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
