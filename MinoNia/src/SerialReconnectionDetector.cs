/*
 * Waits for a named serial port to disappear and then come back, or for a timeout, whichever
 * happens first. A PortsChanged handler moves from None to Removed to Reconnected, while a
 * DispatcherTimer sets TimedOut. Either of them releases the semaphore that WaitForReconnection
 * awaits. After that wait the handler is detached and the semaphore dropped, so an instance serves
 * one wait.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;

namespace MinoNia
{
    public class SerialReconnectionDetector
    {
        private String _port;
        PortRemoveDetectStatus portRemoveDetectStatus;
        System.Threading.SemaphoreSlim WaitForReconnectionSemaphore;
        
        enum PortRemoveDetectStatus
        {
            None = 0,
            Removed = 1,
            Reconnected = 2,
            TimedOut = 3
        }

        public SerialReconnectionDetector(String port)
        {
            _port = port;
            portRemoveDetectStatus = PortRemoveDetectStatus.None;
            // The maximum count of 2 lets both the reconnection and the timer release without
            // exceeding the limit.
            WaitForReconnectionSemaphore = new System.Threading.SemaphoreSlim(0, 2);
            SerialPortService.PortsChanged += PortsChangedEventHandler;
        }

        private void PortsChangedEventHandler(object sender, EventArgs e)
        {
            PortsChangedArgs args = (PortsChangedArgs)e;
            
            switch (portRemoveDetectStatus)
            {
                case PortRemoveDetectStatus.None:
                    // A port list that still contains the port does nothing; the port must vanish
                    // first before a reappearance counts.
                    if (!args.SerialPorts.Contains(_port)) portRemoveDetectStatus = PortRemoveDetectStatus.Removed;
                    break;

                case PortRemoveDetectStatus.Removed:
                    if (args.SerialPorts.Contains(_port))
                    {
                        portRemoveDetectStatus = PortRemoveDetectStatus.Reconnected;
                        WaitForReconnectionSemaphore.Release();
                    }
                    break;

                // Once the state is Reconnected or TimedOut, later port changes are ignored.
                default:
                    break;
            }
        }

        System.Windows.Threading.DispatcherTimer tim;
        private void tim_cb(object sender, EventArgs e)
        {
            tim.Stop();
            portRemoveDetectStatus = PortRemoveDetectStatus.TimedOut;
            WaitForReconnectionSemaphore.Release();
        }

        

        /// <summary>
        /// 等待串口重连接，超时认为远程串口未接入
        /// </summary>
        public async Task WaitForReconnection(int timeout)
        {
            tim = new System.Windows.Threading.DispatcherTimer();
            tim.Tick += tim_cb;
            // The timeout is in milliseconds, so 5000 waits five seconds.
            tim.Interval = new TimeSpan(0, 0, 0, 0, timeout);
            tim.Start();
            // Whichever signal comes first ends the wait. The state field records which one it
            // was, but this method does not report it.
            await WaitForReconnectionSemaphore.WaitAsync();
            tim.Stop();
            SerialPortService.PortsChanged -= PortsChangedEventHandler;
            WaitForReconnectionSemaphore = null;
            tim = null;

        }
    }

}
