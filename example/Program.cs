/*
 * Command-line driver for FtpClient. With one argument it prints the recursive listing of an FTP
 * folder, one tab-separated line per entry. With two or three arguments it starts a transfer and
 * polls its progress twice a second until the status reaches finished, failed or stopped. It then
 * prints the outcome and exits with 0, 1 or 2.
 */
using System;
using System.Threading;

namespace CyveVik
{
    /// <summary>
    /// 示例: SOURCE DEST [-d] transfers a file (a folder with -d), FTP_FOLDER_URL lists a folder
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            FtpClient clsFtpClient = new FtpClient();
            try
            {
                // With zero arguments the code falls past this test, args[0] below throws, and the
                // catch turns that into exit code 1.
                if (args.Length == 1)
                {
                    LANNEVELFtpDirectoryInfoQry clsQry = new LANNEVELFtpDirectoryInfoQry();
                    clsQry.strDirectory = args[0];
                    FtpFilesInfo clsFilesInfo = new FtpFilesInfo();
                    clsFtpClient.GetFullFileList(clsQry, ref clsFilesInfo);
                    foreach (FtpFileInfo clsFileInfo in clsFilesInfo)
                    {
                        Console.WriteLine($"{clsFileInfo.strPath}\t{clsFileInfo.lFileSize}\t{(clsFileInfo.bIsDirectory ? "folder" : "")}");
                    }
                    return 0;
                }
                LANNEVELFtpParam clsParam = new LANNEVELFtpParam();
                clsParam.clsFileInfo.strSource = args[0];
                clsParam.clsFileInfo.strDest = args[1];
                clsParam.clsFileInfo.bIsDirectory = args.Length > 2 && args[2] == "-d";
                // Setting e.Cancel keeps the process alive after Ctrl+C, so the loop can still
                // read the final stopped status.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; clsFtpClient.StopTransferThread(); };
                clsFtpClient.FtpTransferThread(clsParam);
                FtpTransferProgress clsProgress = new FtpTransferProgress();
                do
                {
                    Thread.Sleep(500);
                    clsFtpClient.GetProgress(ref clsProgress);
                    Console.WriteLine($"{clsProgress.nTransferedFilesCnt}/{clsProgress.nTotalFileCnt} files, {clsProgress.lTransferedFileSize}/{clsProgress.lTotalFileSize} bytes, {clsProgress.strCurrentFileName}");
                }
                while (clsProgress.nTransferStatus < FtpTransferProgress.TRANSFER_FINISHED);
                Exception exTransfer = null;
                clsFtpClient.GetTransferException(ref exTransfer);
                // Status 2, 3 or 4 indexes finished, failed or stopped; the message part is empty
                // when no exception was stored.
                Console.WriteLine(new[] { "", "", "finished", "failed", "stopped" }[clsProgress.nTransferStatus] + " " + exTransfer?.Message);
                // Gives 0 for finished, 1 for failed and 2 for stopped, e.g. 4 - 2 = 2.
                return clsProgress.nTransferStatus - FtpTransferProgress.TRANSFER_FINISHED;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
