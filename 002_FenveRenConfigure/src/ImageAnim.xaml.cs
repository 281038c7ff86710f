using System.Windows.Controls;

namespace FenveRenConfigure
{
    /// <summary>
    /// The busy animation: a ring with a turning arc, shown while the licence is checked and while
    /// a test sound plays or records. It turns from the moment it is loaded; Window1 only shows and
    /// hides it.
    /// </summary>
    public partial class ImageAnim : UserControl
    {
        public ImageAnim()
        {
            InitializeComponent();
        }
    }
}
