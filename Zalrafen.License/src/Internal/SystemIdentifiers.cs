namespace Zalrafen.License.Internal
{
    // Class to hold the dynamic System Identifiers from the DLSC file
    class SystemIdentifiers
    {
        /// <summary>
        /// Filled by DLSCFile from a child element's Name attribute and its first child's text.
        /// </summary>
        private string m_Name;
        private string m_Value;

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }
}
