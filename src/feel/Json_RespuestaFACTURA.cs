/*
 * Describes the JSON reply of the certification transform endpoint so Json.NET can fill it by
 * property name, ignoring case. JSON members with no matching property are skipped. Certificacion
 * parses the reply into this type, but its success check and stored values come from a separate
 * certification type.
 */
using Newtonsoft.Json;

namespace WS_Feel.feel
{
    public class Json_RespuestaFACTURA
    {
        public int code { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public string responseData1 { get; set; }
        public string responseData2 { get; set; }
        public string responseData3 { get; set; }
        public string authNumber { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Expects a JSON array of integers; any other element type makes the whole deserialization
        /// throw.
        /// </summary>
        public int[] infoDetails { get; set; }
        public string suggestedFileName { get; set; }
        public string suggestedFileName2 { get; set; }
        public string batch { get; set; }
        public string serial { get; set; }
        public string issuedTimeStamp { get; set; }
        public string taxID { get; set; }
        public string name { get; set; }
        public string branchCode { get; set; }
        public string branchName { get; set; }
        public string receiverTaxID { get; set; }
        public string receiverName { get; set; }
        public string discounts { get; set; }
        public string taxes { get; set; }
        public string subTotal { get; set; }
        public string totalAmount { get; set; }
        public string enrolledTimeStamp { get; set; }
        public string backprocessor { get; set; }

        /// <summary>
        /// Declared as nested types only; no property of the outer class uses them.
        /// </summary>
        public class additionalInfo
        {
            public string acuseReciboSAT { get; set; }
            public string codigosSAT { get; set; }
        }
        public class Application
        {
            public additionalInfo additionalInfo { get; set; }
        }
    }
}
