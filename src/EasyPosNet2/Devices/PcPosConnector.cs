/*
 * Runs a card terminal transaction over TCP or a serial port. It builds length-prefixed ASCII
 * request strings from the public properties, sends them, and parses the reply into a
 * NovinPosResponse whose ResponseText goes to ResponseEvent subscribers. Callers set the
 * properties and then call StartTransaction, which picks the transport. ConnectionType 1 sends one
 * request and reads one reply. ConnectionType 2 first sends a shorter request; over TCP an
 * accepted reply is followed by the full request, while over serial a one-second timer checks the
 * replies collected so far. The serial event handler, the timer and the network path all share
 * receivedData.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ValdaLor.Classes;

namespace EasyPosNet2.Devices
{
	internal class PcPosConnector
	{
		public delegate void ResponseEventHandler(string response);

		public enum PosMachineType
		{
			PAYPAC
		}

		private SerialPort serialPort;

		private Socket socket;

		/// <summary>
		/// A Windows Forms timer, so Tick runs on the UI message loop. It is started only in serial
		/// mode 2 and stopped once a valid reply is parsed.
		/// </summary>
		private Timer pollTimer = new Timer
		{
			Interval = 1000
		};

		/// <summary>
		/// Text appended by the serial handler and read by the timer; the network path overwrites
		/// it with each decoded reply.
		/// </summary>
		private string receivedData;

		private string fhostIp;

		private string comPort;

		private string phostIp;

		private int port;

		private string amount;

		private string additionalData;

		private string originalData;

		private int timeout;

		private string date;

		private string time;

		private string transactionType;

		/// <summary>
		/// Both transports branch only on 1 and 2. With any other value the network path still
		/// connects and then just disconnects.
		/// </summary>
		private int connectionType = 1;

		private int transactionCode = 1;

		private PosMachineType machineType;

		private string merchantId;

		public event ResponseEventHandler ResponseEvent;

		public string FhostIp
		{
			get
			{
				return fhostIp;
			}
			set
			{
				fhostIp = value;
			}
		}

		public string ComPort
		{
			get
			{
				return comPort;
			}
			set
			{
				comPort = value;
			}
		}

		public string PhostIp
		{
			get
			{
				return phostIp;
			}
			set
			{
				phostIp = value;
			}
		}

		public int Port
		{
			get
			{
				return port;
			}
			set
			{
				port = value;
			}
		}

		public int ConnectionType
		{
			get
			{
				return connectionType;
			}
			set
			{
				connectionType = value;
			}
		}

		public string Amount
		{
			get
			{
				return amount;
			}
			set
			{
				amount = value;
			}
		}

		public string AdditionalData
		{
			get
			{
				return additionalData;
			}
			set
			{
				additionalData = value;
			}
		}

		public string OriginalData
		{
			get
			{
				return originalData;
			}
			set
			{
				originalData = value;
			}
		}

		public int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				timeout = value;
			}
		}

		public string Date
		{
			get
			{
				return date;
			}
			set
			{
				date = value;
			}
		}

		public string Time
		{
			get
			{
				return time;
			}
			set
			{
				time = value;
			}
		}

		public string TransactionType
		{
			get
			{
				return transactionType;
			}
			set
			{
				transactionType = value;
			}
		}

		public int TransactionCode
		{
			get
			{
				return transactionCode;
			}
			set
			{
				transactionCode = value;
			}
		}

		public PosMachineType MachineType
		{
			get
			{
				return machineType;
			}
			set
			{
				machineType = value;
			}
		}

		public string MerchantID
		{
			get
			{
				return merchantId;
			}
			private set
			{
				merchantId = value;
			}
		}

		public PcPosConnector()
		{
			pollTimer.Tick += PollTimer_Tick;
		}

		/// <summary>
		/// PAYPAC is the enum's only member and also its default, so the serial path runs only for
		/// a value outside the named members.
		/// </summary>
		public void StartTransaction()
		{
			if (MachineType == PosMachineType.PAYPAC)
			{
				SendViaNetwork();
			}
			else
			{
				SendViaSerial();
			}
		}

		private void SendViaSerial()
		{
			try
			{
				// The port is created once and reused; on later calls it is closed first, so the
				// Open below always starts from a closed port.
				if (serialPort == null)
				{
					serialPort = new SerialPort(ComPort, 115200, Parity.None, 8, StopBits.One);
					serialPort.DataReceived += SerialPort_DataReceived;
					serialPort.RtsEnable = false;
					serialPort.DtrEnable = false;
					serialPort.ReadTimeout = 12000;
				}
				else
				{
					try
					{
						serialPort.Close();
					}
					catch
					{
					}
				}
				serialPort.Open();
				// Leftover bytes are dropped so they cannot mix with this transaction's reply.
				serialPort.DiscardInBuffer();
				serialPort.DiscardOutBuffer();
				receivedData = "";
				byte[] bytes = Encoding.ASCII.GetBytes(BuildRequest(ConnectionType));
				serialPort.Write(bytes, 0, bytes.Length);
				// In mode 2 replies are checked by the timer instead of here.
				if (ConnectionType == 2)
				{
					pollTimer.Start();
				}
			}
			catch (Exception ex)
			{
				// A failure to open or write reaches subscribers through the same event as a reply
				// text.
				RaiseResponse(ex.Message);
				if (serialPort != null)
				{
					serialPort.Close();
				}
			}
		}

		/// <summary>
		/// SerialPort raises this on a secondary thread. Only the newly read chunk is parsed, so a
		/// reply split across reads first parses as invalid. The port is closed after this first
		/// read either way.
		/// </summary>
		private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			string text = serialPort.ReadExisting();
			if (text != string.Empty)
			{
				receivedData += text;
				NovinPosResponse novinPosResponse = ParseResponse(text);
				RaiseResponse(novinPosResponse.ResponseText);
			}
			serialPort.Close();
		}

		private void SendViaNetwork()
		{
			try
			{
				// On the first call socket is null; the exception from reading Connected is
				// swallowed, and a fresh socket is always created below.
				if (socket.Connected)
				{
					socket.Disconnect(reuseSocket: true);
					socket.Close();
				}
			}
			catch
			{
			}
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// IPAddress.Parse is outside any try here, so a malformed PhostIp throws to the caller
			// of StartTransaction.
			IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(PhostIp), Port);
			try
			{
				if (socket.Connected)
				{
					socket.Disconnect(reuseSocket: false);
				}
				socket.Connect(remoteEP);
			}
			catch (Exception ex)
			{
				ResponseEvent?.Invoke(ex.Message);
				return;
			}
			if (ConnectionType == 1)
			{
				socket.Blocking = true;
				socket.SendTimeout = 1000;
				socket.ReceiveTimeout = 20000;
				byte[] bytes = Encoding.ASCII.GetBytes(BuildRequest(1));
				socket.Send(bytes);
				byte[] buffer = new byte[1024];
				try
				{
					// A single Receive of up to 1024 bytes is treated as the whole reply.
					int count = socket.Receive(buffer);
					char[] chars = new char[count];
					Encoding.UTF8.GetDecoder().GetChars(buffer, 0, count, chars, 0);
					receivedData = new string(chars);
					NovinPosResponse novinPosResponse = ParseResponse(receivedData);
					RaiseResponse(novinPosResponse.ResponseText);
				}
				catch (SocketException ex)
				{
					// Only SocketException is caught here, for example the receive timing out
					// after 20000 ms.
					MessageBox.Show(ex.Message);
					socket.Close();
					return;
				}
			}
			else if (ConnectionType == 2)
			{
				socket.Blocking = true;
				socket.SendTimeout = 5000;
				socket.ReceiveTimeout = 20000;
				byte[] bytes = Encoding.ASCII.GetBytes(BuildRequest(2));
				socket.Send(bytes);
				// The full request is prepared now but sent only if the first reply passes the
				// check below.
				bytes = Encoding.ASCII.GetBytes(BuildRequest(1));
				byte[] buffer = new byte[1024];
				int count = socket.Receive(buffer);
				char[] chars = new char[count];
				Decoder decoder = Encoding.UTF8.GetDecoder();
				decoder.GetChars(buffer, 0, count, chars, 0);
				string text = new string(chars);
				NovinPosResponse novinPosResponse = ParseResponse(text);
				// An unparseable reply or one with code 99 is shown raw in a message box, and the
				// method ends without raising ResponseEvent.
				if (!novinPosResponse.Valid || novinPosResponse.ResponseCode == 99)
				{
					MessageBox.Show(text);
					if (socket.Connected)
					{
						socket.Disconnect(reuseSocket: false);
						socket.Close();
					}
					return;
				}
				socket.Send(bytes);
				count = socket.Receive(buffer);
				chars = new char[count];
				decoder.GetChars(buffer, 0, count, chars, 0);
				receivedData = new string(chars);
				novinPosResponse = ParseResponse(receivedData);
				RaiseResponse(novinPosResponse.ResponseText);
			}
			if (socket.Connected)
			{
				socket.Disconnect(reuseSocket: false);
				socket.Close();
			}
		}

		/// <summary>
		/// Each variable field is written as a decimal length followed by its text. For example, an
		/// Amount of "15000" becomes "0515000". ToString("00") pads but never truncates, so a field
		/// of 100 or more characters gets a three-digit length.
		/// </summary>
		private string BuildRequest(int mode)
		{
			if (mode == 2)
			{
				if (MachineType == PosMachineType.PAYPAC)
				{
					// PAYPAC uses a two-digit length and "01", other machines a three-digit length
					// and "001". TransactionCode is appended unpadded here.
					return "S08" + TransactionType.Length.ToString("00") + TransactionType + "01" + TransactionCode;
				}
				return "S08" + TransactionType.Length.ToString("000") + TransactionType + "001" + TransactionCode;
			}
			// With Timeout 30 and TransactionCode 1, the tail reads "0130" and "0101". A null text
			// property throws at its .Length.
			return "S06" + ConnectionType.ToString("00") + Amount.Length.ToString("00") + Amount + FhostIp.Length.ToString("00") + FhostIp + AdditionalData.Length.ToString("00") + AdditionalData + OriginalData.Length.ToString("00") + OriginalData + "01" + Timeout.ToString("00") + Date.Length.ToString("00") + Date + Time.Length.ToString("00") + Time + TransactionType.Length.ToString("00") + TransactionType + "01" + TransactionCode.ToString("00");
		}

		private NovinPosResponse ParseResponse(string data)
		{
			NovinPosResponse result = default(NovinPosResponse);
			try
			{
				// The reply must start with "E". An empty string makes Substring throw, which
				// lands in the catch as invalid.
				if (data.Substring(0, 1) != "E")
				{
					result.Valid = false;
					return result;
				}
				// Fields begin after the first seven characters, each as a two-digit length then
				// the value. For example, "08" at offsets 7–8 gives a TerminalId read from offset
				// 9 for 8 characters, with the next length at 17.
				int index = 7;
				int length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				result.TerminalId = data.Substring(index, length);
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				result.Stan = data.Substring(index, length);
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				result.Rnn = data.Substring(index, length);
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				result.BatchNumber = data.Substring(index, length);
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				// A zero length leaves ResponseType at its default instead of parsing an empty
				// string.
				if (length > 0)
				{
					result.ResponseType = int.Parse(data.Substring(index, length));
				}
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				if (length > 0)
				{
					result.ResponseCode = int.Parse(data.Substring(index, length));
				}
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				result.Pan = data.Substring(index, length);
				index += length;
				length = ushort.Parse(data.Substring(index, 2));
				index += 2;
				result.Time = data.Substring(index, length);
				index += length;
				// The reply is valid only when all eight fields were read without running past the
				// end; any text after Time is ignored.
				result.Valid = true;
				return result;
			}
			catch
			{
				// Short data or a non-digit length ends parsing here, and fields already read stay
				// set.
				result.Valid = false;
				return result;
			}
		}

		private void RaiseResponse(string message)
		{
			if (ResponseEvent != null)
			{
				ResponseEvent(message);
			}
		}

		private void PollTimer_Tick(object sender, EventArgs e)
		{
			// While receivedData is empty or incomplete the parse is invalid, so the timer keeps
			// ticking.
			NovinPosResponse novinPosResponse = ParseResponse(receivedData);
			if (!novinPosResponse.Valid)
			{
				return;
			}
			pollTimer.Stop();
			receivedData = "";
			// Code 99 ends polling without sending anything further.
			if (novinPosResponse.ResponseCode == 99)
			{
				pollTimer.Stop();
				return;
			}
			// ConnectionType is still 2 here, so the mode-2 request is sent again.
			byte[] bytes = Encoding.ASCII.GetBytes(BuildRequest(ConnectionType));
			serialPort.Write(bytes, 0, bytes.Length);
		}
	}
}
