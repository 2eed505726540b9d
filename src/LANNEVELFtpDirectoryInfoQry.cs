namespace CyveVik
{
    /// <summary>
    /// Ftp目录查询对象
    /// </summary>
    public class LANNEVELFtpDirectoryInfoQry
    {
        public string strDirectory = string.Empty;
        // Used when the ftp:// path carries no user:password@.
        public LANNEVELFtpUserInfo clsFtpUserInfo = new LANNEVELFtpUserInfo();
    }
}
