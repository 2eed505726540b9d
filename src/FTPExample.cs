/*
 * Downloads or uploads one file or a whole folder tree with FtpWebRequest, reporting through
 * public fields that another thread reads. Every entry point funnels into RunTransfer. RunTransfer
 * first builds a flat entry list, from the local disk for uploads or from recursive LIST replies
 * for downloads, and sums the counts and sizes. It then walks that list in order, making folders
 * and copying files block by block. bStop, checked between blocks, ends the transfer as stopped.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace CyveVik
{
    /// <summary>
    /// Ftp传输工作类: each transfer method runs on its own thread, is handed a LANNEVELFtpParam and
    /// never throws; its error is kept in exFtpTrans.
    /// </summary>
    class FTPExample
    {
        // Unix-style LIST line: type, size, name (with spaces; not "." or "..")
        private static readonly Regex m_regListLine = new Regex(@"^([-dl])\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+\S+\s+\S+\s+\S+ (?!\.\.?$)(.+)$");

        /// <summary>
        /// Volatile so that a write made on the thread that asks for a stop is seen by the
        /// CopyBlocks loop running on the transfer thread.
        /// </summary>
        public volatile bool bStop;
        public FtpTransferProgress clsFtpTransferProgress = new FtpTransferProgress();
        /// <summary>
        /// Set only in RunTransfer's catch; a stop leaves it unchanged.
        /// </summary>
        public Exception exFtpTrans;

        /// <summary>
        /// 初始化传输进度, and clear the last error
        /// </summary>
        public void InitTransferProgress()
        {
            // A fresh object zeroes every counter and puts the status back to idle (0).
            clsFtpTransferProgress = new FtpTransferProgress();
            exFtpTrans = null;
        }

        /// <summary>
        /// 下载文件线程
        /// </summary>
        public void DownLoadFile(object objFtpParam)
        {
            RunTransfer(objFtpParam, false, false);
        }

        /// <summary>
        /// 下载目录线程
        /// </summary>
        public void DownloadDirectory(object objFtpParam)
        {
            RunTransfer(objFtpParam, false, true);
        }

        /// <summary>
        /// 上传文件线程
        /// </summary>
        public void UpLoadFile(object objFtpParam)
        {
            RunTransfer(objFtpParam, true, false);
        }

        /// <summary>
        /// 上传目录线程
        /// </summary>
        public void UpLoadDirectory(object objFtpParam)
        {
            RunTransfer(objFtpParam, true, true);
        }

        /// <summary>
        /// 获取整个目录的文件列表: every file and folder at any depth, each folder before its entries
        /// </summary>
        public void GetDirectoryFullList(string strDirectory, LANNEVELFtpUserInfo clsUserInfo, ref FtpFilesInfo clsFilesInfo)
        {
            ListDirectory(strDirectory.TrimEnd('/') + "/", string.Empty, clsUserInfo, clsFilesInfo);
        }

        /// <summary>
        /// 传输线程主体: lists what to transfer (the totals come from that list), then makes each
        /// folder and copies each file; an error is stored before the status is set to failed
        /// </summary>
        private void RunTransfer(object objFtpParam, bool bUpload, bool bIsDirectory)
        {
            try
            {
                clsFtpTransferProgress.nTransferStatus = FtpTransferProgress.TRANSFER_RUNNING;
                LANNEVELFtpParam clsFtpParam = (LANNEVELFtpParam)objFtpParam;
                LANNEVELFtpUserInfo clsUserInfo = clsFtpParam.clsUserInfo;
                string strUrl = bUpload ? clsFtpParam.clsFileInfo.strDest : clsFtpParam.clsFileInfo.strSource;
                string strLocal = bUpload ? clsFtpParam.clsFileInfo.strSource : clsFtpParam.clsFileInfo.strDest;
                FtpFilesInfo clsFilesInfo = new FtpFilesInfo();
                // The root entry's empty strPath maps onto strUrl and strLocal themselves, so the
                // top folder is created or checked before anything is put inside it.
                if (bIsDirectory)
                {
                    //目录本身 (empty strPath) first
                    clsFilesInfo.Add(new FtpFileInfo { bIsDirectory = true });
                }
                if (bUpload)
                {
                    foreach (string strFile in bIsDirectory ? Directory.GetFileSystemEntries(strLocal, "*", SearchOption.AllDirectories) : new[] { strLocal })
                    {
                        bool bFolder = bIsDirectory && Directory.Exists(strFile);
                        // For a single file the relative path is ".", but it is never used,
                        // because the paths built below ignore strPath when bIsDirectory is false.
                        clsFilesInfo.Add(new FtpFileInfo { strPath = Path.GetRelativePath(strLocal, strFile), bIsDirectory = bFolder, lFileSize = bFolder ? 0 : new FileInfo(strFile).Length });
                    }
                }
                else if (bIsDirectory)
                {
                    GetDirectoryFullList(strUrl, clsUserInfo, ref clsFilesInfo);
                }
                else
                {
                    //大小取自LIST: some servers refuse SIZE in ASCII mode
                    ListDirectory(strUrl, null, clsUserInfo, clsFilesInfo);
                }
                // Totals are summed before any copying, so progress has its full denominators from
                // the start. Folders add nothing: files of 10 and 20000 bytes give 2 files and
                // 20010 bytes.
                foreach (FtpFileInfo clsFileInfo in clsFilesInfo.FindAll(c => !c.bIsDirectory))
                {
                    clsFtpTransferProgress.nTotalFileCnt++;
                    clsFtpTransferProgress.lTotalFileSize += clsFileInfo.lFileSize;
                }
                foreach (FtpFileInfo clsFileInfo in clsFilesInfo)
                {
                    string strFileUrl = bIsDirectory ? strUrl.TrimEnd('/') + "/" + clsFileInfo.strPath : strUrl;
                    string strLocalPath = bIsDirectory ? Path.Combine(strLocal, clsFileInfo.strPath) : strLocal;
                    if (!clsFileInfo.bIsDirectory)
                    {
                        // False means only a stop, so the status becomes stopped and no exception
                        // is stored; files copied earlier stay in place.
                        if (!CopyFile(strFileUrl, strLocalPath, clsFileInfo.lFileSize, bUpload, clsUserInfo))
                        {
                            clsFtpTransferProgress.nTransferStatus = FtpTransferProgress.TRANSFER_STOPPED;
                            return;
                        }
                    }
                    else if (!bUpload)
                    {
                        // ListDirectory adds each folder before its contents, so the local folder
                        // exists before its files are written; CreateDirectory does nothing for a
                        // folder that already exists.
                        Directory.CreateDirectory(strLocalPath);
                    }
                    else if (CheckFolder(strFileUrl, clsUserInfo) == LANNEVELEnumFolderState.OTHER_ERROR)
                    {
                        // Thrown into the catch below, so this message naming the URL becomes the
                        // stored error.
                        throw new Exception("创建目录失败: " + strFileUrl);
                    }
                }
                clsFtpTransferProgress.nTransferStatus = FtpTransferProgress.TRANSFER_FINISHED;
            }
            catch (Exception ex)
            {
                exFtpTrans = ex;
                clsFtpTransferProgress.nTransferStatus = FtpTransferProgress.TRANSFER_FAILED;
            }
        }

        /// <summary>
        /// 检查远程目录, and make it when it does not exist
        /// </summary>
        private LANNEVELEnumFolderState CheckFolder(string strUrl, LANNEVELFtpUserInfo clsUserInfo)
        {
            try
            {
                // A successful LIST on the slash-terminated URL means the folder exists. Only a
                // 550 reply falls through to MKD; any other WebException, or one without a
                // response, propagates out of CheckFolder.
                CreateRequest(strUrl.TrimEnd('/') + "/", clsUserInfo, WebRequestMethods.Ftp.ListDirectory).GetResponse().Close();
                return LANNEVELEnumFolderState.FOLDER_EXIST;
            }
            catch (WebException ex) when (((FtpWebResponse)ex.Response)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                //FOLDER_NOTEXIST: 创建目录
            }
            try
            {
                // Any MKD failure, such as a file already holding that name, is returned as
                // OTHER_ERROR rather than thrown.
                CreateRequest(strUrl.TrimEnd('/'), clsUserInfo, WebRequestMethods.Ftp.MakeDirectory).GetResponse().Close();
                return LANNEVELEnumFolderState.FOLDER_CREATED;
            }
            catch (WebException)
            {
                return LANNEVELEnumFolderState.OTHER_ERROR;
            }
        }

        /// <summary>
        /// 列出目录 strUrl + strPrefix from the LIST reply, then each folder in it; with a null
        /// strPrefix, strUrl is one file and only its own line is read
        /// </summary>
        private void ListDirectory(string strUrl, string strPrefix, LANNEVELFtpUserInfo clsUserInfo, FtpFilesInfo clsFilesInfo)
        {
            // nFirst and the fixed nCount bound the loop below to entries this call added. Entries
            // added by deeper calls lie past nCount and were already recursed there.
            int nFirst = clsFilesInfo.Count;
            using (WebResponse clsResponse = CreateRequest(strUrl + strPrefix, clsUserInfo, WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse())
            using (StreamReader srList = new StreamReader(clsResponse.GetResponseStream()))
            {
                string strLine;
                while ((strLine = srList.ReadLine()) != null)
                {
                    Match clsMatch = m_regListLine.Match(strLine);
                    // Lines that do not match, such as totals, the . and .. entries or non-Unix
                    // formats, are skipped; an l type is kept as a file.
                    if (clsMatch.Success)
                    {
                        clsFilesInfo.Add(new FtpFileInfo { strPath = strPrefix + clsMatch.Groups[3].Value, lFileSize = long.Parse(clsMatch.Groups[2].Value), bIsDirectory = clsMatch.Groups[1].Value == "d" });
                    }
                }
            }
            // The null check here is what stops a single-file listing from recursing.
            for (int i = nFirst, nCount = clsFilesInfo.Count; strPrefix != null && i < nCount; i++)
            {
                if (clsFilesInfo[i].bIsDirectory)
                {
                    // strUrl stays the base and strPath already carries the parent prefix, so "s
                    // s" and then "s s/d" build nested relative paths.
                    ListDirectory(strUrl, clsFilesInfo[i].strPath + "/", clsUserInfo, clsFilesInfo);
                }
            }
        }

        /// <summary>
        /// 传输单个文件
        /// </summary>
        /// <returns>false when stopped</returns>
        private bool CopyFile(string strUrl, string strLocalFile, long lFileSize, bool bUpload, LANNEVELFtpUserInfo clsUserInfo)
        {
            clsFtpTransferProgress.strCurrentFileName = bUpload ? strLocalFile : strUrl;
            clsFtpTransferProgress.lCurrentFileSize = lFileSize;
            // Only the per-file counter restarts; lTransferedFileSize keeps accumulating across
            // files.
            clsFtpTransferProgress.lCurrentFileTransferedSize = 0;
            FtpWebRequest clsRequest = CreateRequest(strUrl, clsUserInfo, bUpload ? WebRequestMethods.Ftp.UploadFile : WebRequestMethods.Ftp.DownloadFile);
            bool bDone;
            if (bUpload)
            {
                // The request stream must be closed, here by the using block, before GetResponse
                // can complete the upload.
                using (FileStream fsLocal = File.OpenRead(strLocalFile))
                using (Stream stmFtp = clsRequest.GetRequestStream())
                {
                    bDone = CopyBlocks(fsLocal, stmFtp);
                }
                clsRequest.GetResponse().Close();
            }
            else
            {
                using (WebResponse clsResponse = clsRequest.GetResponse())
                using (FileStream fsLocal = File.Create(strLocalFile))
                {
                    bDone = CopyBlocks(clsResponse.GetResponseStream(), fsLocal);
                }
            }
            clsFtpTransferProgress.nTransferedFilesCnt += bDone ? 1 : 0;
            return bDone;
        }

        /// <summary>
        /// 分块复制, checking bStop before each block
        /// </summary>
        /// <returns>false when stopped</returns>
        private bool CopyBlocks(Stream stmSource, Stream stmDest)
        {
            byte[] bytBuffer = new byte[8192];
            int nRead;
            // The flag is checked before each read. A stop set before the first block copies
            // nothing, and a later stop takes effect within one 8192-byte block.
            while (!bStop)
            {
                // A read of 0 bytes means end of stream, the only path that returns true.
                if ((nRead = stmSource.Read(bytBuffer, 0, bytBuffer.Length)) == 0)
                {
                    return true;
                }
                stmDest.Write(bytBuffer, 0, nRead);
                clsFtpTransferProgress.lCurrentFileTransferedSize += nRead;
                clsFtpTransferProgress.lTransferedFileSize += nRead;
            }
            return false;
        }

        /// <summary>
        /// 创建Ftp请求: binary and passive (the defaults), with the parsed login
        /// </summary>
        private FtpWebRequest CreateRequest(string strUrl, LANNEVELFtpUserInfo clsUserInfo, string strMethod)
        {
            // For a URL with another scheme, WebRequest.Create returns a different request type
            // and this cast throws InvalidCastException.
            FtpWebRequest clsRequest = (FtpWebRequest)WebRequest.Create(strUrl);
            clsRequest.Credentials = new NetworkCredential(clsUserInfo.strUser, clsUserInfo.strPassword);
            clsRequest.Method = strMethod;
            return clsRequest;
        }
    }
}
