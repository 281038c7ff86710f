using System;
using System.Windows.Documents;

namespace FenveRen
{
    /// <summary>
    /// A FlowDocument for read-only RichTextBoxes. A read-only RichTextBox disables the elements
    /// in its document, so the buttons, pictures and links the code puts into it would not take
    /// clicks; this document reports itself enabled so they keep working.
    /// </summary>
    public class EnabledFlowDocument : FlowDocument
    {
        protected override bool IsEnabledCore
        {
            get { return true; }
        }
    }
}
