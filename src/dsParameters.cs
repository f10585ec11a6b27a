namespace DSVMWareInventory
{
    /// <summary>
    /// the command line parameters: -d folder or -w url
    /// </summary>
    class dsParameters
    {
        #region Properties

        /// <summary>
        /// the folder to deliver the files into, "" when not given
        /// </summary>
        public string Directory { get; private set; }

        /// <summary>
        /// the web service to send the files to, "" when not given
        /// </summary>
        public string WebService { get; private set; }

        #endregion

        #region Constructor

        public dsParameters(string[] args)
        {
            Directory = "";
            WebService = "";
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (args[index] == "-d")
                {
                    Directory = args[++index];
                }
                else if (args[index] == "-w")
                {
                    WebService = args[++index];
                }
            }
        }

        #endregion
    }
}
