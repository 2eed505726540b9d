namespace CyveVik
{
    /// <summary>
    /// Ftp传输进度
    /// </summary>
    public class FtpTransferProgress
    {
        /// <summary>
        /// nTransferStatus: 空闲 (set by InitTransferProgress), 传输中, 完成, 失败 (see
        /// GetTransferException), 已终止 (by StopTransferThread)
        /// </summary>
        public const int TRANSFER_IDLE = 0, TRANSFER_RUNNING = 1, TRANSFER_FINISHED = 2, TRANSFER_FAILED = 3, TRANSFER_STOPPED = 4;

        public long lCurrentFileSize;
        public long lCurrentFileTransferedSize;
        public long lTotalFileSize;
        public long lTransferedFileSize;
        public int nTotalFileCnt;
        public int nTransferedFilesCnt;
        public int nTransferStatus;
        // Source path of the current file.
        public string strCurrentFileName = string.Empty;
    }
}
