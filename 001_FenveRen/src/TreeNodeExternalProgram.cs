namespace FenveRen
{
    using System.Collections.Generic;

    /// <summary>
    ///  Class to represent a tree node for external programs dir
    /// </summary>
    class TreeNodeExternalProgram
    {
        // this is a folder in the external programs dir, not an actual program
        private bool m_isFolderNotProgram;
        /// <summary>
        /// whether this is a folder in the external programs dir, not an actual program
        /// </summary>
        public bool IsFolderNotProgram
        {
            get { return m_isFolderNotProgram; }
            set { m_isFolderNotProgram = value; }
        }

        /// <summary>
        /// The icon name and IconImage are stored separately. Setting one does not update the
        /// other.
        /// </summary>
        private string m_iconName;
        /// <summary>
        /// name of icon image file
        /// </summary>
        public string IconName
        {
            get { return m_iconName; }
            set { m_iconName = value; }
        }
        // and icon image
        private System.Windows.Media.ImageSource m_iconImage;
        /// <summary>
        /// icon image
        /// </summary>
        public System.Windows.Media.ImageSource IconImage
        {
            get { return m_iconImage; }
            set { m_iconImage = value; }
        }

        // path to the executable of the program
        private string m_programPath;
        /// <summary>
        /// path to the executable of the program
        /// </summary>
        public string ProgramPath
        {
            get { return m_programPath; }
            set { m_programPath = value; }
        }

        // child nodes
        private List<TreeNodeExternalProgram> m_childTreeNodes;
        /// <summary>
        /// child nodes
        /// </summary>
        internal List<TreeNodeExternalProgram> ChildTreeNodes
        {
            // Nothing here creates the list, so it is null until assigned. Callers must check for
            // null before iterating.
            get { return m_childTreeNodes; }
            set { m_childTreeNodes = value; }
        }


    }
}
