// Stand-in for the cloud host that the device's traffic is relayed to, for the tests on Linux: a
// TCP listener on loopback (port 443, which ModbusDevice and BluetoothDeviceServiceCloud fix) that
// echoes every byte back. It is no part of the program.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LorbeLio.Stubs
{
    public sealed class CloudHost : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 443);

        public CloudHost()
        {
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            NetworkStream stream = client.GetStream();
                            await stream.CopyToAsync(stream);
                        }
                    });
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }
    }
}
