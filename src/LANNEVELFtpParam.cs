namespace CyveVik
{
    /// <summary>
    /// Ftp传输参数 (paths and login of one transfer)
    /// </summary>
    public class LANNEVELFtpParam
    {
        public LANNEVELFtpFileInfo clsFileInfo = new LANNEVELFtpFileInfo();
        // Used when the ftp:// path carries no user:password@.
        public LANNEVELFtpUserInfo clsUserInfo = new LANNEVELFtpUserInfo();
    }
}
