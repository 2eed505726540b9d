namespace CyveVik
{
    /// <summary>
    /// 传输的源与目标: one side ftp://, the other local; strDest names what the source becomes
    /// (a file path for a file, a folder path for a folder)
    /// </summary>
    public class LANNEVELFtpFileInfo
    {
        public string strSource = string.Empty;
        public string strDest = string.Empty;
        public bool bIsDirectory;
    }
}
