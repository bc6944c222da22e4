/*
 * Builds a length-prefixed text request from the public properties, sends it to a terminal over
 * TCP or a serial port, and passes the raw reply to registered callbacks. Send runs BuildFields,
 * then BuildPayload, then the transport chosen by Mode. BuildPayload turns the dictionary into
 * tagged records, wraps them in one outer record and adds a four-digit length prefix. Replies
 * arrive on another thread: the serial DataReceived event, or a new thread for TCP. They are read
 * until the four-digit prefix is satisfied, stored in LastResponse and raised to the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaLor.Classes;
using StringProtection;

namespace TerminalTransport
{
    internal partial class TerminalClient
    {
        public delegate void ResponseCallback(string response);

        /// <summary>
        /// Tag-to-value pairs that BuildPayload serializes in enumeration order; BuildFields clears
        /// and refills it on every Send.
        /// </summary>
        private Dictionary<string, string> fields = new Dictionary<string, string>();

        private SerialPort serialPort;
        private TcpClient tcpClient;
        /// <summary>
        /// Encoded request from the latest Send, written by whichever transport runs.
        /// </summary>
        private byte[] payload;

        /// <summary>
        /// Multicast delegate built by AddResponseHandler and RemoveResponseHandler; null while no
        /// handler is registered.
        /// </summary>
        private ResponseCallback responseHandler;

        /// <summary>
        /// One shared instance whose RawResponse is overwritten by each reply, so readers always
        /// see the newest reply.
        /// </summary>
        private readonly Response lastResponse = new Response();

        // ---------------- Properties ----------------
        public string TerminalId { get; set; }

        public string Version { get; set; }

        public string RequestType { get; set; }

        public string Rnn { get; set; }

        public string Stan { get; set; }

        public string BatchNumber { get; set; }

        public string Pan { get; set; }

        public string Amount { get; set; }

        public string TransactionTime { get; set; }

        public string OptionalFields { get; set; }

        public string AdditionalFields { get; set; }

        public string PortName { get; set; }

        public string ServerHost { get; set; }

        public int ServerPort { get; set; }

        public ConnectionMode Mode { get; set; }

        /// <summary>
        /// Request text without the four-digit prefix; Pan is not masked here, unlike the console
        /// copy.
        /// </summary>
        public string LastRequest { get; private set; }

        public Response LastResponse => lastResponse;

        // ---------------- Handlers ----------------
        public void AddResponseHandler(ResponseCallback handler)
        {
            // Combining with a null field yields the handler itself; adding the same handler twice
            // makes it run twice per reply.
            responseHandler = (ResponseCallback)Delegate.Combine(responseHandler, handler);
        }

        public void RemoveResponseHandler(ResponseCallback handler)
        {
            // Removes the last matching registration; an unregistered handler leaves the field
            // unchanged.
            responseHandler = (ResponseCallback)Delegate.Remove(responseHandler, handler);
        }

        // ---------------- Constructor ----------------
        public TerminalClient()
        {
            // Defaults that BuildFields reads; callers may overwrite them before Send.
            Version = StringDecoder.Decode(unchecked(-(-436853446)) ^ 436852918);
            RequestType = StringDecoder.Decode(-563572948 ^ -563573418);
        }

        // ---------------- Build Payload ----------------
        private void BuildFields()
        {
            // Clearing is required because Dictionary.Add throws when a key already exists, and
            // each Send rebuilds the fields.
            fields.Clear();
            fields.Add(StringDecoder.Decode(-2044293369 ^ -2044293747), RequestType);
            fields.Add(StringDecoder.Decode(-774873443 ^ -774874097), TerminalId);
            fields.Add(StringDecoder.Decode(unchecked(893225380 - -1813853667) ^ -1587888867), Version);
            fields.Add(StringDecoder.Decode(-2125361611 ^ -2125362025), Rnn);
            fields.Add(StringDecoder.Decode(-2044293369 ^ -2044293715), Stan);
            fields.Add(StringDecoder.Decode(26159720 << 2 ^ 104639250), BatchNumber);
            fields.Add(StringDecoder.Decode(-678013809 ^ -678013387), Pan);
            fields.Add(StringDecoder.Decode(unchecked(-(1287944212)) ^ -1287944914), Amount);
            fields.Add(StringDecoder.Decode(-1820241347 << 4 ^ 940908826), TransactionTime);
            // An empty value is skipped by BuildPayload, so this tag never reaches the output.
            fields.Add(StringDecoder.Decode(1782202693 ^ 1782203287), "");
            fields.Add(StringDecoder.Decode(1970019444 ^ 1970020014), StringDecoder.Decode(-1354871355 ^ -1354871001));
        }

        private byte[] BuildPayload()
        {
            // Each record is a two-character tag, a three-digit length and the value; for tag "X"
            // and value "1500" this gives " X0041500".
            string data = "";

            foreach (var item in fields)
            {
                // Unset (null) or empty properties are left out entirely.
                if (!string.IsNullOrEmpty(item.Value))
                {
                    data += item.Key.PadLeft(2, ' ') + item.Value.Length.ToString().PadLeft(3, '0') + item.Value;
                }
            }

            if (!string.IsNullOrEmpty(OptionalFields))
            {
                // The normalized text is written back into OptionalFields, so the caller's
                // property changes. The text is then split on '\n'.
                OptionalFields = OptionalFields.Replace(StringDecoder.Decode(1686334522 << 2 ^ -1844596224),
                        StringDecoder.Decode(-1504215175 << 4 ^ 1702360416));
                foreach (var line in OptionalFields.Split('\n'))
                {
                    var parts = line.Split('=');
                    // Lines without exactly one '=' are dropped silently.
                    if (parts.Length == 2)
                    {
                        // The entry nests a key record and a value record: "a=bc" gives tag +
                        // "001a" + tag + "002bc", 13 characters. It is then wrapped as tag + "013"
                        // + entry.
                        string entry = StringDecoder.Decode(unchecked(-(416623778)) ^ -416624216).PadLeft(2, ' ') +
                                       parts[0].Length.ToString().PadLeft(3, '0') + parts[0] +
                                       StringDecoder.Decode(-914095839 ^ -914095181).PadLeft(2, ' ') +
                                       parts[1].Length.ToString().PadLeft(3, '0') + parts[1];
                        data += StringDecoder.Decode(unchecked(184214157 - 1950690431) ^ -1766476560).PadLeft(2, ' ') +
                                entry.Length.ToString().PadLeft(3, '0') + entry;
                    }
                }
            }

            if (!string.IsNullOrEmpty(AdditionalFields))
            {
                AdditionalFields = AdditionalFields.Replace(StringDecoder.Decode(81990574 ^ 81989958),
                        StringDecoder.Decode(734837655 << 2 ^ -1355617108));
                foreach (var line in AdditionalFields.Split('\n'))
                {
                    var parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        string entry = StringDecoder.Decode(~-1662251824 ^ 1662251049).PadLeft(2, ' ') +
                                       parts[0].Length.ToString().PadLeft(3, '0') + parts[0] +
                                       StringDecoder.Decode(-1154638157 ^ -1154638403).PadLeft(2, ' ') +
                                       parts[1].Length.ToString().PadLeft(3, '0') + parts[1];
                        // Unlike optional fields, each additional entry is appended twice, under
                        // two tags, each copy with its own length prefix.
                        data += StringDecoder.Decode(1489168516 ^ 1489169298).PadLeft(2, ' ') +
                                entry.Length.ToString().PadLeft(3, '0') + entry +
                                StringDecoder.Decode(-509759504 ^ -509760274).PadLeft(2, ' ') +
                                entry.Length.ToString().PadLeft(3, '0') + entry;
                    }
                }
            }

            // The whole body becomes one outer record whose three-digit length counts the body's
            // characters.
            data = StringDecoder.Decode(1625425247 ^ 1625425529).PadLeft(2, ' ') + data.Length.ToString().PadLeft(3, '0') + data;
            // Only the console copy masks occurrences of Pan with asterisks.
            Console.WriteLine(string.IsNullOrEmpty(Pan) ? data : data.Replace(Pan, new string('*', Pan.Length)));
            LastRequest = data;
            // The four-digit prefix counts characters. Code page 1256 is single-byte, so it also
            // equals the body's byte count.
            return Encoding.GetEncoding(1256)
                           .GetBytes(data.Length.ToString().PadLeft(4, '0') + data);
        }

        // ---------------- Send ----------------
        public void Send()
        {
            BuildFields();
            payload = BuildPayload();

            // Any Mode other than TcpIP goes to the serial path.
            if (Mode == ConnectionMode.TcpIP)
                SendTcp();
            else
                SendSerial();
        }

        private void SendSerial()
        {
            try
            {
                // The port and its DataReceived subscription are created only once. Later sends
                // close and reopen the same port, so a changed PortName is not picked up.
                if (serialPort == null)
                {
                    serialPort = new SerialPort(PortName, 19200, Parity.None, 8, StopBits.One);
                    serialPort.DataReceived += OnSerialDataReceived;
                    serialPort.RtsEnable = false;
                    serialPort.DtrEnable = false;
                    serialPort.ReadTimeout = 12000;
                }
                else serialPort.Close();

                serialPort.Open();
                // Discards leftover bytes from an earlier exchange so the reply parser starts at a
                // length prefix.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                serialPort.Write(payload, 0, payload.Length);
            }
            catch (Exception ex)
            {
                // Errors reach handlers through the same callback as real replies, as the bare
                // exception message.
                Console.WriteLine(StringDecoder.Decode(unchecked(-(585853909)) ^ -585853179) + ex.Message);
                RaiseResponse(ex.Message);
                serialPort?.Close();
            }
        }

        /// <summary>
        /// Runs on a SerialPort worker thread and polls ReadExisting until four characters arrive.
        /// It then reads until prefix plus four: "0012" needs 16 characters in total. A non-numeric
        /// prefix makes int.Parse throw.
        /// </summary>
        private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string buffer = "";
            while (buffer.Length < 4) buffer += serialPort.ReadExisting();

            int total = int.Parse(buffer.Substring(0, 4));
            while (buffer.Length < total + 4) buffer += serialPort.ReadExisting();

            Console.WriteLine(StringDecoder.Decode(unchecked(-971452582 + -1779616193) ^ 1543898831) + buffer);
            LastResponse.RawResponse = buffer;
            RaiseResponse(LastResponse.RawResponse);
            // The port is closed after every reply; the next SendSerial reopens it.
            serialPort.Close();
        }

        private void RaiseResponse(string response)
        {
            // With no handlers, the reply is only kept in LastResponse.
            if (responseHandler == null) return;
            responseHandler(response);
        }

        private void SendTcp()
        {
            try
            {
                // Any previous connection is closed before a new one is made.
                tcpClient?.Close();
                tcpClient = new TcpClient(ServerHost, ServerPort);
                NetworkStream stream = tcpClient.GetStream();
                stream.Write(payload, 0, payload.Length);
                // Reading runs on its own thread, so Send returns once the request is written.
                new Thread(() => ReadTcpResponse(stream)).Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringDecoder.Decode(-1218709787 ^ -1218710133) + ex.Message);
                RaiseResponse(ex.Message);
                tcpClient?.Close();
            }
        }

        private void ReadTcpResponse(NetworkStream stream)
        {
            byte[] data = new byte[500];
            string buffer = "";
            int count;
            // Short-circuiting parses the prefix only once four characters are present. Reading
            // stops when the declared length is reached or Read returns 0 at end of stream. The
            // reply is decoded as ASCII, not code page 1256.
            while ((buffer.Length < 4 || buffer.Length < int.Parse(buffer.Substring(0, 4)) + 4) && (count = stream.Read(data, 0, 500)) > 0)
                buffer += Encoding.ASCII.GetString(data, 0, count);
            LastResponse.RawResponse = buffer;
            RaiseResponse(LastResponse.RawResponse);
            tcpClient.Close();
        }

        /// <summary>
        /// Uses its own short-lived connection and never touches the serialPort or tcpClient
        /// fields. If the serial port is already open elsewhere, Open throws and false is returned.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                if (Mode == ConnectionMode.TcpIP)
                {
                    using (var test = new TcpClient(ServerHost, ServerPort))
                    {
                        if (!test.Connected) return false;
                        test.Close();
                        return true;
                    }
                }
                else if (Mode == ConnectionMode.Rs232)
                {
                    using (var com = new SerialPort(PortName, 19200, Parity.None, 8, StopBits.One))
                    {
                        com.Open();
                        if (!com.IsOpen) return false;
                        com.Close();
                        return true;
                    }
                }
                // Modes other than TcpIP and Rs232 report no connection.
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringDecoder.Decode(291493855 ^ 291492951) + ex.Message);
                return false;
            }
        }
    }
}
