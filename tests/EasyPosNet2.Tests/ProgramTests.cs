using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace EasyPosNet2.Tests
{
    // Runs the built EasyPosNet2.exe under mono as a till does, against the reader stand-in, and reads its output file.
    public class ProgramTests
    {
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);

        /// <summary>
        /// Walks up from the test binaries to the directory holding EasyPosNet2.sln; with no such
        /// directory, GetDirectoryName eventually returns null and Path.Combine throws.
        /// </summary>
        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "EasyPosNet2.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        private static Process Mono(string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardInput = true };
            info.ArgumentList.Add(Path.Combine(Root, exe));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        private static string Run(params string[] args)
        {
            using var program = Mono("src/EasyPosNet2/EasyPosNet2/bin/Debug/net48/EasyPosNet2.exe", args);
            // Allows 90 seconds, longer than the one-minute wait that the no-answer test relies
            // on.
            Assert.True(program.WaitForExit(90000), "EasyPosNet2 did not end");
            return program.StandardOutput.ReadToEnd().Trim();
        }

        private static string Pos(string deviceId, string conType, string ip, string com, string price)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            Run("1", deviceId, "_", conType, ip, com, price, file);
            return File.ReadAllText(file).Trim();
        }

        // A Saman purchase or connection test over the network, against the reader stand-in.
        private static string PosWithReader(string price)
        {
            using var reader = Mono("stubs/PosTerminal/bin/Debug/net48/PosTerminal.exe");
            reader.StandardOutput.ReadLine(); // it prints once it listens
            try
            {
                return Pos("1", "1", "127.0.0.1", "_", price);
            }
            finally
            {
                reader.Kill();
            }
        }

        [Fact]
        public void PurchaseOverNetworkLeavesTheReadersApproval() =>
            Assert.Equal("تراکنش موفق: مبلغ 150000 ریال تایید شد", PosWithReader("150000"));

        [Fact]
        public void PriceBelowZeroTestsTheConnection() =>
            Assert.Equal("کارت خوان آماده است", PosWithReader("-1"));

        [Fact]
        public async Task NoAnswerWithinAMinuteIsReported()
        {
            var silentReader = new TcpListener(IPAddress.Loopback, 8888); // PcPosFactory.LanPort; takes the request, never answers
            silentReader.Start();
            try
            {
                // Runs at the same time as the device 1 purchase, so the two waits overlap instead
                // of adding up.
                var unknownDevice = Task.Run(() => Pos("2", "1", "127.0.0.1", "_", "150000")); // PosNet sends nothing to it
                Assert.Equal("عدم پاسخ", Pos("1", "1", "127.0.0.1", "_", "150000"));
                Assert.Equal("عدم پاسخ", await unknownDevice);
            }
            finally
            {
                silentReader.Stop();
            }
        }

        [Fact]
        public void InputChecks()
        {
            // Seven arguments instead of eight give the count error, and a non-numeric price gives
            // the parameter error.
            Assert.Equal("خطا در تعداد پارامترهای ارسالی", Run("1", "1", "_", "1", "127.0.0.1", "_", "150000"));
            Assert.Equal("خطا در پارامترهای ارسالی", Run("1", "1", "_", "1", "127.0.0.1", "_", "x", "out.txt"));
            Assert.Equal("آدرس ip خالی است", Pos("1", "1", "_", "_", "150000"));
            Assert.Equal("پورت usb خالی است", Pos("1", "2", "_", "_", "150000"));
            Assert.Equal("کارت خوان تعریف نشده است", Pos("1", "5", "127.0.0.1", "_", "150000"));
        }
    }
}
