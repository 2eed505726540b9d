/*
 * xUnit tests that drive FtpClient against a real pyftpdlib server on a free loopback port. The
 * server serves a temporary root folder, and a second temporary folder is the local side. Helpers
 * write random files, list trees, and run a transfer by starting it and polling progress until it
 * ends. The exception stored by the client is kept in m_exTransfer for the asserts. Tests compare
 * file bytes or trees together with the progress counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;
using static CyveVik.FtpTransferProgress;

namespace CyveVik.Tests
{
    /// <summary>
    /// Each test runs pyftpdlib on 127.0.0.1 over a temp folder of its own.
    /// </summary>
    public class FtpClientTests : IDisposable
    {
        private string m_strRoot = Directory.CreateTempSubdirectory().FullName;
        private string m_strLocal = Directory.CreateTempSubdirectory().FullName;
        private int m_nPort;
        private Process m_prcServer;
        private FtpClient m_clsClient = new FtpClient();
        private Exception m_exTransfer;

        public FtpClientTests()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind
            // it.
            TcpListener clsListener = new TcpListener(IPAddress.Loopback, 0);
            clsListener.Start();
            m_nPort = ((IPEndPoint)clsListener.LocalEndpoint).Port;
            clsListener.Stop();
            // -w grants write access, and -u/-P set the only login, whose password holds '@' and
            // ':'.
            m_prcServer = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {m_nPort} -w -d {m_strRoot} -u user -P p@ss:word") { RedirectStandardError = true });
            // Reading stderr asynchronously, with no handler, keeps the server's log pipe from
            // filling up and blocking the server.
            m_prcServer.BeginErrorReadLine();
            // Waits until a TCP connect succeeds or 10 s pass. A timeout is not checked, so the
            // tests themselves would then fail.
            SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", m_nPort).Dispose(); return true; } catch (SocketException) { return false; } }, 10000);
        }

        public void Dispose()
        {
            // Kill ends the server; the temporary folders are left on disk.
            m_prcServer.Kill();
        }

        // '@' and ':' in the password: every URL goes through both rules of ParseServerFile
        private string Url(string strPath, string strUserInfo = "user:p@ss:word@")
        {
            return "ftp://" + strUserInfo + "127.0.0.1:" + m_nPort + "/" + strPath;
        }

        private string Write(string strRoot, string strPath, int nSize)
        {
            string strFile = Path.Combine(strRoot, strPath);
            Directory.CreateDirectory(Path.GetDirectoryName(strFile));
            // Random contents make the byte comparisons fail if data lands in the wrong file.
            File.WriteAllBytes(strFile, RandomNumberGenerator.GetBytes(nSize));
            return strFile;
        }

        private IEnumerable<string> Tree(string strDirectory)
        {
            // Sorted relative paths, folders included, so empty folders count and enumeration
            // order does not matter.
            return Directory.GetFileSystemEntries(strDirectory, "*", SearchOption.AllDirectories).Select(s => Path.GetRelativePath(strDirectory, s)).Order();
        }

        private FtpTransferProgress Transfer(string strSource, string strDest, bool bIsDirectory, bool bStop = false)
        {
            LANNEVELFtpParam clsParam = new LANNEVELFtpParam();
            clsParam.clsFileInfo.strSource = strSource;
            clsParam.clsFileInfo.strDest = strDest;
            clsParam.clsFileInfo.bIsDirectory = bIsDirectory;
            m_clsClient.FtpTransferThread(clsParam);
            if (bStop)
            {
                m_clsClient.StopTransferThread();
            }
            FtpTransferProgress clsProgress = new FtpTransferProgress();
            // Waits up to 20 s for finished, failed or stopped; on timeout the last polled
            // progress is returned as it is.
            SpinWait.SpinUntil(() => { m_clsClient.GetProgress(ref clsProgress); return clsProgress.nTransferStatus >= TRANSFER_FINISHED; }, 20000);
            m_clsClient.GetTransferException(ref m_exTransfer);
            return clsProgress;
        }

        private FtpFilesInfo List(string strDirectory, string strUser = "", string strPassword = "")
        {
            LANNEVELFtpDirectoryInfoQry clsQry = new LANNEVELFtpDirectoryInfoQry();
            clsQry.strDirectory = strDirectory;
            clsQry.clsFtpUserInfo.strUser = strUser;
            clsQry.clsFtpUserInfo.strPassword = strPassword;
            FtpFilesInfo clsFilesInfo = new FtpFilesInfo();
            m_clsClient.GetFullFileList(clsQry, ref clsFilesInfo);
            return clsFilesInfo;
        }

        [Fact]
        public void DownloadFile()
        {
            string strRemote = Write(m_strRoot, "a", 100000), strLocal = Path.Combine(m_strLocal, "a");
            FtpTransferProgress c = Transfer(Url("a"), strLocal, false);
            Assert.Equal(TRANSFER_FINISHED, c.nTransferStatus);
            Assert.Equal(File.ReadAllBytes(strRemote), File.ReadAllBytes(strLocal));
            // For a single file the current and total figures coincide: 100000 bytes, and one file
            // of one.
            Assert.Equal(new long[] { 100000, 100000, 100000, 100000, 1, 1 }, new[] { c.lCurrentFileSize, c.lCurrentFileTransferedSize, c.lTotalFileSize, c.lTransferedFileSize, c.nTotalFileCnt, c.nTransferedFilesCnt });
        }

        [Fact]
        public void DownloadFolderWithNestedAndEmptyFolders()
        {
            Write(m_strRoot, "df/x", 10);
            Write(m_strRoot, "df/s s/d/y", 20000);
            Directory.CreateDirectory(Path.Combine(m_strRoot, "df/empty"));
            FtpTransferProgress c = Transfer(Url("df/"), Path.Combine(m_strLocal, "df"), true);
            Assert.Equal(Tree(Path.Combine(m_strRoot, "df")), Tree(Path.Combine(m_strLocal, "df")));
            // 10 + 20000 = 20010 bytes in 2 files; the folders, empty ones too, add to neither
            // count.
            Assert.Equal(new long[] { TRANSFER_FINISHED, 2, 2, 20010, 20010 }, new[] { c.nTransferStatus, c.nTotalFileCnt, c.nTransferedFilesCnt, c.lTotalFileSize, c.lTransferedFileSize });
        }

        [Fact]
        public void UploadFolderIntoExistingRemoteFolder()
        {
            Write(m_strRoot, "uf/old", 1);
            Write(m_strLocal, "uf/a", 5);
            Write(m_strLocal, "uf/s/b", 9000);
            Directory.CreateDirectory(Path.Combine(m_strLocal, "uf/empty"));
            FtpTransferProgress c = Transfer(Path.Combine(m_strLocal, "uf"), Url("uf"), true);
            // The existing old file stays beside the uploaded entries, and the empty local folder
            // is made remotely; 5 + 9000 gives the 9005 bytes checked below.
            Assert.Equal(new[] { "a", "empty", "old", "s", "s/b" }, Tree(Path.Combine(m_strRoot, "uf")));
            Assert.Equal(new long[] { TRANSFER_FINISHED, 2, 2, 9005 }, new[] { c.nTransferStatus, c.nTotalFileCnt, c.nTransferedFilesCnt, c.lTransferedFileSize });
        }

        [Fact]
        public void GetFullFileListGivesTheWholeTreeOrThrows()
        {
            Write(m_strRoot, "f", 5);
            Write(m_strRoot, "a b/g h", 7);
            // Names with spaces survive, and a folder is listed as an entry of its own as well as
            // through its contents.
            Assert.Equal(new[] { "a b True", "a b/g h 7", "f 5" }, List(Url("")).Select(c => c.strPath + " " + (c.bIsDirectory ? "True" : c.lFileSize.ToString())).Order());
            // A missing folder surfaces as the WebException itself, not as a stored error.
            Assert.Throws<WebException>(() => List(Url("nofolder")));
        }

        [Fact]
        public void StopEndsTheTransferAsStoppedWithoutError()
        {
            Write(m_strRoot, "st", 100000);
            Assert.Equal(TRANSFER_STOPPED, Transfer(Url("st"), Path.Combine(m_strLocal, "st"), false, true).nTransferStatus);
            Assert.Null(m_exTransfer);
        }

        [Fact]
        public void UploadFileAfterAFailureThatIsStoredThenCleared()
        {
            // Downloading a remote file that does not exist ends as failed with an exception
            // stored.
            Assert.Equal(TRANSFER_FAILED, Transfer(Url("missing"), Path.Combine(m_strLocal, "m"), false).nTransferStatus);
            Assert.NotNull(m_exTransfer);
            // a remote file where the folder should be: OTHER_ERROR
            string strLocal = Write(m_strLocal, "of/a", 30000);
            Write(m_strRoot, "isfile", 1);
            // The failure message must name the offending remote path.
            Assert.Equal(TRANSFER_FAILED, Transfer(Path.Combine(m_strLocal, "of"), Url("isfile"), true).nTransferStatus);
            Assert.Contains("isfile", m_exTransfer.Message);
            // The next transfer on the same client reports no error, so the earlier error does not
            // linger.
            Assert.Equal(TRANSFER_FINISHED, Transfer(strLocal, Url("u"), false).nTransferStatus);
            Assert.Null(m_exTransfer);
            Assert.Equal(File.ReadAllBytes(strLocal), File.ReadAllBytes(Path.Combine(m_strRoot, "u")));
        }

        [Fact]
        public void ServerPathForms()
        {
            Write(m_strRoot, "cr/c", 1);
            // user:pass@ with no path after the host; none in the URL, so the query's own login
            Assert.Contains(List(Url("").TrimEnd('/')), c => c.strPath == "cr/c");
            Assert.Single(List(Url("cr", ""), "user", "p@ss:word"));
            // user@ means an empty password, which the server refuses
            Assert.Contains("530", Assert.Throws<WebException>(() => List(Url("cr", "user@"), "user", "p@ss:word")).Message);
            // Assert.Throws demands the exact type, so a non-FTP URL must raise a plain Exception,
            // not a subclass.
            Assert.Throws<Exception>(() => List("http://127.0.0.1/"));
            // A transfer between two local paths is likewise rejected with a plain Exception
            // thrown out of Transfer.
            Assert.Throws<Exception>(() => Transfer(m_strLocal, m_strLocal, true));
        }
    }
}
