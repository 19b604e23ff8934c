/*
 * Calls a remote e-invoicing API over HTTP with RestSharp and keeps a SQL Server invoice table in
 * step with its answers. Two lookups send a tax id as query parameters and return the last name
 * found in the JSON reply. Cancellation posts a JSON body and, when the reply code is 1, marks the
 * matching DteFactura row with state 3. Certification reads issuer settings from Clinica and the
 * invoice from VW_DteFactura, builds a Root object graph, writes it as XML to disk, posts that XML
 * and, on code 1, stores the returned authorization data with state 2.
 */
using System;
using System.Xml;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Net;
using WS_Feel.feel;
using WS_Feel.feel.CertificacionV2;

namespace WS_Feel.clases
{
    public class class_Digifact
    {
        /// <summary>
        /// Shared by AnulaFactura and Certificacion; each sets ConnectionString again before use.
        /// It is opened only around the update statements, because SqlDataAdapter.Fill opens a
        /// closed connection itself and closes it again afterwards.
        /// </summary>
        private SqlConnection sCon = new SqlConnection();
        private SqlCommand sCom = new SqlCommand();

        /// <summary>
        /// Sends a GET with the five values as query parameters and the caller's Authorization
        /// header, parses the JSON body and returns NOMBRE from the RESPONSE array. With several
        /// entries the loop overwrites the result each time, so the last one wins; an empty array
        /// returns the empty string.
        /// </summary>
        public string Consulta_Nit(string TAXID, string DATA1, string DATA2, string COUNTRY, string USERNAME, string AUTHORIZATION)
        {
            string respuesta = string.Empty;

            // The base address comes from app settings; for a GET, RestSharp appends the
            // parameters added below as a query string.
            RestClient restClient = new RestClient(ConfigurationManager.AppSettings["DigifactUrl"] + "/gt.com.apinuc/api/Shared?");

            RestRequest restRequest = new RestRequest();

            // The third argument asks RestSharp to URL-encode the value, so spaces or & in a value
            // are sent escaped.
            restRequest.AddParameter("TAXID", TAXID, true);
            restRequest.AddParameter("DATA1", DATA1, true);
            restRequest.AddParameter("DATA2", DATA2, true);
            restRequest.AddParameter("COUNTRY", COUNTRY, true);
            restRequest.AddParameter("USERNAME", USERNAME, true);
            restRequest.AddHeader("Authorization", AUTHORIZATION);


            RestResponse response = restClient.Get(restRequest);


            // Parsing expects a JSON body holding a RESPONSE array; only that array is read, not
            // REQUEST_DATA.
            Json_RespuestaNIT RespuestaNit = JsonConvert.DeserializeObject<Json_RespuestaNIT>(response.Content);
            foreach (RESPONSE_NIT contribuyente in RespuestaNit.RESPONSE)
            {
                respuesta = contribuyente.NOMBRE;
            }

            return respuesta;
        }

        /// <summary>
        /// Builds the same request against the same endpoint as Consulta_Nit; only the values
        /// passed in decide what is looked up. The reply is read through Json_RespuestaCUI, which
        /// has the same shape, and again the last NOMBRE wins.
        /// </summary>
        public string Consulta_Cui(string TAXID, string DATA1, string DATA2, string COUNTRY, string USERNAME, string AUTHORIZATION)
        {
            string respuesta = string.Empty;

            RestClient restClient = new RestClient(ConfigurationManager.AppSettings["DigifactUrl"] + "/gt.com.apinuc/api/Shared?");

            RestRequest restRequest = new RestRequest();

            restRequest.AddParameter("TAXID", TAXID, true);
            restRequest.AddParameter("DATA1", DATA1, true);
            restRequest.AddParameter("DATA2", DATA2, true);
            restRequest.AddParameter("COUNTRY", COUNTRY, true);
            restRequest.AddParameter("USERNAME", USERNAME, true);
            restRequest.AddHeader("Authorization", AUTHORIZATION);


            RestResponse response = restClient.Get(restRequest);


            Json_RespuestaCUI RespuestaCui = JsonConvert.DeserializeObject<Json_RespuestaCUI>(response.Content);
            foreach (RESPONSE_NIT persona in RespuestaCui.RESPONSE)
            {
                respuesta = persona.NOMBRE;
            }

            return respuesta;
        }

        /// <summary>
        /// Posts a cancellation request as JSON and returns the service's Mensaje whether or not it
        /// succeeded. Only a reply with Codigo 1 touches the database. In that case every
        /// DteFactura row whose DteFacturaAutorizacion equals AUTORIZACION gets state 3, the
        /// returned acknowledgement and the certification time.
        /// </summary>
        public string AnulaFactura(string pTAXID,
                                string AUTORIZACION,
                                string IDRECEPTOR,
                                DateTime FECHAEMISIONDOCUMENTOANULAR,
                                string MOTIVOANULACION,
                                string USERNAME,
                                string AUTHORIZATION)
        {
            // Set on every call because the same connection object also serves Certificacion.
            sCon.ConnectionString = ConfigurationManager.ConnectionStrings["GarreriaCloudDB"].ToString();
            sCom.Connection = sCon;
            sCom.CommandType = CommandType.Text;

            string respuesta = string.Empty;

            RestClient restClient = new RestClient(ConfigurationManager.AppSettings["DigifactUrl"] + "/gt.com.apinuc/api/CancelFelGT");

            RestRequest restRequest = new RestRequest();

            restRequest.AddHeader("Content-Type", "application/json");

            restRequest.AddHeader("Authorization", AUTHORIZATION);

            Json_AnulaFactura Anulacion = new Json_AnulaFactura();
            Anulacion.Taxid = pTAXID;
            Anulacion.Autorizacion = AUTORIZACION;
            Anulacion.IdReceptor = IDRECEPTOR;
            // Formatting and parsing back drops fractional seconds, so 14:05:09.734 is sent as
            // 14:05:09. The parsed value also has an unspecified DateTimeKind.
            Anulacion.FechaEmisionDocumentoAnular = Convert.ToDateTime(FECHAEMISIONDOCUMENTOANULAR.ToString("yyyy-MM-dd HH:mm:ss"));
            Anulacion.MotivoAnulacion = MOTIVOANULACION;
            Anulacion.Username = USERNAME;

            // The object is serialized with Json.NET and handed to AddBody as a finished string,
            // so Json.NET's handling of Json_AnulaFactura decides the JSON field names.
            string json = JsonConvert.SerializeObject(Anulacion);

            restRequest.AddBody(json);
            RestResponse response = restClient.Post(restRequest);

            // JsonConvert returns null for an empty body, and the Codigo check on the next line
            // would then throw.
            Json_RespuestaAnulaFactura Respuesta = JsonConvert.DeserializeObject<Json_RespuestaAnulaFactura>(response.Content);

            // Code 1 is the only value treated as success; any other code skips the update and
            // just returns the message.
            if (Respuesta.Codigo == 1)
            {
                sCom.Parameters.Clear();
                // The row is matched by authorization number, not by invoice id. State 3 is what
                // this method writes after a successful cancellation, as state 2 is what
                // Certificacion writes after certification.
                sCom.CommandText = "Update DteFactura set DteFacturaEstado = @DteFacturaEstado, DteFacturaAcuseAnulacion = @DteFacturaAcuseAnulacion, DteFacturaFechaHoraAnulacion = @DteFacturaFechaHoraAnulacion where DteFacturaAutorizacion = @DteFacturaAutorizacion ";
                sCom.Parameters.AddWithValue("@DteFacturaEstado", 3);
                sCom.Parameters.AddWithValue("@DteFacturaAcuseAnulacion", Respuesta.AcuseReciboSAT);
                sCom.Parameters.AddWithValue("@DteFacturaFechaHoraAnulacion", Respuesta.Fecha_de_certificacion);
                sCom.Parameters.AddWithValue("@DteFacturaAutorizacion", AUTORIZACION);
                sCon.Open();
                sCom.ExecuteNonQuery();
                sCon.Close();
            }

            respuesta = Respuesta.Mensaje;

            return respuesta;
        }

        /// <summary>
        /// Turns a stored invoice into a certification request and, on success, writes the returned
        /// authorization data back. The steps run in a fixed order: issuer settings, invoice
        /// header, line count, lines, totals, amount text, extra document data, XML file, HTTP
        /// post, database update, response file. DTEFACTURAID must be numeric, or Convert.ToInt64
        /// throws FormatException. The return value is either a success sentence with the
        /// authorization number or the service's message.
        /// </summary>
        public string Certificacion(string DTEFACTURAID)
        {
            string respuesta = string.Empty;

            long idFactura = Convert.ToInt64(DTEFACTURAID);

            sCon.ConnectionString = ConfigurationManager.ConnectionStrings["GarreriaCloudDB"].ToString();
            sCom.Connection = sCon;
            sCom.CommandType = CommandType.Text;

            decimal Iva = 0;

            decimal mCantidad = 0;
            decimal mNeto = 0;
            decimal mIva = 0;
            decimal mDescuento = 0;
            decimal mPrecio = 0;
            decimal mLinea = 0;
            // Running sums over all lines. They must start at zero because the line loop only adds
            // to them, and they become the document's total tax and grand total.
            decimal mTotalIva = 0;
            decimal mTotalLinea = 0;
            // Index into arrDetalles, advanced once per detail row.
            int pos = 0;
            DateTime mFechaHora;
            string mDocumento = string.Empty;
            string mFechaHoraD = string.Empty;
            string mNombre = string.Empty;
            string mDireccion = string.Empty;
            string mLocalidad = string.Empty;
            string mCorreo = string.Empty;

            string mNit = string.Empty;
            string mEstablecimiento = string.Empty;
            string mEstablecimientoTexto = string.Empty;
            string mPostal = string.Empty;
            string mAutorizacion = string.Empty;
            string mUsuario = string.Empty;
            string mMonedaCod = string.Empty;
            string mNombreClinica = string.Empty;
            string mDirectorio = string.Empty;

            string mNombreReceptor = string.Empty;
            string mCorreoReceptor = string.Empty;
            string mDireccionReceptor = string.Empty;
            string mPostalReceptor = string.Empty;

            string mTipoLinea = string.Empty;
            string mUnidadMedida = string.Empty;
            string mDescripcion = string.Empty;
            string mCantidadLetras = string.Empty;


            sCom.Parameters.Clear();
            // Clinica is read without a filter, and the loop keeps the last row's values, so the
            // issuer settings are expected in a single row. Columns are read by position, so the
            // SELECT list must keep the order that indexes 0 to 13 assume.
            sCom.CommandText = " Select CertificadorNombre, CertificadorNit, CertificadorUsuario, CertificadorCorreo, CertificadorEstablecimiento, CertificadorPaisCodigo, ClinicaIva, ClinicaNombre, " +
                               " ClinicaDireccion, CodigoPostalCodigo, CertificadorAutorizacion, CertificadorMonedaCodigo, CertificadorEstablecimientoNombre, CertificadorDirectorio " +
                               " from Clinica ";

            DataTable mtbClinica = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(sCom);

            da.Fill(mtbClinica);
            foreach (DataRow mItem in mtbClinica.Rows)
            {
                mNombre = mItem[0].ToString();
                mNit = mItem[1].ToString();
                mUsuario = mItem[2].ToString();
                mCorreo = mItem[3].ToString();
                mEstablecimiento = mItem[4].ToString();

                mLocalidad = mItem[5].ToString();
                Iva = Convert.ToDecimal(mItem[6].ToString());
                mNombreClinica = mItem[7].ToString();
                mDireccion = mItem[8].ToString();
                mPostal = mItem[9].ToString();

                // The Authorization value and the output directory also come from this row, so the
                // request at the end needs no credentials from the caller.
                mAutorizacion = mItem[10].ToString();
                mMonedaCod = mItem[11].ToString();
                mEstablecimientoTexto = mItem[12].ToString();
                mDirectorio = mItem[13].ToString();
            }
            mtbClinica.Reset();

            sCom.Parameters.Clear();
            // DISTINCT collapses the view's per-line rows to one header row; if header values
            // still differ between lines, the last row read wins.
            sCom.CommandText = "Select distinct DteFacturaFechaHora, DteFacturaDocumento, DteFacturaNombre, DteClienteDireccion, CodigoPostalCodigo, DteClienteCorreo from VW_DteFactura where DteFacturaId = @DteFacturaId ";
            sCom.Parameters.AddWithValue("@DteFacturaId", idFactura);
            DataTable mtb = new DataTable();
            da = new SqlDataAdapter(sCom);

            da.Fill(mtb);

            foreach (DataRow mItem in mtb.Rows)
            {
                mFechaHoraD = mItem[0].ToString();
                mDocumento = mItem[1].ToString();
                mNombreReceptor = mItem[2].ToString();
                mDireccionReceptor = mItem[3].ToString();
                mPostalReceptor = mItem[4].ToString();
                mCorreoReceptor = mItem[5].ToString();
            }

            // An id with no rows leaves mFechaHoraD empty, and Convert.ToDateTime then throws
            // FormatException, so an unknown invoice stops here before any file or request is
            // made.
            mFechaHora = Convert.ToDateTime(mFechaHoraD);

            // Enum ToString yields the member name, so after ToUpper the header DocType is FACT.
            string mClaseDocumento = TipoDocumento.Fact.ToString();


            Root mRoot = new Root();
            mRoot.Version = 1.00m;
            mRoot.CountryCode = mLocalidad;

            RootHeader mRootHeader = new RootHeader();

            mRootHeader.DocType = mClaseDocumento.ToUpper();
            mRootHeader.IssuedDateTime = mFechaHora;
            mRootHeader.Currency = mMonedaCod;

            mRoot.Header = mRootHeader;

            RootSeller mRootSeller = new RootSeller();
            // The NIT must be digits only and fit in a UInt32; a hyphen or a letter makes
            // Convert.ToUInt32 throw.
            mRootSeller.TaxID = Convert.ToUInt32(mNit);

            RootSellerTaxIDAdditionalInfoInfo mRootSellerTaxIDAdditionalInfoInfo = new RootSellerTaxIDAdditionalInfoInfo();
            // Name and Value are constants, so every invoice carries the same affiliation entry
            // whatever the Clinica row holds.
            mRootSellerTaxIDAdditionalInfoInfo.Name = "AfiliacionIVA";
            mRootSellerTaxIDAdditionalInfoInfo.Value = "GEN";

            RootSellerTaxIDAdditionalInfo mRootSellerTaxIDAdditionalInfo = new RootSellerTaxIDAdditionalInfo();
            mRootSellerTaxIDAdditionalInfo.Info = mRootSellerTaxIDAdditionalInfoInfo;

            mRootSeller.TaxIDAdditionalInfo = mRootSellerTaxIDAdditionalInfo;

            mRootSeller.Name = mNombre;

            RootSellerContactEmailList mRootSellerContactEmailList = new RootSellerContactEmailList();
            mRootSellerContactEmailList.Email = mCorreo;

            RootSellerContact mRootSellerContact = new RootSellerContact();
            mRootSellerContact.EmailList = mRootSellerContactEmailList;

            mRootSeller.Contact = mRootSellerContact;

            // Two phrase entries with constant Data and Value, not read from the database.
            RootSellerInfo[] mRootSellerInfo = new RootSellerInfo[2];

            mRootSellerInfo[0] = new RootSellerInfo();
            mRootSellerInfo[0].Name = "TipoFrase";
            mRootSellerInfo[0].Data = 1;
            mRootSellerInfo[0].Value = 1;

            mRootSellerInfo[1] = new RootSellerInfo();
            mRootSellerInfo[1].Name = "Escenario";
            mRootSellerInfo[1].Data = 1;
            mRootSellerInfo[1].Value = 2;

            mRootSeller.AdditionlInfo = mRootSellerInfo;

            RootSellerBranchInfo mRootSellerBranchInfo = new RootSellerBranchInfo();
            // Parsed as UInt16 and then cast to byte. Values 0 to 255 pass unchanged; in the
            // default unchecked context larger values keep only the low byte, so 300 becomes 44.
            mRootSellerBranchInfo.Code = (byte)Convert.ToUInt16(mEstablecimiento);
            mRootSellerBranchInfo.Name = mEstablecimientoTexto;
            RootSellerBranchInfoAddressInfo mRootSellerBranchInfoAddressInfo = new RootSellerBranchInfoAddressInfo();
            mRootSellerBranchInfoAddressInfo.Address = mDireccion;
            // City takes the postal code as a number, so 01001 is sent as 1001. A non-numeric code
            // or one above 65535 throws.
            mRootSellerBranchInfoAddressInfo.City = Convert.ToUInt16(mPostal);
            // District and State are fixed strings; only Address, City and Country vary with the
            // issuer.
            mRootSellerBranchInfoAddressInfo.District = "Guatemala";
            mRootSellerBranchInfoAddressInfo.State = "Guatemala";
            mRootSellerBranchInfoAddressInfo.Country = mLocalidad;


            mRootSellerBranchInfo.AddressInfo = mRootSellerBranchInfoAddressInfo;

            mRootSeller.BranchInfo = mRootSellerBranchInfo;

            mRoot.Seller = mRootSeller;

            RootBuyer mRootBuyer = new RootBuyer();
            // The receiver's document column must also be a plain number within UInt32 range, or
            // the conversion throws.
            mRootBuyer.TaxID = Convert.ToUInt32(mDocumento);
            mRootBuyer.Name = mNombreReceptor;

            RootBuyerContactEmailList mRootBuyerContactEmailList = new RootBuyerContactEmailList();
            mRootBuyerContactEmailList.Email = mCorreoReceptor;

            RootBuyerContact mRootBuyerContact = new RootBuyerContact();
            mRootBuyerContact.EmailList = mRootBuyerContactEmailList;

            mRootBuyer.Contact = mRootBuyerContact;

            RootBuyerAddressInfo mRootBuyerAddressInfo = new RootBuyerAddressInfo();
            mRootBuyerAddressInfo.Address = mDireccionReceptor;
            // Same numeric rule as the seller's city: the receiver's postal code is parsed as
            // UInt16.
            mRootBuyerAddressInfo.City = Convert.ToUInt16(mPostalReceptor);
            mRootBuyerAddressInfo.District = "Guatemala";
            mRootBuyerAddressInfo.State = "Guatemala";
            // The buyer's country is copied from the issuer's country code, not from any receiver
            // column.
            mRootBuyerAddressInfo.Country = mLocalidad;

            mRootBuyer.AddressInfo = mRootBuyerAddressInfo;

            mRoot.Buyer = mRootBuyer;

            int mRenglones = 0;

            sCom.Parameters.Clear();
            // The count sizes the item array before the lines are read. The line query below
            // filters on the same id; if it returned more rows than counted, arrDetalles[pos]
            // would run past the end. The count is reused for NumeroLinea.
            sCom.CommandText = "select count(*) from VW_DteFactura where DteFacturaId = @DteFacturaId ";
            sCom.Parameters.AddWithValue("@DteFacturaId", idFactura);
            DataTable mLineasD = new DataTable();
            da = new SqlDataAdapter(sCom);

            da.Fill(mLineasD);
            foreach (DataRow mItem in mLineasD.Rows)
            {
                mRenglones = Convert.ToInt32(mItem[0].ToString());
            }

            RootItem[] arrDetalles = new RootItem[mRenglones];


            sCom.Parameters.Clear();
            // Type, unit and discount are constants in the SELECT, so every line is sent as
            // Servicio in UNI with zero discount. The remaining columns are read by positions 3 to
            // 8.
            sCom.CommandText = "select 'Servicio' as DteFacturaDetalleTipo, 'UNI' as DteFacturaUM, 0 as DteFacturaDescuento, DteFacturaDescripcion, DteFacturaCantidad, DteFacturaPrecio, DteFacturaTotalNeto, DteFacturaTotalIva, DteFacturaTotalL from VW_DteFactura where DteFacturaId = @DteFacturaId ";
            sCom.Parameters.AddWithValue("@DteFacturaId", idFactura);

            DataTable mtbDetalle = new DataTable();
            da = new SqlDataAdapter(sCom);
            da.Fill(mtbDetalle);

            foreach (DataRow mItem in mtbDetalle.Rows)
            {
                mTipoLinea = mItem[0].ToString();
                mUnidadMedida = mItem[1].ToString();
                mDescuento = Convert.ToDecimal(mItem[2].ToString());
                mDescripcion = mItem[3].ToString();
                mCantidad = Convert.ToDecimal(mItem[4].ToString());
                mPrecio = Convert.ToDecimal(mItem[5].ToString());
                mNeto = Convert.ToDecimal(mItem[6].ToString());
                mIva = Convert.ToDecimal(mItem[7].ToString());
                mLinea = Convert.ToDecimal(mItem[8].ToString());
                // Example: lines with IVA 12.00 and 6.00 and totals 112.00 and 56.00 end with
                // mTotalIva 18.00 and mTotalLinea 168.00.
                mTotalIva = mTotalIva + mIva;
                mTotalLinea = mTotalLinea + mLinea;

                arrDetalles[pos] = new RootItem();
                arrDetalles[pos].Type = mTipoLinea;
                arrDetalles[pos].Description = mDescripcion;
                arrDetalles[pos].Qty = mCantidad;
                arrDetalles[pos].UnitOfMeasure = mUnidadMedida;
                arrDetalles[pos].Price = mPrecio;

                RootItemDiscountsDiscount mRootItemDiscountsDiscount = new RootItemDiscountsDiscount();
                // Formatting to two decimals and parsing back rounds the amount, so 2.499 becomes
                // 2.50. With the constant 0 from the query it is always 0.00.
                mRootItemDiscountsDiscount.Amount = Convert.ToDecimal(string.Format("{0:0.00}", mDescuento));

                RootItemDiscounts mRootItemDiscounts = new RootItemDiscounts();
                mRootItemDiscounts.Discount = mRootItemDiscountsDiscount;

                arrDetalles[pos].Discounts = mRootItemDiscounts;

                RootItemTaxesTax mRootItemTaxesTax = new RootItemTaxesTax();
                // Each line carries one tax entry with code 1, labelled IVA. TaxableAmount is the
                // net column and Amount the IVA column, both taken as stored and not recomputed.
                mRootItemTaxesTax.Code = 1;
                mRootItemTaxesTax.Description = "IVA";
                mRootItemTaxesTax.TaxableAmount = mNeto;
                mRootItemTaxesTax.Amount = mIva;

                RootItemTaxes mRootItemTaxes = new RootItemTaxes();
                mRootItemTaxes.Tax = mRootItemTaxesTax;

                arrDetalles[pos].Taxes = mRootItemTaxes;

                RootItemTotals mRootItemTotals = new RootItemTotals();
                // The line total is copied from the view; nothing checks it against Qty times
                // Price minus discount.
                mRootItemTotals.TotalItem = mLinea;

                arrDetalles[pos].Totals = mRootItemTotals;

                pos++;
            }

            mRoot.Items = arrDetalles;

            RootTotalsTotalTaxesTotalTax mRootTotalsTotalTaxesTotalTax = new RootTotalsTotalTaxesTotalTax();
            mRootTotalsTotalTaxesTotalTax.Description = "IVA";
            // Document totals are the sums built in the loop, so they agree with the item lines.
            mRootTotalsTotalTaxesTotalTax.Amount = mTotalIva;
            RootTotalsTotalTaxes mRootTotalsTotalTaxes = new RootTotalsTotalTaxes();
            mRootTotalsTotalTaxes.TotalTax = mRootTotalsTotalTaxesTotalTax;

            RootTotals mRootTotals = new RootTotals();
            mRootTotals.TotalTaxes = mRootTotalsTotalTaxes;

            RootTotalsGrandTotal mRootTotalsGrandTotal = new RootTotalsGrandTotal();
            mRootTotalsGrandTotal.InvoiceTotal = mTotalLinea;

            mRootTotals.GrandTotal = mRootTotalsGrandTotal;

            mRoot.Totals = mRootTotals;

            sCom.Parameters.Clear();
            // A SQL Server scalar function turns the grand total into text, and the loop keeps its
            // single result for CANTIDAD_LETRAS.
            sCom.CommandText = "Select dbo.cm_fn_numeros_letras(@DteFacturaTotalL) ";
            sCom.Parameters.AddWithValue("@DteFacturaTotalL", mTotalLinea);
            da = new SqlDataAdapter(sCom);

            DataTable mCantLetras = new DataTable();
            da.Fill(mCantLetras);
            foreach (DataRow mItem in mCantLetras.Rows)
            {
                mCantidadLetras = mItem[0].ToString();
            }


            RootAdditionalDocumentInfoAdditionalInfo mRootAdditionalDocumentInfoAdditionalInfo = new RootAdditionalDocumentInfoAdditionalInfo();
            // Narrowing the long id to uint keeps only the low 32 bits; ids up to 4294967295 are
            // sent unchanged.
            mRootAdditionalDocumentInfoAdditionalInfo.Code = (uint)idFactura;
            mRootAdditionalDocumentInfoAdditionalInfo.Type = "ADENDA";

            // Two groups are built: one holding OBSERVACIONES and CANTIDAD_LETRAS, and one holding
            // four auxiliary detail entries. Both go into infoAdicional.
            RootAdditionalDocumentInfoAdditionalInfoDataInfo[] mInformacionAdicionalA = new RootAdditionalDocumentInfoAdditionalInfoDataInfo[2];
            RootAdditionalDocumentInfoAdditionalInfoData[] infoAdicional = new RootAdditionalDocumentInfoAdditionalInfoData[2];

            mInformacionAdicionalA[0] = new RootAdditionalDocumentInfoAdditionalInfoDataInfo();
            mInformacionAdicionalA[0].Name = "OBSERVACIONES";
            mInformacionAdicionalA[0].Value = "-";

            mInformacionAdicionalA[1] = new RootAdditionalDocumentInfoAdditionalInfoDataInfo();
            mInformacionAdicionalA[1].Name = "CANTIDAD_LETRAS";
            mInformacionAdicionalA[1].Value = mCantidadLetras;

            infoAdicional[0] = new RootAdditionalDocumentInfoAdditionalInfoData();
            infoAdicional[0].Name = "INFORMACION_ADICIONAL";
            infoAdicional[0].Info = mInformacionAdicionalA;

            RootAdditionalDocumentInfoAdditionalInfoDataInfo[] mInformacionAdicionalD = new RootAdditionalDocumentInfoAdditionalInfoDataInfo[4];

            mInformacionAdicionalD[0] = new RootAdditionalDocumentInfoAdditionalInfoDataInfo();
            mInformacionAdicionalD[0].Name = "NumeroLinea";
            // Holds the total line count from the count query, not a per-line number.
            mInformacionAdicionalD[0].Value = mRenglones.ToString();

            mInformacionAdicionalD[1] = new RootAdditionalDocumentInfoAdditionalInfoDataInfo();
            mInformacionAdicionalD[1].Name = "Descripcion_Adicional";
            mInformacionAdicionalD[1].Value = "-";

            mInformacionAdicionalD[2] = new RootAdditionalDocumentInfoAdditionalInfoDataInfo();
            mInformacionAdicionalD[2].Name = "CodigoEAN";
            mInformacionAdicionalD[2].Value = "00010";

            mInformacionAdicionalD[3] = new RootAdditionalDocumentInfoAdditionalInfoDataInfo();
            mInformacionAdicionalD[3].Name = "CategoriaAdicional";
            mInformacionAdicionalD[3].Value = "-";

            infoAdicional[1] = new RootAdditionalDocumentInfoAdditionalInfoData();
            infoAdicional[1].Name = "DetallesAux_Detalle";
            infoAdicional[1].Info = mInformacionAdicionalD;

            mRootAdditionalDocumentInfoAdditionalInfo.AditionalData = infoAdicional;

            RootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo mRootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo = new RootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo();
            RootAdditionalDocumentInfoAdditionalInfoAditionalInfo mRootAdditionalDocumentInfoAdditionalInfoAditionalInfo = new RootAdditionalDocumentInfoAdditionalInfoAditionalInfo();
            mRootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo.Name = "VALIDAR_REFERENCIA_INTERNA";
            // A constant name/value pair sent on every document.
            mRootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo.Value = "NO_VALIDAR";
            mRootAdditionalDocumentInfoAdditionalInfoAditionalInfo.Info = mRootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo;

            mRootAdditionalDocumentInfoAdditionalInfo.AditionalInfo = mRootAdditionalDocumentInfoAdditionalInfoAditionalInfo;

            RootAdditionalDocumentInfo mRootAdditionalDocumentInfo = new RootAdditionalDocumentInfo();
            mRootAdditionalDocumentInfo.AdditionalInfo = mRootAdditionalDocumentInfoAdditionalInfo;


            mRoot.AdditionalDocumentInfo = mRootAdditionalDocumentInfo;

            // The escaped backslash puts a path separator before a literal n, so invoice 57 is
            // written as n57_PETICION.xml inside the configured directory. The directory must
            // exist or StreamWriter throws; an existing file is overwritten.
            string fileSpec = string.Format("{0}\\n{1}_PETICION.xml", mDirectorio, DTEFACTURAID);

            // XmlSerializer shapes the elements from the attributes on Root and its member types.
            XmlSerializer xsSubmit = new XmlSerializer(typeof(Root));

            // The using block flushes and closes the file before it is read back below.
            using (TextWriter writer = new StreamWriter(fileSpec))
            {
                xsSubmit.Serialize(writer, mRoot);
            }

            XmlDocument document = new XmlDocument();
            // Loading without PreserveWhitespace drops the serializer's indentation, so OuterXml
            // is a compact string. The file stays on disk as a copy of the request.
            document.LoadXml(File.ReadAllText(fileSpec));
            string xmlString = document.OuterXml;

            // MaxTimeout of -1 removes RestSharp's time limit, so this thread waits until the
            // server answers or the connection fails.
            var options = new RestClientOptions(ConfigurationManager.AppSettings["DigifactUrl"])
            {
                MaxTimeout = -1,
            };

            var client = new RestClient(options);

            // NIT and user are joined into the query string as they are, without encoding; FORMAT
            // is a fixed list.
            var restRequest = new RestRequest("/gt.com.apinuc/api/v2/transform/nuc?TAXID=" + mNit + "&FORMAT=PDF|HTML|XML&USERNAME=" + mUsuario, Method.Post);

            restRequest.AddHeader("Content-type", "application/xml");
            // Unlike AnulaFactura, the Authorization value comes from the Clinica row, not from
            // the caller.
            restRequest.AddHeader("Authorization", mAutorizacion);
            // With ParameterType.RequestBody the XML string becomes the raw request body, sent as
            // application/xml.
            restRequest.AddParameter("application/xml", xmlString, ParameterType.RequestBody);
            RestResponse response = client.Execute(restRequest);

            Json_RespuestaFACTURA Facturacion = JsonConvert.DeserializeObject<Json_RespuestaFACTURA>(response.Content);

            // This parse supplies code, authNumber, batch, serial, additionalInfo.acuseReciboSAT,
            // enrolledTimeStamp and message for the steps below.
            feel.CertificaFactura.Json_CertificaFactura Certifica = JsonConvert.DeserializeObject<feel.CertificaFactura.Json_CertificaFactura>(response.Content);


            // Code 1 means success, as in AnulaFactura. Any other value returns the service's
            // message and leaves the row and the disk untouched.
            if (Certifica.code == 1)
            {
                sCom.Parameters.Clear();
                // The row is updated by id with state 2, storing batch as DteFacturaSerie and
                // serial as DteFacturaNumero. The authorization number saved here is the value
                // AnulaFactura later matches on.
                sCom.CommandText = " Update DteFactura set DteFacturaAutorizacion = @DteFacturaAutorizacion, DteFacturaSerie = @DteFacturaSerie, DteFacturaNumero = @DteFacturaNumero, " +
                                                           " DteFacturaAcuse = @DteFacturaAcuse, DteFacturaFechaHoraCertifica = @DteFacturaFechaHoraCertifica, DteFacturaEstado = @DteFacturaEstado " +
                                                           " where DteFacturaId = @DteFacturaId ";
                sCom.Parameters.AddWithValue("@DteFacturaId", idFactura);
                sCom.Parameters.AddWithValue("@DteFacturaAutorizacion", Certifica.authNumber);
                sCom.Parameters.AddWithValue("@DteFacturaSerie", Certifica.batch);
                sCom.Parameters.AddWithValue("@DteFacturaNumero", Certifica.serial);
                // additionalInfo is read directly, so a success reply without that object throws
                // NullReferenceException before the update runs.
                sCom.Parameters.AddWithValue("@DteFacturaAcuse", Certifica.additionalInfo.acuseReciboSAT);
                sCom.Parameters.AddWithValue("@DteFacturaFechaHoraCertifica", Certifica.enrolledTimeStamp);
                sCom.Parameters.AddWithValue("@DteFacturaEstado", 2);
                sCon.Open();
                sCom.ExecuteNonQuery();
                sCon.Close();
                respuesta = "Factura certificada exitosamente. Autorización: " + Certifica.authNumber;


                // Uses the same separator-plus-n naming as the request file, giving
                // n57_RESPUESTA.json next to n57_PETICION.xml.
                string fileSpec1 = string.Format("{0}\\n{1}_RESPUESTA.json", mDirectorio, DTEFACTURAID);

                // The file is written after the database update. An IO error here therefore throws
                // even though the invoice is already stored as certified. The second Close in
                // finally does no harm, since a StreamWriter may be closed more than once.
                TextWriter tw = null;
                try
                {
                    // What is saved is Certifica serialized again, not the raw response text, so
                    // JSON members with no matching property are lost.
                    string json1 = JsonConvert.SerializeObject(Certifica);
                    tw = new StreamWriter(fileSpec1, false);
                    tw.Write(json1);
                    tw.Close();
                }
                finally
                {
                    if (tw != null) tw.Close();
                }
            }
            else
            {
                respuesta = Certifica.message;
            }

            return respuesta;
        }
    }
}
