// Stand-in for a Saman card reader (a device): listens on the loopback address on the port that the SDK
// replacement in stubs/SSP1126.PcPos talks to, and answers one request after another until it is stopped.
// A purchase above zero is approved and one of zero declined, each answer naming the amount; a test says that the reader is ready.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SSP1126.PcPos.Infrastructure;

namespace PosTerminal
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, PcPosFactory.LanPort);
            listener.Start();
            Console.WriteLine($"Saman reader stand-in on 127.0.0.1:{PcPosFactory.LanPort}");
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var request = new StreamReader(stream, Encoding.UTF8).ReadLine() ?? "";
                    new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(Answer(request));
                }
            }
        }

        private static string Answer(string request)
        {
            if (request == "TEST")
                return "RespCode = 00; Msg = کارت خوان آماده است;";
            long.TryParse(request.Replace("PURCHASE ", ""), out var amount);
            return amount > 0
                ? $"RespCode = 00; Msg = تراکنش موفق: مبلغ {amount} ریال تایید شد;"
                : $"RespCode = 51; Msg = تراکنش ناموفق: مبلغ {amount} ریال رد شد;";
        }
    }
}
