/*
 * Runs the UserTCPUtils program as its own dotnet process on the host end of a pty pair. One test
 * checks that TCP input is forwarded and its echo comes back, even after clients reset their
 * connections. The other checks the exit codes for bad arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Torvevan.Tests
{
    /// <summary>The UserTCPUtils program, started as a process against the simulated meter.</summary>
    public class UserTCPUtilsTests
    {
        private static Process Start(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UserTCPUtils.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            return Process.Start(start);
        }

        [Fact]
        public async Task TcpBytesReachTheMeterAndItsConsoleComesBack()
        {
            using var pair = new PtyPair();
            // Binding to port 0 lets the system choose a free port, and stopping the listener
            // frees that port for the program.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var program = Start("-s", pair.Host, "-t", port.ToString());
            async Task<TcpClient> Connect()
            {
                var client = new TcpClient();
                // Retries every 50 ms while the program starts up; after 15 s the SocketException
                // is no longer caught, so it fails the test.
                for (var watch = Stopwatch.StartNew(); !client.Connected; await Task.Delay(50))
                {
                    try
                    {
                        await client.ConnectAsync(IPAddress.Loopback, port);
                    }
                    catch (SocketException) when (watch.ElapsedMilliseconds < 15000)
                    {
                        client = new TcpClient();
                    }
                }
                return client;
            }
            try
            {
                // A client that resets its connection right after typing: the console's echo then
                // meets a reset connection, which must not stop the forwarding for the next client.
                for (var i = 0; i < 3; i++)
                {
                    var reset = await Connect();
                    await reset.GetStream().WriteAsync(new byte[50]);
                    // Linger on with a zero timeout makes Close send a reset instead of a normal
                    // shutdown.
                    reset.LingerState = new LingerOption(true, 0);
                    reset.Close();
                }
                using var stream = (await Connect()).GetStream();
                using var timeout = new CancellationTokenSource(5000);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("print(1)\n"), timeout.Token);
                var echo = new byte[9];
                do
                {
                    // The echo of the reset clients' zero bytes may still reach the client that follows them.
                    await stream.ReadExactlyAsync(echo.AsMemory(0, 1), timeout.Token);
                }
                while (echo[0] == 0);
                // The first nonzero byte is already in place, so the remaining eight bytes fill
                // the rest of the echo.
                await stream.ReadExactlyAsync(echo.AsMemory(1), timeout.Token);
                Assert.Equal("print(1)\n", Encoding.ASCII.GetString(echo));
            }
            finally
            {
                // Kill runs in finally so the program does not outlive a failing test.
                program.Kill();
            }
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(-2)]
        [InlineData(-3)]
        public async Task ArgumentErrorsEndWithTheirCodes(int code)
        {
            using var pair = new PtyPair();
            // The cases are: -1 with no TCP port given, -2 with a port that is not a number, -3
            // with a serial path that does not exist.
            var args = code == -1 ? new[] { "-s", pair.Host }
                : code == -2 ? new[] { "-s", pair.Host, "-t", "port" }
                : new[] { "-s", pair.Host + ".missing", "-t", "1" };
            using var program = Start(args);
            using var timeout = new CancellationTokenSource(20000);
            await program.WaitForExitAsync(timeout.Token);
            // Only the low byte of the exit code is seen, so -1 is expected as 255, -2 as 254 and
            // -3 as 253.
            Assert.Equal(code & 0xFF, program.ExitCode);
        }
    }
}
