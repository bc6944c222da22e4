/*
 * Console entry point that takes eight arguments, configures a PosNet, starts a payment or
 * connection test and writes the single result to a file. Main subscribes to ResultReceived and
 * then runs a Windows Forms message loop so the PosNet timer can fire. The process ends only when
 * ShowResult calls Environment.Exit.
 */
using System;
using System.Threading;
using ValdaLor.Classes;

namespace EasyPosNet2
{
    class Program
    {
        private static PosNet _pos;

        static void Main(string[] args)
        {

            var price = 0.0;
            // The arguments, in order, are PSPID, DeviceID, Terminal, ConType, IP, Com, price and
            // output path. A wrong count prints an error and exits with code 0.
            if (args == null || args.Length != 8)
            {
                Console.WriteLine($@"خطا در تعداد پارامترهای ارسالی");
                Thread.Sleep(100);
                Environment.Exit(0);
            }
            try
            {
                // Underscores are removed, so an argument of "_" gives an empty value.
                _pos = new PosNet
                {
                    MethodID = 1,
                    PSPID = int.Parse(args[0]),
                    DeviceID = int.Parse(args[1]),
                    Terminal = args[2].Replace("_", ""),
                    ConType = int.Parse(args[3]),
                    IP = args[4].Replace("_", ""),
                    Com = args[5].Replace("_", ""),
                    OutputFile = args[7]
                };
                price = double.Parse(args[6]);
            }
            catch
            {
                Console.WriteLine($@"خطا در پارامترهای ارسالی");
                Thread.Sleep(100);
                Environment.Exit(0);
            }

            _pos.ResultReceived += Pos_ResultReceived;
            _pos.PosSend(price);
            System.Windows.Forms.Application.Run();
        }

        private static void ShowResult(string res)
        {
            // The file is overwritten, and the process exits with code 0 whatever the result.
            var wrt = new System.IO.StreamWriter(_pos.OutputFile);
            wrt.WriteLine(res);
            wrt.Close();
            Thread.Sleep(100);
            Environment.Exit(0);


        }

        private static void Pos_ResultReceived(string res)
        {
            ShowResult(res);
        }
    }
}
