/*
 * Runs one card-reader payment through the PcPosFactory library and reports a single text result.
 * A caller sets the connection fields, subscribes to ResultReceived and calls PosSend. PosSend
 * checks the connection settings, starts a one-minute timer and sends either a purchase or a
 * connection test on a worker thread. Whichever comes first, the library's result event or the
 * timer tick, goes through ShowResult, which stops the timer and raises ResultReceived with the
 * text cut down by CorrectRes. The timer is a Windows Forms timer, so its tick only fires while
 * the thread that created it runs a message loop.
 */
using System;
using SSP1126.PcPos.Infrastructure;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using SSP1126.PcPos.BaseClasses;
using Timer = System.Windows.Forms.Timer;

namespace ValdaLor.Classes
{
    public class PosNet
    {
        public int ID;
        public String Name;
        public int PSPID;
        /// <summary>
        /// Only 1 reaches the library. PosSend forces method 1 for devices 3 and 4, but
        /// SendByProgram sends nothing for them, so the timer's message is their only result.
        /// </summary>
        public int DeviceID;
        public int BankID;
        public string Terminal;
        public string Acceptor;
        public string IP;
        public string Com;
        /// <summary>
        /// Values 1 and 3 require IP, and 2 and 4 require Com. SepSend only configures the link for
        /// 1 (LAN) and 2 (COM).
        /// </summary>
        public int ConType;
        public int MethodID;
        public int Default;
        public bool Status;
        public string OutputFile;

        private PcPosFactory _pcPosSaman;

        private Timer _timer;

        public PosNet() : this(0, "")
        {

        }

        public PosNet(int id, String name)
        {
            ID = id;
            Name = name;
            // The interval is in milliseconds, so a reply is awaited for one minute.
            _timer = new Timer { Interval = 60000 };
            _timer.Tick += timer_Tick;

            _pcPosSaman = new PcPosFactory();
            _pcPosSaman.PosResultReceived+= pcPosSaman_PosResultReceived;

        }

   
        public event ResultReceivedHandler ResultReceived;

        public delegate void ResultReceivedHandler(string res);

        /// <summary>
        /// Stopping the timer first keeps a later tick from reporting a second result. With no
        /// subscriber the result is dropped.
        /// </summary>
        private void ShowResult(string res)
        {
            _timer.Stop();
            if (ResultReceived == null) return;
            if (string.IsNullOrEmpty(res))
            {
                ResultReceived.Invoke("");
                return;
            }
            ResultReceived.Invoke(CorrectRes(res));
        }

       /// <summary>
       /// Example: "Code=0; Msg = OK;" lowercases to "code=0; msg = ok;". The text after "msg =" is
       /// " ok;", and cutting at ";" and trimming gives "ok". Without the marker, the whole
       /// lowercased string is returned trimmed.
       /// </summary>
       private string CorrectRes(string res)
        {
            var result = res.ToLower();
            var pos = result.IndexOf(@"msg =");
            if (pos >= 0)
            {
                result = result.Substring(pos + 5);
                var pos1 = result.IndexOf(";");
                if (pos1 >= 0)
                {
                    result = result.Substring(0, pos1);
                }
            }

            return result.Trim();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            ShowResult(@"عدم پاسخ");
        }



        public void PosSend(double price)
        {
            switch (ConType)
            {
                case 1:
                case 3 :
                    if (string.IsNullOrEmpty(IP))
                    {
                        ShowResult(@"آدرس IP خالی است");
                        return;
                    }

                    break;
                case 2:
                case 4:
                    if (string.IsNullOrEmpty(Com))
                    {
                        ShowResult(@"پورت USB خالی است");
                        return;
                    }

                    // This only checks that some serial port exists, not that Com names one of
                    // them.
                    var ports = SerialPort.GetPortNames();
                    if (ports.Length == 0)
                    {
                        ShowResult(@"دستگاه به پورت USB متصل نیست");
                        return;
                    }

                    break;
                default:
                    ShowResult(@"کارت خوان تعریف نشده است");
                    return;
            }
            // The timer starts only after validation, so early errors are reported at once.
            _timer.Start();
           

            // For DeviceID 1 a negative price is kept, and SepSend then turns the send into a
            // connection test.
            if (price <= -1 && DeviceID != 1)
            {
                price = 10000;
            }

            var methodId = (DeviceID == 3 || DeviceID == 4 ) ? 1 : MethodID;

            switch (methodId)
            {
                case 1:
                    SendByProgram(price);
                    break;
                default:
                    ShowResult(@"خطا در الگوریتم انتخابی");
                    break;
            }
        }
        

        private void SendByProgram(double price)
        {
            switch (DeviceID)
            {
                case 1:
                    SepSend(price);
                    break;
            }
        }

        private void SepSend(double price)
        {
            switch (ConType)
            {
                case 1:
                        _pcPosSaman.SetLan(IP);
            
                    break;
                case 2:
                        _pcPosSaman.SetCom(Com);
                    break;
            }
            // This runs on every send, after the LAN or COM link has been chosen.
            _pcPosSaman.Initialization(ResponseLanguage.Persian, 3, AsyncType.Async);


            // The send runs on its own thread, which leaves the calling thread free for the
            // message loop the timer needs. ToString("0") rounds to whole units, e.g. 1250.6
            // becomes "1251".
            var thread = new Thread(() => {
                if (price >= 0)
                    _pcPosSaman.PcStarterPurchase(price.ToString("0"), "", "", "", "", "", "", -1, null, -1L);
                else
                    _pcPosSaman.ConnectionTest();
            });
            thread.Start();


        }


        void pcPosSaman_PosResultReceived(PosResult posResult)
        {
            
                ShowResult( posResult.ResponseDescription);
            
          
        }


    }

}
