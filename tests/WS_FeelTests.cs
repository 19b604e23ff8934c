// WS_Feel's jobs through the started service (./run.sh test): form POSTs to /WS_Feel.asmx/Method,
// the database read and written with Npgsql.
using System.Xml.Linq;
using Npgsql;
using Xunit;

public class WS_FeelTests
{
    const string Clinica = "107346834";
    static readonly HttpClient http = new();

    /// <summary>
    /// Posts the fields as a form and returns the concatenated text of the response's XML root, so
    /// a one-element answer such as a wrapped string comes back as that plain string.
    /// </summary>
    static async Task<string> Llamar(string metodo, params (string, string)[] campos)
    {
        var respuesta = await http.PostAsync("http://127.0.0.1:8080/WS_Feel.asmx/" + metodo,
            new FormUrlEncodedContent(campos.Select(c => KeyValuePair.Create(c.Item1, c.Item2))));
        return XElement.Parse(await respuesta.Content.ReadAsStringAsync()).Value;
    }

    static Task<string> Consulta(string metodo, string data1, string data2) =>
        Llamar(metodo, ("TAXID", Clinica), ("DATA1", data1), ("DATA2", data2), ("COUNTRY", "GT"), ("USERNAME", "GARRERIA"), ("AUTHORIZATION", "token"));

    static Task<string> Anula(string autorizacion, string receptor) =>
        Llamar("AnulaFactura", ("pTAXID", Clinica), ("AUTORIZACION", autorizacion), ("IDRECEPTOR", receptor), ("FECHAEMISIONDOCUMENTOANULAR", "2026-12-10 09:30:00"),
            ("MOTIVOANULACION", "Datos del cliente errados"), ("USERNAME", "GARRERIA"), ("AUTHORIZATION", "token"));

    /// <summary>
    /// Turns each interpolated hole into a positional parameter: $"... where DteFacturaId = {id}"
    /// becomes "... where DteFacturaId = $1", with id added as the first unnamed parameter. Quoted
    /// literals stay as SQL text. Each call opens and disposes its own connection.
    /// </summary>
    static string? Sql(FormattableString sql)
    {
        using var con = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=garreriaclouddb");
        con.Open();
        var cmd = new NpgsqlCommand(string.Format(sql.Format, Enumerable.Range(1, sql.ArgumentCount).Select(i => (object)("$" + i)).ToArray()), con);
        foreach (var valor in sql.GetArguments()) cmd.Parameters.Add(new NpgsqlParameter { Value = valor });
        // Gives the first column of the first row, or null when the query returns no row.
        return cmd.ExecuteScalar()?.ToString();
    }

    // A pending invoice of the buyer with its lines (quantity, price, net, VAT, total); answers its id
    static long Factura(string nit, params (decimal, decimal, decimal, decimal, decimal)[] lineas)
    {
        // A random id lets each test insert its own invoice, with only a small chance of clashing
        // with rows left by earlier runs.
        long id = Random.Shared.NextInt64(1, uint.MaxValue);
        // This insert is positional, so the seven values fill DteFactura's first seven columns in
        // table order and the remaining columns, state included, take their defaults.
        Sql($"insert into DteFactura values ({id}, '2026-12-10 09:30:00', {nit}, 'PEREZ LOPEZ, JUAN CARLOS', '12 CALLE 3-20', '01010', 'juan@example.com')");
        foreach (var (cantidad, precio, neto, iva, total) in lineas)
            Sql($"insert into DteFacturaDetalle (DteFacturaId, DteFacturaDescripcion, DteFacturaCantidad, DteFacturaPrecio, DteFacturaTotalNeto, DteFacturaTotalIva, DteFacturaTotalL) values ({id}, 'CONSULTA', {cantidad}, {precio}, {neto}, {iva}, {total})");
        return id;
    }

    /// <summary>
    /// concat_ws skips NULL arguments, so an invoice with no authorization reads as "1|f" instead
    /// of three parts; the boolean prints as t or f.
    /// </summary>
    static string? Estado(long id) => Sql($"select concat_ws('|', DteFacturaEstado, DteFacturaAutorizacion, DteFacturaAcuseAnulacion is not null) from DteFactura where DteFacturaId = {id}");

    static async Task<string> Certificada()
    {
        // One line whose net 89.29 plus VAT 10.71 equals its total of 100, which is 1 × 100, so it
        // passes the certifier's item and grand-total checks.
        long id = Factura("12345678", (1, 100, 89.29m, 10.71m, 100));
        await Llamar("Certificacion", ("DTEFACTURAID", id.ToString()));
        return Sql($"select DteFacturaAutorizacion from DteFactura where DteFacturaId = {id}")!;
    }

    [Fact]
    public async Task Consulta_Nit_registrado() => Assert.Equal("PEREZ LOPEZ, JUAN CARLOS", await Consulta("Consulta_Nit", "SHARED_GETINFONITcom", "NIT|12345678"));

    [Fact]
    public async Task Consulta_Nit_desconocido() => Assert.Equal("", await Consulta("Consulta_Nit", "SHARED_GETINFONITcom", "NIT|99999"));

    [Fact]
    public async Task Consulta_Cui_registrado() => Assert.Equal("MARIA JOSE GARCIA RAMIREZ", await Consulta("Consulta_Cui", "SHARED_GETINFOCUI", "CUI|2456789010101"));

    [Fact]
    public async Task Certificacion_certifica_y_guarda()
    {
        // 2 × 500 = 1000 = 892.86 + 107.14 and 120.50 = 107.59 + 12.91, so the grand total is
        // 1120.50, the amount spelled out in the request file checked below.
        long id = Factura("12345678", (2, 500, 892.86m, 107.14m, 1000), (1, 120.50m, 107.59m, 12.91m, 120.50m));
        var respuesta = await Llamar("Certificacion", ("DTEFACTURAID", id.ToString()));
        var autorizacion = Sql($"select DteFacturaAutorizacion from DteFactura where DteFacturaId = {id}")!;
        Assert.Equal("Factura certificada exitosamente. Autorización: " + autorizacion, respuesta);
        // Rebuilds the serial the certifier derives: characters 9–12 and 14–17 of the GUID are
        // read as one hex number, so an authorization starting "XXXXXXXX-1A2B-3C4D" gives
        // 0x1A2B3C4D = 439041101. The series is the first eight characters.
        var numero = Convert.ToUInt32(autorizacion.Substring(9, 4) + autorizacion.Substring(14, 4), 16);
        Assert.Equal($"2|{autorizacion[..8]}|{numero}|t|t", Sql($"select concat_ws('|', DteFacturaEstado, DteFacturaSerie, DteFacturaNumero, DteFacturaAcuse <> '', DteFacturaFechaHoraCertifica > now() - interval '1 hour') from DteFactura where DteFacturaId = {id}"));
        // The expected path is /tmp/ followed by a backslash, the letter n and the invoice id,
        // since "\\" here is an escaped backslash.
        Assert.Contains("Value=\"MIL CIENTO VEINTE QUETZALES CON 50/100\"", File.ReadAllText($"/tmp/\\n{id}_PETICION.xml"));
        Assert.Contains(autorizacion, File.ReadAllText($"/tmp/\\n{id}_RESPUESTA.json"));
    }

    [Fact]
    public async Task Certificacion_rechazada_deja_la_factura()
    {
        // A total of 90 against 1 × 100 fails the item-total check; the test expects the
        // certifier's message to come back unchanged.
        long mal = Factura("12345678", (1, 100, 89.29m, 10.71m, 90));
        Assert.Equal("Total del ítem inválido", await Llamar("Certificacion", ("DTEFACTURAID", mal.ToString())));
        // NIT 55555 is not among the certifier's taxpayers, so the buyer check rejects it.
        long otro = Factura("55555", (1, 100, 89.29m, 10.71m, 100));
        Assert.Equal("NIT del receptor no válido", await Llamar("Certificacion", ("DTEFACTURAID", otro.ToString())));
        // Both invoices remain in state 1, with no authorization stored.
        Assert.Equal("1|f", Estado(mal));
        Assert.Equal("1|f", Estado(otro));
    }

    [Fact]
    public async Task AnulaFactura_anula_y_guarda()
    {
        var autorizacion = await Certificada();
        // The date sent by Anula is the same one Factura writes as the issue date, and 12345678 is
        // the buyer, so every check of the cancellation passes; state 3 marks a cancelled invoice.
        Assert.Equal("Documento anulado exitosamente", await Anula(autorizacion, "12345678"));
        Assert.Equal("3|t|t", Sql($"select concat_ws('|', DteFacturaEstado, DteFacturaAcuseAnulacion <> '', DteFacturaFechaHoraAnulacion > now() - interval '1 hour') from DteFactura where DteFacturaAutorizacion = {autorizacion}"));
    }

    [Fact]
    public async Task AnulaFactura_rechazada_deja_la_factura()
    {
        var autorizacion = await Certificada();
        // A wrong receiver fails the receiver check, and a fresh GUID was never certified.
        Assert.Equal("El receptor no es el del documento", await Anula(autorizacion, "76543210"));
        var desconocida = Guid.NewGuid().ToString().ToUpperInvariant();
        Assert.Equal($"La autorización {desconocida} no existe", await Anula(desconocida, "12345678"));
        // After both rejections the invoice stays certified (state 2) with its authorization and
        // no cancellation receipt.
        Assert.Equal($"2|{autorizacion}|f", Sql($"select concat_ws('|', DteFacturaEstado, DteFacturaAutorizacion, DteFacturaAcuseAnulacion is not null) from DteFactura where DteFacturaAutorizacion = {autorizacion}"));
    }

    [Fact]
    public void Numeros_letras()
    {
        // The integer part is spelled in words, followed by the cents as two digits over 100. The
        // examples show QUETZAL singular for one, and DE added before QUETZALES only for a whole
        // number of millions, as with 2000000 but not 21345678.99.
        Assert.Equal("MIL CIENTO VEINTE QUETZALES CON 50/100", Sql($"select dbo.cm_fn_numeros_letras(1120.50)"));
        Assert.Equal("UN QUETZAL CON 05/100", Sql($"select dbo.cm_fn_numeros_letras(1.05)"));
        Assert.Equal("CIEN MIL QUETZALES CON 00/100", Sql($"select dbo.cm_fn_numeros_letras(100000)"));
        Assert.Equal("VEINTIUN MILLONES TRESCIENTOS CUARENTA Y CINCO MIL SEISCIENTOS SETENTA Y OCHO QUETZALES CON 99/100", Sql($"select dbo.cm_fn_numeros_letras(21345678.99)"));
        Assert.Equal("DOS MILLONES DE QUETZALES CON 00/100", Sql($"select dbo.cm_fn_numeros_letras(2000000)"));
    }
}
