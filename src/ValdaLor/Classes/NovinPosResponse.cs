/*
 * Holds the fields of a terminal reply as a plain value type, with ResponseText mapping the
 * numeric ResponseCode to a decoded message.
 */
using StringProtection;

namespace ValdaLor.Classes
{
    /// <summary>
    /// Response structure from Novin POS devices.
    /// </summary>
    public struct NovinPosResponse
    {
        public bool Valid;
        public string TerminalId;
        public string Rnn;
        public string Stan;
        public string BatchNumber;
        public string Pan;
        public int ResponseType;
        public int ResponseCode;
        public string Time;

        /// <summary>
        /// Returns a short human-readable text for known response codes.
        /// </summary>
        public string ResponseText
        {
            get
            {
                // Codes 92, 99 and 1 each map to their own text. Any other code falls to the
                // default text, including 0, the value of an unset struct.
                switch (ResponseCode)
                {
                    case 92: return StringDecoder.Decode(1871729846 ^ 1871729984);
                    case 99: return StringDecoder.Decode(234815270 >> 3 ^ 29351476);
                    case 1: return StringDecoder.Decode(1871729846 ^ 1871730342);
                    default: return StringDecoder.Decode(unchecked(-1490760257 + -529698235) ^ -2020457900);
                }
            }
        }
    }
}
