/*
 * Two plain property classes: one carries the AnulaFactura web method's arguments except
 * AUTHORIZATION, and the other a reply with an integer code, message, receipt text and a date.
 */
using System;

namespace WS_Feel.feel
{
    public class Json_AnulaFactura
    {
        public string Taxid { get; set; }
        public string Autorizacion { get; set; }
        public string IdReceptor { get; set; }
        public DateTime FechaEmisionDocumentoAnular { get; set; }
        public string MotivoAnulacion { get; set; }
        public string Username { get; set; }
    }

    public class Json_RespuestaAnulaFactura
    {
        public int Codigo { get; set; }
        public string Mensaje { get; set; }
        public string AcuseReciboSAT { get; set; }
        public DateTime Fecha_de_certificacion { get; set; }
    }
}
