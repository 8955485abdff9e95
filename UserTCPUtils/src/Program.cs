/*
 * Bridges a serial port to a TCP port on the loopback address. The program reads the serial port
 * and TCP port from the command line, resets a TorvevanProtocol stack on that serial port, and
 * registers Lua_Putc_Handler with a TorvevanProtocolLua layer. Bytes a TCP client sends are read
 * in chunks of up to 100 and passed to Lua_MOSI, and packets handed to Lua_Putc_Handler are
 * unwrapped and written back to the client. Clients are served one at a time, and a background
 * thread polls each socket to notice when the peer closes. The tcpClient field is shared by the
 * accept loop, that thread and the handler, and is cleared before each accept.
 */
namespace UserTCPUtils
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using TorvevanLib;

    /// <summary>
    /// This project is used to open a TCP port and have everything be the same as a real COM port.
    /// This will be helpful for Lua debugging and serial port tests.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Runs the whole program in RealProgram.Run and returns its result as the process exit
        /// code.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            var program = new RealProgram();
            return await program.Run(args);
        }
    }

    /// <summary>
    /// All the valid logic of the program.
    /// </summary>
    internal class RealProgram
    {
        private TorvevanProtocol protocolStack;
        private SerialPort targetPort;
        private TorvevanProtocolLua lua;
        private TcpListener tcpServer;
        /// <summary>
        /// The current client, read by Lua_Putc_Handler and the disconnect thread as well as the
        /// accept loop; it is set to null while waiting for the next connection.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// Set while the listener runs; cancelling it stops the listener through the registration
        /// in Run.
        /// </summary>
        private CancellationTokenSource tcpCancelToken;

        private static void PrintHelp()
        {
            Console.WriteLine("Usage: UserTCPUtils.exe -s <Serial Port Name> -t <TCP Port Number>" +
                "\r\n" + "Example: UserTCPUtils.exe -s COM1 -t 10000");
        }

        /// <summary>
        /// Forwards a packet's payload to the connected TCP client, or drops it when no client is
        /// set.
        /// </summary>
        private void Lua_Putc_Handler(byte[] packet)
        {
            var packetLength = TorvevanProtocol.GetPacketLength(packet);
            // Keeps the high byte of the header, so a header of 0x1023 gives 0x10, and only
            // packets with that value are forwarded.
            var portType = (TorvevanProtocol.GetPacketHeader(packet) & 0xFF00) >> 8;

            if (portType == 0x10)
            {
                // Takes packetLength minus 4 bytes starting at index 9; a packet length of 10
                // copies the 6 bytes at indexes 9 through 14.
                var result = packet.Skip(9).Take((int)packetLength - 4).ToArray();
                // Copies the field to a local, because the accept loop can set it to null while
                // this runs.
                var client = this.tcpClient;
                if (client != null)
                {
                    // The client can be disposed or reset by its peer between the null check and
                    // the write when it disconnects, so a write to a closed connection is dropped
                    // instead of crashing the handler thread.
                    try
                    {
                        client.GetStream().Write(result, 0, result.Length);
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Parses the arguments, starts the protocol stack and then serves TCP clients until the
        /// listener stops. It returns -1 for missing arguments, -3 if the stack fails to start, -2
        /// for a TCP port that is not a number, and 0 otherwise.
        /// </summary>
        public async Task<int> Run(string[] args)
        {
            if (args.Contains("--help"))
            {
                PrintHelp();
            }

            string targetPortName = null;
            string tcpNo = null;

            var isNextPortName = false;
            var isNextTCPNo = false;
            // Each flag marks the following argument as its value, and a later flag overrides an
            // earlier one. "-s COM1 -t 10000" sets the names to COM1 and 10000, and a flag given
            // as the last argument leaves its value null.
            foreach (var arg in args)
            {
                if (isNextPortName)
                {
                    targetPortName = arg;
                }

                if (isNextTCPNo)
                {
                    tcpNo = arg;
                }

                // Both markers are cleared before the current argument is checked, so a value is
                // captured only when it comes directly after its flag.
                isNextPortName = false;
                isNextTCPNo = false;

                if (arg.Equals("-s"))
                {
                    isNextPortName = true;
                }

                if (arg.Equals("-t"))
                {
                    isNextTCPNo = true;
                }
            }

            if (targetPortName == null || tcpNo == null)
            {
                Console.WriteLine("Insufficient arguments.");
                PrintHelp();
                return -1;
            }

            try
            {
                this.targetPort = new SerialPort(targetPortName);
                this.protocolStack = new TorvevanProtocol(this.targetPort, null);
                await this.protocolStack.Reset();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to initialize protocol stack: \r\n" + ex);
                return -3;
            }

            this.lua = new TorvevanProtocolLua(this.protocolStack);
            // Registers the handler before any client connects, so output that arrives while no
            // client is set is dropped in the handler.
            await this.lua.LuaPutCharHandler_Setup(this.Lua_Putc_Handler);

            // The listener is only started when no token exists, and the token is cleared again
            // once serving ends.
            if (this.tcpCancelToken == null)
            {
                // If TCP Port No. not number, report the error and quit.
                int tcpPortNumber;
                try
                {
                    // The serial stack is already running at this point, so a bad TCP port number
                    // is reported only after the serial setup has succeeded.
                    tcpPortNumber = int.Parse(tcpNo);
                }
                catch (Exception)
                {
                    Console.WriteLine("Error paring TCP port number.");
                    return -2;
                }

                this.tcpCancelToken = new CancellationTokenSource();
                using (this.tcpCancelToken.Token.Register(
                    () =>
                {
                    // Stopping the listener ends a pending accept with an exception, which the
                    // catches below swallow once cancellation has been requested.
                    this.tcpServer.Stop();
                }))
                {
                    // Binds to the loopback address only, so only clients on this machine can
                    // connect.
                    this.tcpServer = new TcpListener(new IPEndPoint(IPAddress.Loopback, tcpPortNumber));
                    try
                    {
                        this.tcpServer.Start();

                        do
                        {
                            Console.WriteLine("Forward established. Waiting for connection...");
                            this.tcpClient = null;
                            using (this.tcpClient = await this.tcpServer.AcceptTcpClientAsync())
                            {
                                Console.WriteLine("TCP Port connected.");

                                try
                                {
                                    var stream = this.tcpClient.GetStream();
                                    // A 50 ms read timeout makes Read throw IOException while the
                                    // client sends nothing; the read loop retries in that case
                                    // unless the peer has closed.
                                    stream.ReadTimeout = 50;
                                    this.tcpClient.ReceiveTimeout = 50;

                                    /* Disconnect checker */
                                    var cts = CancellationTokenSource.CreateLinkedTokenSource(this.tcpCancelToken.Token);
                                    // Polls the socket every 20 ms. If it reports readable but no
                                    // data is waiting, the peer has closed, so the thread cancels
                                    // cts and closes the stream to end the blocked read.
                                    new Thread(() =>
                                    {
                                        while (true)
                                        {
                                            if (this.tcpClient == null || this.tcpCancelToken.IsCancellationRequested)
                                            {
                                                break;
                                            }

                                            var readable = this.tcpClient.Client.Poll(0, SelectMode.SelectRead);
                                            var noDataAvailable = stream.DataAvailable == false;
                                            if (readable && noDataAvailable)
                                            {
                                                cts.Cancel();
                                                stream.Close();
                                                break;
                                            }

                                            Thread.Sleep(20);
                                        }

                                        // Only this thread cancels cts, so it releases cts and its link to
                                        // the program's token once it is done.
                                        cts.Dispose();
                                    }).Start();

                                    // Process the TCP data received.
                                    do
                                    {
                                        // Reads at most 100 bytes per pass and hands Lua_MOSI only
                                        // the bytes actually read.
                                        var data = new byte[100];
                                        var byteRead = 0;
                                        try
                                        {
                                            byteRead = await Task.Run(() => stream.Read(data, 0, data.Length), this.tcpCancelToken.Token);
                                            await this.lua.Lua_MOSI(data.Take(byteRead).ToArray());
                                        }
                                        catch (IOException)
                                        {
                                            // This should because of the task is cancelled (Disconnect).
                                            if (cts.IsCancellationRequested)
                                            {
                                                // Leaves the read loop when the IOException comes
                                                // after the disconnect thread has cancelled cts; a
                                                // timeout keeps looping.
                                                break;
                                            }

                                            // Otherwise, this should be another type.
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            // A read on the stream the disconnect thread closed
                                            // ends the session.
                                            break;
                                        }
                                    }
                                    while (true);
                                }
                                catch (Exception ex)
                                {
                                    // Handle the disconnected event, or report the error that ended the session.
                                    Console.WriteLine("TCP session ended: \r\n" + ex);
                                    // In a do-while loop, continue jumps to the loop condition, so
                                    // the client is disposed and the next accept starts unless the
                                    // token was cancelled.
                                    continue;
                                }
                            }
                        }
                        while (!this.tcpCancelToken.IsCancellationRequested);
                    }
                    catch (ObjectDisposedException)
                    {
                        // An exception after cancellation is the listener being stopped and is
                        // swallowed; any other one is rethrown.
                        if (!this.tcpCancelToken.IsCancellationRequested)
                        {
                            throw;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        if (!this.tcpCancelToken.IsCancellationRequested)
                        {
                            throw;
                        }
                    }
                    catch (SocketException e)
                    {
                        // Prints socket errors, for example a port already in use, and then falls
                        // through to return 0.
                        Console.WriteLine(e);
                    }
                }

                this.tcpCancelToken = null;
            }

            return 0;
        }
    }
}
