/*
 * Two transfer tests that need real OS resources. The first links two ptys with socat and checks
 * both bulk readers, the one in MinoNia and the one in TorvevanLib, after a text read has left
 * bytes in the SerialPort's own buffer. The second points Utilities.HttpDownload at a loopback
 * port where nothing listens. It expects false and checks that the temp file it opened has been
 * closed again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MinoNia
{
    public class TransferTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BulkReadKeepsOnlyTheBytesTheStreamGave(bool library)
        {
            string folder = Directory.CreateTempSubdirectory("minonia").FullName;
            // socat joins two ptys, so bytes written to b arrive at a; raw and echo=0 pass the
            // bytes unchanged and send none back.
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/a pty,raw,echo=0,link={folder}/b");
            // This waits up to 5 s for both links; the result is not checked, so a missing link
            // shows up only when the ports are opened.
            SpinWait.SpinUntil(() => File.Exists(folder + "/a") && File.Exists(folder + "/b"), 5000);
            try
            {
                using (var port = new SerialPort(folder + "/a") { ReadTimeout = 5000 })
                using (var other = new SerialPort(folder + "/b"))
                {
                    port.Open();
                    other.Open();
                    // A text read leaves "BC" in the port's own buffer: BytesToRead counts it, the stream has it no more.
                    other.Write("A\nBC");
                    Assert.Equal("A", port.ReadLine());
                    other.Write("DE");
                    // At least 4 bytes are expected here: "BC" is still held by the port, and "DE"
                    // has just been written.
                    SpinWait.SpinUntil(() => port.BytesToRead >= 4, 5000);
                    // dynamic lets the same calls reach two unrelated reader types whose members
                    // share names.
                    dynamic reader = library ? new TorvevanLib.SerialPortBulkReader(port) : new SerialPortBulkReader(port);
                    reader.Prepare_BulkRead();
                    // The array is sized by the reader's count, so if Read fills fewer bytes, the
                    // tail stays zero and EndsWith("DE") fails. The assertion accepts "DE" with or
                    // without "BC" ahead of it.
                    var bytes = new byte[reader.BytesToRead];
                    reader.Read(bytes, 0, bytes.Length);
                    Assert.EndsWith("DE", Encoding.ASCII.GetString(bytes), StringComparison.Ordinal);
                }
            }
            finally
            {
                socat.Kill();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task FailedDownloadLeavesNoOpenTempFile()
        {
            string folder = Directory.CreateTempSubdirectory("minonia").FullName;
            // Binding to port 0 takes a free port from the OS; stopping the listener right away
            // leaves that port with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Nothing listens there, so the request fails after the temp file is opened.
            Assert.False(await Utilities.HttpDownload($"http://127.0.0.1:{port}/log.txt", folder + "/log.txt"));
            // HttpDownload joins its paths with '\', a plain name character here.
            string tempFile = folder + @"\temp\log.txt.temp";
            // Opening with FileShare.None succeeds only if no other handle is still open on the
            // file, which is what this test is checking.
            new FileStream(tempFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Delete(tempFile);
            Directory.Delete(folder + @"\temp");
            Directory.Delete(folder);
        }
    }
}
