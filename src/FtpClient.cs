using System;
using System.Threading;

namespace CyveVik
{
    public class FtpClient
    {
        /// <summary>
        /// The single worker whose stop flag, progress record and stored exception all the public
        /// methods read or write.
        /// </summary>
        private FTPExample m_clsFtpExample = new FTPExample();
        private FtpTransferProgress m_clsTransferProgress = new FtpTransferProgress();

        /// <summary>
        /// 解析ftp用户密码及地址
        /// </summary>
        /// <param name="strServerFile">包含用户名密码的路径</param>
        /// <param name="clsUserInfo">输出的用户名密码参数Ftp</param>
        private void ParseServerFile(ref string strServerFile, ref LANNEVELFtpUserInfo clsUserInfo)
        {
            try
            {
                //解析路径
                if (!strServerFile.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("路径格式不正确，请输入正确的格式");
                }

                //获取Ftp服务器地址
                string strPath = strServerFile.Substring(6);
                // The slash after the host separates the host part from the remote file or
                // directory path, which is copied back unchanged.
                if (strPath.Contains("/"))//说明路径后有文件名
                {
                    // In "u:pw@host/dir/a.txt", nIndex points at the slash after "host". The host
                    // part then keeps that slash, so joining it with "dir/a.txt" restores the
                    // separator.
                    int nIndex = strPath.IndexOf("/");
                    //获取文件名
                    string strFileName = strPath.Substring(nIndex + 1);
                    //获取IP地址加用户密码部分
                    strPath = strPath.Substring(0, nIndex + 1);
                    //分析
                    if (strPath.Contains("@"))//有用户信息
                    {
                        //获取@的位置
                        int nLastIndex = strPath.LastIndexOf("@");
                        //获取用户信息部分
                        string strUserInfo = strPath.Substring(0, nLastIndex);
                        //更新路径
                        strServerFile = "ftp://" + strPath.Substring(nLastIndex + 1) + strFileName;
                        //获取用户，密码
                        if (!strUserInfo.Contains(":"))//密码为空
                        {
                            clsUserInfo.strUser = strUserInfo;
                            clsUserInfo.strPassword = string.Empty;
                        }
                        else
                        {
                            // The first colon splits user from password, so a password may itself
                            // contain colons: "u:a:b" gives user "u" and password "a:b".
                            clsUserInfo.strUser = strUserInfo.Substring(0, strUserInfo.IndexOf(":"));
                            clsUserInfo.strPassword = strUserInfo.Substring(strUserInfo.IndexOf(":") + 1);
                        }
                    }
                }
                else//不包含文件名
                {
                    if (strServerFile.Contains("@"))//有用户名
                    {
                        //获取@的位置
                        int nLastIndex = strServerFile.LastIndexOf("@");
                        //获取用户信息部分
                        string strUserInfo = strServerFile.Substring(6, nLastIndex - 6);
                        //更新路径
                        strServerFile = strServerFile.Substring(0, 6) + strServerFile.Substring(nLastIndex + 1);
                        //获取用户，密码
                        if (!strUserInfo.Contains(":"))//密码为空
                        {
                            clsUserInfo.strUser = strUserInfo;
                            clsUserInfo.strPassword = string.Empty;
                        }
                        else
                        {
                            clsUserInfo.strUser = strUserInfo.Substring(0, strUserInfo.IndexOf(":"));
                            clsUserInfo.strPassword = strUserInfo.Substring(strUserInfo.IndexOf(":") + 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 文件下载异步线程
        /// </summary>
        /// <param name="clsFtpParam">ftp参数对象</param>
        private void FtpDownFileThread(LANNEVELFtpParam clsFtpParam)
        {
            try
            {
                // The thread is started and not joined, so this method returns at once. The worker
                // reports its results only through its shared progress, stop flag and exception
                // fields.
                Thread tdrFtpDownFile = new Thread(new ParameterizedThreadStart(m_clsFtpExample.DownLoadFile));
                tdrFtpDownFile.Start(clsFtpParam);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 目录下载异步线程
        /// </summary>
        /// <param name="clsFtpParam">ftp参数对象</param>
        private void FtpDownDirectoryThread(LANNEVELFtpParam clsFtpParam)
        {
            try
            {
                Thread tdrFtpDownDirectory = new Thread(new ParameterizedThreadStart(m_clsFtpExample.DownloadDirectory));
                tdrFtpDownDirectory.Start(clsFtpParam);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 文件上传异步线程
        /// </summary>
        /// <param name="clsFtpParam">ftp参数对象</param>
        private void FtpUpLoadThread(LANNEVELFtpParam clsFtpParam)
        {
            try
            {
                Thread tdrFtpUpLoad = new Thread(new ParameterizedThreadStart(m_clsFtpExample.UpLoadFile));
                tdrFtpUpLoad.Start(clsFtpParam);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 目录上传异步线程
        /// </summary>
        /// <param name="clsFtpParam">ftp参数对象</param>
        private void FtpUpLoadDirectoryThread(LANNEVELFtpParam clsFtpParam)
        {
            try
            {
                Thread tdrFtpUpLoadDirectory = new Thread(new ParameterizedThreadStart(m_clsFtpExample.UpLoadDirectory));
                tdrFtpUpLoadDirectory.Start(clsFtpParam);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Ftp文件，目录交互
        /// </summary>
        /// <param name="clsFtpParam">ftp参数对象（含源路径与目标路径）</param>
        public void FtpTransferThread(LANNEVELFtpParam clsFtpParam)
        {
            try
            {
                // Clearing the flag before any thread starts keeps an earlier StopTransferThread
                // call from ending this new transfer.
                m_clsFtpExample.bStop = false;
                m_clsFtpExample.InitTransferProgress();
                // The source is checked first, so if both paths are ftp URLs the call is treated
                // as a download and the destination is not parsed.
                if (clsFtpParam.clsFileInfo.strSource.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))//下载
                {
                    // The parsed URL and credentials are written back into the parameter object,
                    // so the worker thread receives a URL without credentials plus the user and
                    // password taken from it.
                    string strSource = clsFtpParam.clsFileInfo.strSource;
                    LANNEVELFtpUserInfo clsFtpUserInfo = clsFtpParam.clsUserInfo;
                    ParseServerFile(ref strSource, ref clsFtpUserInfo);
                    clsFtpParam.clsFileInfo.strSource = strSource;
                    clsFtpParam.clsUserInfo = clsFtpUserInfo;
                    //判断是否为目录
                    if (clsFtpParam.clsFileInfo.bIsDirectory)
                    {
                        FtpDownDirectoryThread(clsFtpParam);
                    }
                    else
                    {
                        FtpDownFileThread(clsFtpParam);
                    }
                }
                else if (clsFtpParam.clsFileInfo.strDest.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))//上传
                {
                    string strDest = clsFtpParam.clsFileInfo.strDest;
                    LANNEVELFtpUserInfo clsFtpUserInfo = clsFtpParam.clsUserInfo;
                    ParseServerFile(ref strDest, ref clsFtpUserInfo);
                    clsFtpParam.clsFileInfo.strDest = strDest;
                    clsFtpParam.clsUserInfo = clsFtpUserInfo;
                    //判断是否为目录
                    if (clsFtpParam.clsFileInfo.bIsDirectory)
                    {
                        FtpUpLoadDirectoryThread(clsFtpParam);
                    }
                    else
                    {
                        FtpUpLoadThread(clsFtpParam);
                    }
                }
                else//无法上传也无法下载
                {
                    // Neither path is an ftp URL, so the exception is thrown before any thread is
                    // started.
                    throw new Exception("strSource:" + clsFtpParam.clsFileInfo.strSource + " strDest:" + clsFtpParam.clsFileInfo.strDest + " 非法");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 获取整个文件目录
        /// </summary>
        /// <param name="clsFtpDirectoryInfoQry">Ftp目录查询对象</param>
        /// <param name="clsFilesInfo">Ftp文件信息集合对象</param>
        public void GetFullFileList(LANNEVELFtpDirectoryInfoQry clsFtpDirectoryInfoQry, ref FtpFilesInfo clsFilesInfo)
        {
            try
            {
                // Same credential parsing as for transfers, but the listing runs on the caller's
                // thread and fills clsFilesInfo before returning. The query object is left holding
                // the stripped URL and the parsed credentials.
                string strFtpDirectory = clsFtpDirectoryInfoQry.strDirectory;
                LANNEVELFtpUserInfo clsFtpUserInfo = clsFtpDirectoryInfoQry.clsFtpUserInfo;
                ParseServerFile(ref strFtpDirectory, ref clsFtpUserInfo);
                clsFtpDirectoryInfoQry.strDirectory = strFtpDirectory;
                clsFtpDirectoryInfoQry.clsFtpUserInfo = clsFtpUserInfo;
                m_clsFtpExample.GetDirectoryFullList(clsFtpDirectoryInfoQry.strDirectory, clsFtpDirectoryInfoQry.clsFtpUserInfo, ref clsFilesInfo);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 获取传输进度
        /// </summary>
        /// <param name="clsFtpTransferProgress">Ftp传输进度对象</param>
        public void GetProgress(ref FtpTransferProgress clsFtpTransferProgress)
        {
            // Copies each field of the worker's progress into the caller's object, so a caller can
            // poll from its own thread while a transfer runs.
            clsFtpTransferProgress.lCurrentFileSize = m_clsFtpExample.clsFtpTransferProgress.lCurrentFileSize;
            clsFtpTransferProgress.lCurrentFileTransferedSize = m_clsFtpExample.clsFtpTransferProgress.lCurrentFileTransferedSize;
            clsFtpTransferProgress.lTotalFileSize = m_clsFtpExample.clsFtpTransferProgress.lTotalFileSize;
            clsFtpTransferProgress.lTransferedFileSize = m_clsFtpExample.clsFtpTransferProgress.lTransferedFileSize;
            clsFtpTransferProgress.nTotalFileCnt = m_clsFtpExample.clsFtpTransferProgress.nTotalFileCnt;
            clsFtpTransferProgress.nTransferedFilesCnt = m_clsFtpExample.clsFtpTransferProgress.nTransferedFilesCnt;
            clsFtpTransferProgress.nTransferStatus = m_clsFtpExample.clsFtpTransferProgress.nTransferStatus;
            clsFtpTransferProgress.strCurrentFileName = m_clsFtpExample.clsFtpTransferProgress.strCurrentFileName;
        }

        /// <summary>
        /// 终止传输
        /// </summary>
        public void StopTransferThread()
        {
            // Only sets the flag. The running thread is neither interrupted nor joined here, so
            // the transfer ends only when the worker reads bStop.
            m_clsFtpExample.bStop = true;
        }

        /// <summary>
        /// 获取异步传输的异常信息
        /// </summary>
        /// <param name="exFtpClient">异常对象</param>
        public void GetTransferException(ref Exception exFtpClient)
        {
            // An exception raised on a transfer thread does not reach FtpTransferThread's catch
            // block, because it runs on another thread. It can be seen only through the value the
            // worker stored here.
            exFtpClient = m_clsFtpExample.exFtpTrans;
        }
    }
}
