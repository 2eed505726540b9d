/*
 * Holds one FTP login: a user name and password, empty by default.
 */
namespace CyveVik
{
    /// <summary>
    /// Ftp用户名密码
    /// </summary>
    public class LANNEVELFtpUserInfo
    {
        public string strUser = string.Empty;
        public string strPassword = string.Empty;
    }
}
