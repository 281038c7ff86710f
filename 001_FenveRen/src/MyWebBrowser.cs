namespace FenveRen
{
    /// <summary>
    /// The Windows Forms web browser that FormBrowser hosts in its WindowsFormsHost.
    /// </summary>
    public class MyWebBrowser : System.Windows.Forms.WebBrowser
    {
    }
}
