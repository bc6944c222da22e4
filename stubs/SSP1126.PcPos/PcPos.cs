// Stand-in for Saman's PC-POS SDK (SSP1126.PcPos.dll), a vendor DLL that no registry serves: only what
// EasyPosNet2's PosNet calls. It sends one line to the reader, over TCP on LanPort after SetLan or over
// the serial port after SetCom, waits for the reader's answer line and raises it through PosResultReceived.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using SSP1126.PcPos.BaseClasses;

namespace SSP1126.PcPos.BaseClasses
{
    public class PosResult
    {
        public string ResponseDescription { get; set; }
    }
}

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage
    {
        Persian
    }

    public enum AsyncType
    {
        Async
    }

    public class PcPosFactory
    {
        public const int LanPort = 8888;

        private string _ip;
        private string _com;

        public event Action<PosResult> PosResultReceived;

        public void SetLan(string ip)
        {
            _ip = ip;
            _com = null;
        }

        public void SetCom(string com)
        {
            _com = com;
            _ip = null;
        }

        // The reader answers in its own language, and always through PosResultReceived.
        public void Initialization(ResponseLanguage language, int retryCount, AsyncType asyncType)
        {
        }

        public void PcStarterPurchase(string amount, string payerId, string accountId, string printText, string merchantMessage,
            string merchantAdvice, string billId, int shareType, string[] shares, long totalAmount)
        {
            Send("PURCHASE " + amount);
        }

        public void ConnectionTest()
        {
            Send("TEST");
        }

        private void Send(string request)
        {
            string answer;
            try
            {
                answer = _com == null ? SendLan(request) : SendCom(request);
            }
            catch (Exception ex)
            {
                answer = ex.Message;
            }
            PosResultReceived?.Invoke(new PosResult { ResponseDescription = answer });
        }

        private string SendLan(string request)
        {
            using (var client = new TcpClient(_ip, LanPort))
            {
                var stream = client.GetStream();
                new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(request);
                return new StreamReader(stream, Encoding.UTF8).ReadLine() ?? throw new IOException("The reader closed the connection without an answer.");
            }
        }

        private string SendCom(string request)
        {
            using (var port = new SerialPort(_com) { Encoding = Encoding.UTF8 })
            {
                port.Open();
                port.WriteLine(request);
                return port.ReadLine();
            }
        }
    }
}
