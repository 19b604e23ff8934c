/*
 * Plain property classes for a certification reply: code, message, authorization number, batch,
 * serial and timestamp, with the receipt text nested in an additionalInfo object.
 */
using System;

namespace WS_Feel.feel.CertificaFactura
{
    public class Json_CertificaFactura
    {
        public int code { get; set; }
        public string message { get; set; }
        public string authNumber { get; set; }
        public string batch { get; set; }
        public string serial { get; set; }
        public DateTime enrolledTimeStamp { get; set; }
        public additionalInfo additionalInfo { get; set; }
    }

    public class additionalInfo
    {
        public string acuseReciboSAT { get; set; }
    }
}
