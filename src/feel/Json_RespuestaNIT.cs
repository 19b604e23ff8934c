/*
 * Models the JSON reply of the tax-id lookup: a REQUEST_DATA array with status details and a
 * RESPONSE array of matches, from which Consulta_Nit and Consulta_Cui read NOMBRE.
 */
using System;
using System.Web;

namespace WS_Feel.feel
{
    public class Json_RespuestaNIT
    {
        public REQUEST_DATA_NIT[] REQUEST_DATA { get; set; }
        public RESPONSE_NIT[] RESPONSE { get; set; }

    }

    /// <summary>
    /// Adds no members, so CUI replies parse exactly like NIT replies.
    /// </summary>
    public class Json_RespuestaCUI : Json_RespuestaNIT
    {
    }

    public class REQUEST_DATA_NIT
    {
        public int Respuesta { get; set; }
        public string Codigo { get; set; }
        public string Procesador { get; set; }
        public string Mensaje { get; set; }
        public string Descripcion { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class RESPONSE_NIT
    {
        public string PAIS { get; set; }
        public string NIT { get; set; }
        public string NOMBRE { get; set; }
        public string Direccion { get; set; }
        public string DEPARTAMENTO { get; set; }
        public string MUNICIPIO { get; set; }
    }
}
