// Stand-in for Digifact's NUC API, the certifier of Guatemala's electronic invoices (FEL).
// It serves only the three endpoints that WS_Feel's class_Digifact calls: the Shared NIT/CUI
// lookup, the certification of a NUC document and its cancellation. It is not Digifact's code:
// it is written from what the service sends and reads. Documents live in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var datos = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json"))).RootElement;
var documentos = new ConcurrentDictionary<string, Documento>();
var ci = CultureInfo.InvariantCulture;
string Ahora() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
bool MismoNumero(string a, string b) => ulong.TryParse(a, out var x) && ulong.TryParse(b, out var y) && x == y;
bool EsContribuyente(string nit) => datos.GetProperty("Contribuyentes").EnumerateArray().Any(c => MismoNumero(c.GetProperty("ID").GetString()!, nit));

app.Use(async (ctx, next) =>
{
    if (string.IsNullOrEmpty(ctx.Request.Headers.Authorization)) ctx.Response.StatusCode = 401;
    else await next();
});

app.MapGet("/gt.com.apinuc/api/Shared", (string? DATA1, string? DATA2) =>
{
    var (lista, clave) = DATA1 == "SHARED_GETINFONITcom" ? ("Contribuyentes", "NIT|") : DATA1 == "SHARED_GETINFOCUI" ? ("Personas", "CUI|") : ("", "");
    var id = DATA2 != null && lista != "" && DATA2.StartsWith(clave) ? DATA2.Substring(clave.Length).Trim() : null;
    var hallados = id == null ? [] : datos.GetProperty(lista).EnumerateArray().Where(p => p.GetProperty("ID").GetString() == id)
        .Select(p => new { PAIS = "GT", NIT = id, NOMBRE = p.GetProperty("NOMBRE").GetString(), Direccion = p.GetProperty("Direccion").GetString(), DEPARTAMENTO = p.GetProperty("DEPARTAMENTO").GetString(), MUNICIPIO = p.GetProperty("MUNICIPIO").GetString() }).ToArray();
    var mensaje = hallados.Length > 0 ? "Consulta exitosa" : $"{clave.TrimEnd('|')} {id} no encontrado";
    return new { REQUEST_DATA = new[] { new { Respuesta = hallados.Length > 0 ? 1 : 0, Codigo = hallados.Length > 0 ? "1" : "0", Procesador = "NUC", Mensaje = mensaje, Descripcion = DATA1, Fecha = Ahora() } }, RESPONSE = hallados };
});

app.MapPost("/gt.com.apinuc/api/v2/transform/nuc", async (HttpRequest request, string? TAXID) =>
{
    var raiz = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Root!;
    string V(XElement e, string ruta) => ruta.Split('/').Aggregate(e, (x, n) => x.Element(n)!).Value;
    decimal D(XElement e, string ruta) => decimal.Parse(V(e, ruta), ci);
    object Rechazo(string mensaje, string descripcion) => new { code = 2, message = mensaje, description = descripcion };

    string vendedor = V(raiz, "Seller/TaxID"), comprador = V(raiz, "Buyer/TaxID");
    if (!MismoNumero(vendedor, TAXID ?? "")) return Rechazo("NIT del emisor no coincide", $"El NIT del emisor {vendedor} no es el de la solicitud {TAXID}");
    if (!EsContribuyente(comprador)) return Rechazo("NIT del receptor no válido", $"El NIT {comprador} no está registrado");
    decimal totalItems = 0, totalIva = 0;
    foreach (var item in raiz.Element("Items")!.Elements("Item"))
    {
        decimal total = D(item, "Totals/TotalItem"), iva = D(item, "Taxes/Tax/Amount");
        if (total != Math.Round(D(item, "Qty") * D(item, "Price") - D(item, "Discounts/Discount/Amount"), 2))
            return Rechazo("Total del ítem inválido", $"{V(item, "Description")}: TotalItem {total} no es Qty × Price − Discount");
        if (total != D(item, "Taxes/Tax/TaxableAmount") + iva)
            return Rechazo("Impuesto del ítem inválido", $"{V(item, "Description")}: TotalItem {total} no es TaxableAmount + Amount");
        totalItems += total;
        totalIva += iva;
    }
    if (totalItems != D(raiz, "Totals/GrandTotal/InvoiceTotal")) return Rechazo("Gran total inválido", $"La suma de los ítems {totalItems} no es el InvoiceTotal");
    if (totalIva != D(raiz, "Totals/TotalTaxes/TotalTax/Amount")) return Rechazo("Total de impuestos inválido", $"La suma del IVA de los ítems {totalIva} no es el TotalTax");

    var autorizacion = Guid.NewGuid().ToString().ToUpperInvariant();
    var emision = DateTime.Parse(V(raiz, "Header/IssuedDateTime"), ci);
    documentos[autorizacion] = new Documento(vendedor, comprador, emision);
    return new
    {
        code = 1, message = "Documento certificado exitosamente", authNumber = autorizacion, batch = autorizacion[..8],
        serial = Convert.ToUInt32(autorizacion.Substring(9, 4) + autorizacion.Substring(14, 4), 16).ToString(ci),
        issuedTimeStamp = emision.ToString("yyyy-MM-ddTHH:mm:ss"), enrolledTimeStamp = Ahora(),
        additionalInfo = new { acuseReciboSAT = Guid.NewGuid().ToString("N").ToUpperInvariant(), codigosSAT = "0" }
    };
});

app.MapPost("/gt.com.apinuc/api/CancelFelGT", async (HttpRequest request) =>
{
    var anula = (await JsonDocument.ParseAsync(request.Body)).RootElement;
    string C(string nombre) => anula.TryGetProperty(nombre, out var v) ? v.ToString() : "";
    var hallado = documentos.TryGetValue(C("Autorizacion"), out var documento);
    var motivo = !hallado ? $"La autorización {C("Autorizacion")} no existe"
        : !MismoNumero(C("Taxid"), documento!.Emisor) ? "El NIT del emisor no es el del documento"
        : !MismoNumero(C("IdReceptor"), documento.Receptor) ? "El receptor no es el del documento"
        : !DateTime.TryParse(C("FechaEmisionDocumentoAnular"), ci, out var fecha) || fecha != documento.Emision ? "La fecha de emisión no es la del documento"
        : string.IsNullOrWhiteSpace(C("MotivoAnulacion")) ? "El motivo de anulación es obligatorio"
        : documento.Anulado ? "El documento ya está anulado" : null;
    if (motivo != null) return (object)new { Codigo = 2, Mensaje = motivo };
    documento!.Anulado = true;
    return new { Codigo = 1, Mensaje = "Documento anulado exitosamente", AcuseReciboSAT = Guid.NewGuid().ToString("N").ToUpperInvariant(), Fecha_de_certificacion = Ahora() };
});

app.Run("http://127.0.0.1:5080");

record Documento(string Emisor, string Receptor, DateTime Emision)
{
    public bool Anulado { get; set; }
}
