namespace CyveVik
{
    /// <summary>
    /// Ftp文件信息: path relative to the listed folder ('/' between folders), size from LIST
    /// </summary>
    public class FtpFileInfo
    {
        public string strPath = string.Empty;
        public long lFileSize;
        public bool bIsDirectory;
    }
}
