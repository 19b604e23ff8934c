/*
 * Exposes an ASMX SOAP service with four web methods, each of which builds a new class_Digifact
 * and returns the string from its method of the same name, passing every argument through
 * unchanged. Every request gets its own class_Digifact instance, and the service holds no data of
 * its own between calls.
 */
using System;
using System.Web.Services;
using WS_Feel.clases;

namespace WS_Feel
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class WS_Feel : WebService
    {
        [WebMethod]
        public string Consulta_Nit(string TAXID, string DATA1, string DATA2, string COUNTRY, string USERNAME, string AUTHORIZATION)
        {
            class_Digifact mDigifact = new class_Digifact();
            return mDigifact.Consulta_Nit(TAXID, DATA1, DATA2, COUNTRY, USERNAME, AUTHORIZATION);
        }

        [WebMethod]
        public string Consulta_Cui(string TAXID, string DATA1, string DATA2, string COUNTRY, string USERNAME, string AUTHORIZATION)
        {
            class_Digifact mDigifact = new class_Digifact();
            return mDigifact.Consulta_Cui(TAXID, DATA1, DATA2, COUNTRY, USERNAME, AUTHORIZATION);
        }

        /// <summary>
        /// FECHAEMISIONDOCUMENTOANULAR is the only argument that is not a string, so the SOAP
        /// request must carry a value that parses as a date.
        /// </summary>
        [WebMethod]
        public string AnulaFactura(string pTAXID, string AUTORIZACION, string IDRECEPTOR, DateTime FECHAEMISIONDOCUMENTOANULAR, string MOTIVOANULACION, string USERNAME, string AUTHORIZATION)
        {
            class_Digifact mDigifact = new class_Digifact();
            return mDigifact.AnulaFactura(pTAXID, AUTORIZACION, IDRECEPTOR, FECHAEMISIONDOCUMENTOANULAR, MOTIVOANULACION, USERNAME, AUTHORIZATION);
        }

        /// <summary>
        /// Unlike the other three methods, Certificacion takes only a document id, with no user
        /// name or authorization.
        /// </summary>
        [WebMethod]
        public string Certificacion(string DTEFACTURAID)
        {
            class_Digifact mDigifact = new class_Digifact();
            return mDigifact.Certificacion(DTEFACTURAID);
        }
    }
}
