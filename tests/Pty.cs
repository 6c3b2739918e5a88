using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace LorbeLio.Tests
{
    /// <summary>
    /// A pair of connected pseudo terminals made by socat: what is written to one end is read
    /// from the other, as on a serial line.
    /// </summary>
    public sealed class Pty : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("lorbelio").FullName;
        private readonly Process _socat;

        public string A => Path.Combine(_folder, "A");
        public string B => Path.Combine(_folder, "B");

        public Pty()
        {
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); ++i)
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }
}
