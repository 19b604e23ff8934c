-- GarreriaCloudDB: the tables, view and function that WS_Feel's class_Digifact reads and writes,
-- for PostgreSQL behind the SQL Server stand-in (stubs/SqlServer).
CREATE SCHEMA dbo;

CREATE TABLE Clinica (
    ClinicaId serial PRIMARY KEY,
    ClinicaNombre varchar(150) NOT NULL,
    ClinicaDireccion varchar(200) NOT NULL,
    CodigoPostalCodigo varchar(10) NOT NULL,
    ClinicaIva numeric(5,2) NOT NULL,
    CertificadorNombre varchar(150) NOT NULL,
    CertificadorNit varchar(20) NOT NULL,
    CertificadorUsuario varchar(100) NOT NULL,
    CertificadorCorreo varchar(100) NOT NULL,
    CertificadorEstablecimiento varchar(5) NOT NULL,
    CertificadorEstablecimientoNombre varchar(150) NOT NULL,
    CertificadorPaisCodigo varchar(2) NOT NULL,
    CertificadorMonedaCodigo varchar(3) NOT NULL,
    CertificadorAutorizacion varchar(2000) NOT NULL,
    CertificadorDirectorio varchar(250) NOT NULL
);

CREATE TABLE DteFactura (
    DteFacturaId bigint PRIMARY KEY,
    DteFacturaFechaHora timestamp NOT NULL,
    DteFacturaDocumento varchar(20) NOT NULL,
    DteFacturaNombre varchar(150) NOT NULL,
    DteClienteDireccion varchar(200) NOT NULL,
    CodigoPostalCodigo varchar(10) NOT NULL,
    DteClienteCorreo varchar(100) NOT NULL,
    DteFacturaEstado int NOT NULL DEFAULT 1,
    DteFacturaAutorizacion varchar(50),
    DteFacturaSerie varchar(20),
    DteFacturaNumero varchar(20),
    DteFacturaAcuse varchar(100),
    DteFacturaFechaHoraCertifica timestamp,
    DteFacturaAcuseAnulacion varchar(100),
    DteFacturaFechaHoraAnulacion timestamp
);

CREATE TABLE DteFacturaDetalle (
    DteFacturaDetalleId serial PRIMARY KEY,
    DteFacturaId bigint NOT NULL REFERENCES DteFactura,
    DteFacturaDescripcion varchar(200) NOT NULL,
    DteFacturaCantidad numeric(12,2) NOT NULL,
    DteFacturaPrecio numeric(12,2) NOT NULL,
    DteFacturaTotalNeto numeric(12,2) NOT NULL,
    DteFacturaTotalIva numeric(12,2) NOT NULL,
    DteFacturaTotalL numeric(12,2) NOT NULL
);

CREATE VIEW VW_DteFactura AS
SELECT f.DteFacturaId, f.DteFacturaFechaHora, f.DteFacturaDocumento, f.DteFacturaNombre, f.DteClienteDireccion,
       f.CodigoPostalCodigo, f.DteClienteCorreo, d.DteFacturaDescripcion, d.DteFacturaCantidad, d.DteFacturaPrecio,
       d.DteFacturaTotalNeto, d.DteFacturaTotalIva, d.DteFacturaTotalL
FROM DteFactura f JOIN DteFacturaDetalle d ON d.DteFacturaId = f.DteFacturaId;

-- 1..999 in words
CREATE FUNCTION dbo.cm_fn_centenas(n int) RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    u text[] := ARRAY['UNO','DOS','TRES','CUATRO','CINCO','SEIS','SIETE','OCHO','NUEVE','DIEZ','ONCE','DOCE','TRECE','CATORCE','QUINCE',
        'DIECISEIS','DIECISIETE','DIECIOCHO','DIECINUEVE','VEINTE','VEINTIUNO','VEINTIDOS','VEINTITRES','VEINTICUATRO','VEINTICINCO',
        'VEINTISEIS','VEINTISIETE','VEINTIOCHO','VEINTINUEVE'];
    d text[] := ARRAY['TREINTA','CUARENTA','CINCUENTA','SESENTA','SETENTA','OCHENTA','NOVENTA'];
    c text[] := ARRAY['CIENTO','DOSCIENTOS','TRESCIENTOS','CUATROCIENTOS','QUINIENTOS','SEISCIENTOS','SETECIENTOS','OCHOCIENTOS','NOVECIENTOS'];
    x int := n % 100;
    r text := '';
BEGIN
    IF n = 100 THEN RETURN 'CIEN'; END IF;
    IF n >= 100 THEN r := c[n / 100]; END IF;
    IF x BETWEEN 1 AND 29 THEN r := r || ' ' || u[x];
    ELSIF x >= 30 THEN r := r || ' ' || d[x / 10 - 2] || CASE WHEN x % 10 > 0 THEN ' Y ' || u[x % 10] ELSE '' END;
    END IF;
    RETURN trim(r);
END $$;

-- An amount in words as invoices print it: 1120.50 -> MIL CIENTO VEINTE QUETZALES CON 50/100
CREATE FUNCTION dbo.cm_fn_numeros_letras(monto numeric) RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    e bigint := trunc(round(monto, 2));
    m int := e / 1000000;
    k int := e / 1000 % 1000;
    h int := e % 1000;
    r text := '';
BEGIN
    IF m > 0 THEN r := dbo.cm_fn_centenas(m) || CASE WHEN m = 1 THEN ' MILLON' ELSE ' MILLONES' END; END IF;
    IF k = 1 THEN r := r || ' MIL'; ELSIF k > 1 THEN r := r || ' ' || dbo.cm_fn_centenas(k) || ' MIL'; END IF;
    IF h > 0 THEN r := r || ' ' || dbo.cm_fn_centenas(h); END IF;
    IF e = 0 THEN r := 'CERO'; END IF;
    r := regexp_replace(trim(r), 'UNO\M', 'UN', 'g');
    RETURN r || CASE WHEN e = 1 THEN ' QUETZAL' WHEN e % 1000000 = 0 AND e > 0 THEN ' DE QUETZALES' ELSE ' QUETZALES' END
        || ' CON ' || to_char((round(monto, 2) - e) * 100, 'FM00') || '/100';
END $$;

INSERT INTO Clinica (ClinicaNombre, ClinicaDireccion, CodigoPostalCodigo, ClinicaIva, CertificadorNombre, CertificadorNit,
    CertificadorUsuario, CertificadorCorreo, CertificadorEstablecimiento, CertificadorEstablecimientoNombre, CertificadorPaisCodigo,
    CertificadorMonedaCodigo, CertificadorAutorizacion, CertificadorDirectorio)
VALUES ('CLINICA GARRERIA', '6 AVENIDA 10-45 ZONA 1', '01001', 12, 'CLINICA GARRERIA, SOCIEDAD ANONIMA', '107346834',
    'GARRERIA', 'facturacion@clinicagarreria.com.gt', '1', 'CLINICA GARRERIA CENTRAL', 'GT', 'GTQ', 'token-de-pruebas', '/tmp/');
