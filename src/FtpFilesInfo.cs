using System.Collections.Generic;

namespace CyveVik
{
    /// <summary>
    /// Ftp文件信息集合: every file and folder under a listed folder, parents before children
    /// </summary>
    public class FtpFilesInfo : List<FtpFileInfo>
    {
    }
}
