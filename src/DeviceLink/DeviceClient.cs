/*
 * Builds a length-prefixed text request from stored settings and sends it to a device over TCP or
 * a serial port, then passes the device's reply to subscribed handlers. Send rebuilds the
 * key/value table, encodes it into nested tag-length-value fields, stores the bytes and picks a
 * transport from the mode setting. The reply is read on another thread (a started thread for TCP,
 * the port's data event for serial), stored in the shared Response object and passed to the
 * handler chain. Settings must be set through the setters before Send, since the constructor fills
 * only two of them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaLor.Classes;
using StringTable;

namespace DeviceLink
{
	internal class DeviceClient
	{
		/// <summary>
		/// Cleared and refilled by BuildFields on every Send, then read by BuildRequest.
		/// </summary>
		private Dictionary<string, string> fields;

		/// <summary>
		/// Handler chain invoked with the raw reply text; changed only through the lock-free add
		/// and remove methods.
		/// </summary>
		private ResponseHandler responseReceived;

		private string operatorCode;

		private string siteCode;

		private string password;

		private string terminal;

		private string batch;

		private string channel;

		private string language;

		private string version;

		private string customParams;

		private string extraParams;

		private string portName;

		private string host;

		private int tcpPort;

		private ConnectionMode mode;

		private string lastRequest;

		private TcpClient tcpClient;

		private SerialPort serialPort;

		/// <summary>
		/// Encoded bytes from the latest Send, kept in a field so SendSerial and SendTcp can write
		/// them without parameters.
		/// </summary>
		private byte[] requestBytes;

		/// <summary>
		/// One Response instance reused across sends; each reply overwrites its RawResponse.
		/// </summary>
		private readonly Response reply;

		private string deviceId;

		public delegate void ResponseHandler(string response);

		public enum ConnectionMode
		{
			Tcp,
			Serial
		}

		/// <summary>
		/// Carries the client and the open stream into the reader thread, because a ThreadStart
		/// delegate takes no arguments.
		/// </summary>
		private sealed class TcpSession
		{
			public DeviceClient Client;

			public NetworkStream stream;

			internal void Run()
			{
				Client.ReadTcpResponse(stream);
			}
		}

		public DeviceClient()
		{
			fields = new Dictionary<string, string>();
			reply = new Response();
			SetOperatorCode(StringDecoder.Decode(-2009081472 ^ -1934367051 ^ 76300111));
			SetSiteCode(StringDecoder.Decode(-1396507099 ^ -1396506975));
		}

		/// <summary>
		/// Adds a handler without a lock: it combines against a snapshot and retries if another
		/// thread changed the field in between, so concurrent adds are not lost.
		/// </summary>
		public void AddResponseReceived(ResponseHandler handler)
		{
			ResponseHandler current = responseReceived;
			ResponseHandler previous;
			do
			{
				previous = current;
				ResponseHandler combined = (ResponseHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref responseReceived, combined, previous);
			}
			while (current != previous);
		}

		/// <summary>
		/// Same retry loop as AddResponseReceived, using Delegate.Remove; removing a handler that
		/// was never added leaves the chain unchanged.
		/// </summary>
		public void RemoveResponseReceived(ResponseHandler handler)
		{
			ResponseHandler current = responseReceived;
			ResponseHandler previous;
			do
			{
				previous = current;
				ResponseHandler remaining = (ResponseHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange(ref responseReceived, remaining, previous);
			}
			while (current != previous);
		}

		/// <summary>
		/// Clearing first matters because Dictionary.Add throws on a duplicate key and Send calls
		/// this every time. Null or empty values are kept here but skipped by BuildRequest.
		/// </summary>
		private void BuildFields()
		{
			fields.Clear();
			fields.Add(StringDecoder.Decode(-1636351147 ^ -1636351039), GetSiteCode());
			fields.Add(StringDecoder.Decode(unchecked(-(-1323042330)) ^ 1323042438), GetDeviceId());
			fields.Add(StringDecoder.Decode(96332622 ^ 96332778), GetOperatorCode());
			fields.Add(StringDecoder.Decode(1304435546 ^ 1304435702), GetPassword());
			fields.Add(StringDecoder.Decode(unchecked(1500570929 + -506933476) ^ 993637625), GetTerminal());
			fields.Add(StringDecoder.Decode(unchecked(1500570929 + -506933476) ^ 993637617), GetBatch());
			fields.Add(StringDecoder.Decode(286375550 ^ 1979854579 ^ 1729335369), GetChannel());
			fields.Add(StringDecoder.Decode(-395130482 ^ -395130558), GetLanguage());
			fields.Add(StringDecoder.Decode(202100435 ^ 202100231), GetVersion());
			fields.Add(StringDecoder.Decode(-1482153955 ^ -1482153791), "");
			fields.Add(StringDecoder.Decode(-479899058 ^ -479898966), StringDecoder.Decode(-2146582064 << 2 ^ 3606444));
		}

		/// <summary>
		/// Encodes one field as the key padded to two characters, the value length as three
		/// zero-padded digits, then the value; key "A1" with value "hello" gives "A1005hello".
		/// Values must stay under 1000 characters for the length to keep three digits.
		/// </summary>
		private static string Field(string key, string value)
		{
			return key.PadLeft(2, ' ') + value.Length.ToString().PadLeft(3, '0') + value;
		}

		private byte[] BuildRequest()
		{
			string body = "";
			foreach (KeyValuePair<string, string> field in fields)
			{
				// Null or empty values are left out rather than sent with a zero length.
				if (!string.IsNullOrEmpty(field.Value))
				{
					body += Field(field.Key, field.Value);
				}
			}
			if (!string.IsNullOrEmpty(GetCustomParams()))
			{
				// The rewritten text is stored back through the setter, so the saved custom params
				// change after Send.
				SetCustomParams(GetCustomParams().Replace(StringDecoder.Decode(1962216203 ^ 1962216441), StringDecoder.Decode(unchecked(-820687909 + -352642220) ^ -1173329963)));
				// A line is used only if it holds exactly one '='; other lines are dropped. Each
				// pair becomes a key field plus a value field, wrapped together as the value of an
				// outer field.
				foreach (string line in GetCustomParams().Split(new char[] { '\n' }))
				{
					string[] pair = line.Split(new char[] { '=' });
					if (pair.Length == 2)
					{
						string entry = Field(StringDecoder.Decode(925247256 ^ 925247000), pair[0])
							+ Field(StringDecoder.Decode(unchecked(-2109073370 + -926977725) ^ 1258916341), pair[1]);
						body += Field(StringDecoder.Decode(~-571581320 ^ 571581071), entry);
					}
				}
			}
			if (!string.IsNullOrEmpty(GetExtraParams()))
			{
				SetExtraParams(GetExtraParams().Replace(StringDecoder.Decode(515721701 ^ 515721495), StringDecoder.Decode(-334540835 ^ -334541017)));
				foreach (string line in GetExtraParams().Split(new char[] { '\n' }))
				{
					string[] pair = line.Split(new char[] { '=' });
					if (pair.Length == 2)
					{
						// Extra params follow the same pattern, but each wrapped pair is appended
						// twice, under two different outer tags.
						string entry = Field(StringDecoder.Decode(1122886250 ^ 1122886522), pair[0])
							+ Field(StringDecoder.Decode(unchecked(987224318 + 1633544904) ^ -1674198306), pair[1]);
						body += Field(StringDecoder.Decode(-1013382246 ^ -1013382470), entry)
							+ Field(StringDecoder.Decode(unchecked(2147031856 + 1306574342) ^ -841361378), entry);
					}
				}
			}
			// The whole body is wrapped as one more field, and this unframed text is what
			// GetLastRequest returns.
			string request = Field(StringDecoder.Decode(-1192348192 ^ -1192348464), body);
			SetLastRequest(request);
			Encoding encoding = Encoding.GetEncoding(1256);
			// Prefixes the character count as four zero-padded digits, so a 37-character request
			// becomes "0037" plus the request; code page 1256 is single-byte, so the count also
			// equals the byte count of the request part.
			string framed = request.Length.ToString().PadLeft(4, '0') + request;
			return encoding.GetBytes(framed);
		}

		/// <summary>
		/// Returns once the bytes are written; the reply arrives later through the handlers, on
		/// another thread.
		/// </summary>
		public void Send()
		{
			BuildFields();
			requestBytes = BuildRequest();
			if (GetMode() == ConnectionMode.Tcp)
			{
				SendTcp();
				return;
			}
			SendSerial();
		}

		private void SendSerial()
		{
			try
			{
				// The port is created and subscribed once; later sends close and reopen the same
				// instance, so DataReceived is attached only once.
				if (serialPort == null)
				{
					serialPort = new SerialPort(GetPortName(), 19200, Parity.None, 8, StopBits.One);
					serialPort.DataReceived += OnSerialDataReceived;
					serialPort.RtsEnable = false;
					serialPort.DtrEnable = false;
					serialPort.ReadTimeout = 12000;
				}
				else
				{
					serialPort.Close();
				}
				serialPort.Open();
				// Emptying both buffers before writing keeps leftover bytes from an earlier
				// exchange from being read as this reply.
				serialPort.DiscardInBuffer();
				serialPort.DiscardOutBuffer();
				serialPort.Write(requestBytes, 0, requestBytes.Length);
			}
			catch (Exception ex)
			{
				// Failures are only logged and the port closed; no handler is called, so callers
				// get no reply for this send.
				Console.WriteLine(StringDecoder.Decode(-2135340543 ^ -2135340231) + ex.Message);
				serialPort?.Close();
			}
		}

		/// <summary>
		/// Reads until four characters are held, parses them as the total length, then reads until
		/// at least that many characters are held, prefix included; with prefix "0042" reading
		/// stops at 42 or more characters.
		/// </summary>
		private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			string text = "";
			while (text.Length < 4)
			{
				text += serialPort.ReadExisting();
			}
			int total = int.Parse(text.Substring(0, 4));
			while (text.Length < total)
			{
				text += serialPort.ReadExisting();
			}
			Console.WriteLine(StringDecoder.Decode(-334540835 ^ -334541123) + text);
			GetReply().RawResponse = text;
			RaiseResponse(GetReply().RawResponse);
			// The port is closed after each reply; the next SendSerial reopens it.
			serialPort.Close();
		}

		private void RaiseResponse(string response)
		{
			// Copying the field first means a concurrent remove cannot set it to null between the
			// check and the call.
			ResponseHandler handler = responseReceived;
			if (handler == null)
			{
				return;
			}
			handler(response);
		}

		private void SendTcp()
		{
			TcpSession session = new TcpSession();
			session.Client = this;
			try
			{
				// Any connection from the previous send is closed before a new one is opened.
				tcpClient?.Close();
				tcpClient = new TcpClient(GetHost(), GetTcpPort());
				session.stream = tcpClient.GetStream();
				session.stream.Write(requestBytes, 0, requestBytes.Length);
				// Reading runs on a new thread so Send does not wait for the device.
				new Thread(session.Run).Start();
			}
			catch (Exception ex)
			{
				Console.WriteLine(StringDecoder.Decode(1458116040 ^ 1458115760) + ex.Message);
				tcpClient?.Close();
			}
		}

		/// <summary>
		/// Takes the result of a single Read, at most 500 bytes, as the whole reply and decodes it
		/// as ASCII; if the device sends nothing and closes, an empty string is raised.
		/// </summary>
		private void ReadTcpResponse(NetworkStream stream)
		{
			byte[] array = new byte[500];
			int count = stream.Read(array, 0, 500);
			GetReply().RawResponse = Encoding.ASCII.GetString(array, 0, count);
			RaiseResponse(GetReply().RawResponse);
			tcpClient.Close();
		}

		/// <summary>
		/// Checks only that a connection or port can be opened, with the same serial settings as
		/// SendSerial; nothing is sent, and any exception is logged and gives false.
		/// </summary>
		public bool TestConnection()
		{
			bool result;
			try
			{
				if (GetMode() == ConnectionMode.Tcp)
				{
					TcpClient client = new TcpClient(GetHost(), GetTcpPort());
					if (!client.Connected)
					{
						result = false;
					}
					else
					{
						client.Close();
						result = true;
					}
				}
				else if (GetMode() != ConnectionMode.Serial)
				{
					result = false;
				}
				else
				{
					SerialPort port = new SerialPort(GetPortName(), 19200, Parity.None, 8, StopBits.One);
					port.Open();
					if (!port.IsOpen)
					{
						result = false;
					}
					else
					{
						port.Close();
						result = true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(StringDecoder.Decode(unchecked(-(-1087527264)) ^ 1087527154) + ex.Message);
				result = false;
			}
			return result;
		}

		public string GetDeviceId()
		{
			return deviceId;
		}

		public void SetDeviceId(string o)
		{
			deviceId = o;
		}

		public string GetOperatorCode()
		{
			return operatorCode;
		}

		public void SetOperatorCode(string o)
		{
			operatorCode = o;
		}

		public string GetSiteCode()
		{
			return siteCode;
		}

		public void SetSiteCode(string o)
		{
			siteCode = o;
		}

		public string GetPassword()
		{
			return password;
		}

		public void SetPassword(string o)
		{
			password = o;
		}

		public string GetTerminal()
		{
			return terminal;
		}

		public void SetTerminal(string o)
		{
			terminal = o;
		}

		public string GetBatch()
		{
			return batch;
		}

		public void SetBatch(string o)
		{
			batch = o;
		}

		public string GetChannel()
		{
			return channel;
		}

		public void SetChannel(string o)
		{
			channel = o;
		}

		public string GetLanguage()
		{
			return language;
		}

		public void SetLanguage(string o)
		{
			language = o;
		}

		public string GetVersion()
		{
			return version;
		}

		public void SetVersion(string o)
		{
			version = o;
		}

		public string GetCustomParams()
		{
			return customParams;
		}

		public void SetCustomParams(string o)
		{
			customParams = o;
		}

		public string GetExtraParams()
		{
			return extraParams;
		}

		public void SetExtraParams(string o)
		{
			extraParams = o;
		}

		public string GetPortName()
		{
			return portName;
		}

		public void SetPortName(string o)
		{
			portName = o;
		}

		public string GetHost()
		{
			return host;
		}

		public void SetHost(string o)
		{
			host = o;
		}

		public int GetTcpPort()
		{
			return tcpPort;
		}

		public void SetTcpPort(int o)
		{
			tcpPort = o;
		}

		public ConnectionMode GetMode()
		{
			return mode;
		}

		public void SetMode(ConnectionMode o)
		{
			mode = o;
		}

		public string GetLastRequest()
		{
			return lastRequest;
		}

		/// <summary>
		/// Private, so only BuildRequest records the last request.
		/// </summary>
		private void SetLastRequest(string o)
		{
			lastRequest = o;
		}

		public Response GetReply()
		{
			return reply;
		}
	}
}
