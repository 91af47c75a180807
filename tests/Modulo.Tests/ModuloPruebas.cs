/*
 * Checks Modulo's request parsing and file helpers one behaviour at a time. Variables.Leer
 * collects everything inicializaVariables writes through its refs; the other tests write small
 * fixtures and compare return values, error texts and written bytes. xUnit builds a new
 * ModuloPruebas for each test, so every test gets its own empty temp folder. Archivo writes
 * fixtures into that folder, and Dispose deletes it with its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Pruebas
{
    // What inicializaVariables hands back through its refs.
    class Variables
    {
        public bool CFDSDK, ModoPruebas, GuardaArchivo, UsarFirmaSat, GuardarLog;
        /// <summary>
        /// Ack, CodigoError and DescripcionError start non-null, so the first test's null checks
        /// prove inicializaVariables clears them.
        /// </summary>
        public string IDSesion, Accion, User, Pwd, RutaCer, RutaKey, PwdKey, PwdPfx, Rfc, Fecha, Uuid, RutaArchivo,
            Ack = "a", CodigoError = "c", DescripcionError = "d", Token, Cuenta, RutaArchivoOut, RutaArchivoAddenda,
            RutaXMLCFDI, RFCReceptor, Total, MotivoCancelacion, UuidSustitucion;
        public string[] UuidArray;
        /// <summary>
        /// Starts at 7, so reading 150000 for a non-numeric TIMEOUT proves the default was written
        /// rather than kept.
        /// </summary>
        public int TiempoEspera = 7;

        /// <summary>
        /// Fields of a class instance can be passed by ref, so one call fills the object directly.
        /// The arguments follow the method's parameter order.
        /// </summary>
        public static Variables Leer(string xml)
        {
            var v = new Variables();
            new Modulo.Modulo().inicializaVariables(xml, ref v.CFDSDK, ref v.IDSesion, ref v.Accion, ref v.User,
                ref v.Pwd, ref v.RutaCer, ref v.RutaKey, ref v.PwdKey, ref v.PwdPfx, ref v.Rfc, ref v.Fecha, ref v.Uuid,
                ref v.RutaArchivo, ref v.ModoPruebas, ref v.Ack, ref v.CodigoError, ref v.DescripcionError,
                ref v.UuidArray, ref v.Token, ref v.Cuenta, ref v.RutaArchivoOut, ref v.GuardaArchivo,
                ref v.UsarFirmaSat, ref v.GuardarLog, ref v.RutaArchivoAddenda, ref v.RutaXMLCFDI, ref v.RFCReceptor,
                ref v.Total, ref v.TiempoEspera, ref v.MotivoCancelacion, ref v.UuidSustitucion);
            return v;
        }
    }

    public class ModuloPruebas : IDisposable
    {
        const string Uuid = "6F3A9C1E-2B4D-4E8F-9A1B-3C5D7E9F0A2B";
        readonly string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly Modulo.Modulo modulo = new Modulo.Modulo();

        public ModuloPruebas() { Directory.CreateDirectory(carpeta); }
        public void Dispose() { Directory.Delete(carpeta, true); }

        string Archivo(string nombre, byte[] bytes)
        {
            var ruta = Path.Combine(carpeta, nombre);
            File.WriteAllBytes(ruta, bytes);
            return ruta;
        }

        [Fact]
        public void InicializaVariables_LlenaCadaReferencia()
        {
            // The FECHA value ends with a period, which comes back stripped in the expected list
            // below. TIMEOUT is read as the integer 30000.
            var v = Variables.Leer("<R><IDSESION>S1</IDSESION><ACCION>TIMBRAR</ACCION><USUARIO>u</USUARIO>" +
                "<PASSWORD>p</PASSWORD><RUTACER>c.cer</RUTACER><RUTAKEY>k.key</RUTAKEY><PWDKEY>pk</PWDKEY>" +
                "<PWDPFX>pp</PWDPFX><RFC>AAA010101AAA</RFC><FECHA>2026-12-13T10:00:00.</FECHA><CUENTA>a@b</CUENTA>" +
                "<TOKEN>t</TOKEN><TIMEOUT>30000</TIMEOUT><UUID>" + Uuid + "</UUID><MOTIVOCANCELACION>02" +
                "</MOTIVOCANCELACION><UUIDSUSTITUCION>us</UUIDSUSTITUCION><RUTAARCHIVO>a.xml</RUTAARCHIVO>" +
                "<RUTAARCHIVOOUT>o.xml</RUTAARCHIVOOUT><RUTAXMLCFDI>x.xml</RUTAXMLCFDI><RFCRECEPTOR>BBB</RFCRECEPTOR>" +
                "<TOTAL>10.50</TOTAL><RUTAARCHIVOADDENDA>ad.xml</RUTAARCHIVOADDENDA><MODOPRUEBAS>1</MODOPRUEBAS>" +
                "<GUARDARARCHIVO>1</GUARDARARCHIVO><USARFIRMASAT>0</USARFIRMASAT><CFDSDK>1</CFDSDK>" +
                "<GUARDARLOG>1</GUARDARLOG></R>");

            Assert.Equal(new[] { "S1", "TIMBRAR", "u", "p", "c.cer", "k.key", "pk", "pp", "AAA010101AAA",
                "2026-12-13T10:00:00", "a@b", "t", Uuid, "02", "us", "a.xml", "o.xml", "x.xml", "BBB", "10.50", "ad.xml" },
                new[] { v.IDSesion, v.Accion, v.User, v.Pwd, v.RutaCer, v.RutaKey, v.PwdKey, v.PwdPfx, v.Rfc, v.Fecha,
                v.Cuenta, v.Token, v.Uuid, v.MotivoCancelacion, v.UuidSustitucion, v.RutaArchivo, v.RutaArchivoOut,
                v.RutaXMLCFDI, v.RFCReceptor, v.Total, v.RutaArchivoAddenda });
            Assert.Equal(30000, v.TiempoEspera);
            // Only USARFIRMASAT is 0 here, so it is the single false in the order ModoPruebas,
            // GuardaArchivo, UsarFirmaSat, CFDSDK, GuardarLog.
            Assert.Equal(new[] { true, true, false, true, true },
                new[] { v.ModoPruebas, v.GuardaArchivo, v.UsarFirmaSat, v.CFDSDK, v.GuardarLog });
            // The three reply fields come back null even though the request carries no tags for
            // them.
            Assert.Null(v.Ack);
            Assert.Null(v.CodigoError);
            Assert.Null(v.DescripcionError);
            Assert.Equal(new[] { Uuid }, v.UuidArray);
        }

        [Fact]
        public void InicializaVariables_ValoresPorOmision()
        {
            // With only FECHA and a non-numeric TIMEOUT, the timeout falls back to 150000. The
            // path and amount fields become empty strings rather than null, and UsarFirmaSat alone
            // defaults to true.
            var v = Variables.Leer("<R><FECHA>2026-12-13</FECHA><TIMEOUT>abc</TIMEOUT></R>");

            Assert.Equal("2026-12-13", v.Fecha);
            Assert.Equal(150000, v.TiempoEspera);
            Assert.All(new[] { v.RutaArchivo, v.RutaArchivoOut, v.RutaXMLCFDI, v.RFCReceptor, v.Total,
                v.RutaArchivoAddenda }, valor => Assert.Equal("", valor));
            Assert.Equal(new[] { false, false, true, false, false },
                new[] { v.ModoPruebas, v.GuardaArchivo, v.UsarFirmaSat, v.CFDSDK, v.GuardarLog });
        }

        [Fact]
        public void InicializaVariables_BanderaSoloConUnoExacto()
        {
            // Only the exact text 1 sets a flag: 01, true and 1 with a leading space all give
            // false. A present USARFIRMASAT holding such a value is false, even though an absent
            // one defaults to true.
            var v = Variables.Leer("<R><FECHA>f</FECHA><MODOPRUEBAS>01</MODOPRUEBAS><GUARDARARCHIVO>true" +
                "</GUARDARARCHIVO><USARFIRMASAT> 1</USARFIRMASAT><CFDSDK>01</CFDSDK><GUARDARLOG>true</GUARDARLOG></R>");

            Assert.Equal(new[] { false, false, false, false, false },
                new[] { v.ModoPruebas, v.GuardaArchivo, v.UsarFirmaSat, v.CFDSDK, v.GuardarLog });
        }

        [Fact]
        public void InicializaVariables_MotivoCancelacionDelArchivoIni()
        {
            // The cancellation reason, absent from the request, comes from MotivoCancelacion.ini
            // beside the executable. It is 03 with no file, the file's text when the file has
            // some, and 03 again when the file is empty.
            var ini = Path.Combine(Application.StartupPath, "MotivoCancelacion.ini");
            const string solicitud = "<R><FECHA>f</FECHA></R>";
            try
            {
                Assert.Equal("03", Variables.Leer(solicitud).MotivoCancelacion);
                File.WriteAllText(ini, "04");
                Assert.Equal("04", Variables.Leer(solicitud).MotivoCancelacion);
                File.WriteAllText(ini, "");
                Assert.Equal("03", Variables.Leer(solicitud).MotivoCancelacion);
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void InicializaVariables_XmlMalFormadoLanza()
        {
            // The unclosed FECHA makes the XML invalid, and the XmlException reaches the caller
            // instead of being turned into a message.
            Assert.Throws<XmlException>(() => Variables.Leer("<R><FECHA>f</R>"));
        }

        [Fact]
        public void ValidateXml_ArchivoBienFormado()
        {
            bool exito = false;
            string descripcion = null;

            Assert.True(modulo.validateXml(Archivo("a.xml", Encoding.UTF8.GetBytes("<a><b>1</b></a>")), ref exito,
                ref descripcion));
            // On success exito is true and the description is set to an empty string, not left
            // null.
            Assert.True(exito);
            Assert.Equal("", descripcion);
        }

        /// <summary>
        /// Covers a value of the wrong xsi:type, a value checked against esquema.xsd through
        /// noNamespaceSchemaLocation, malformed XML and a missing file. An empty fragment requires
        /// only some message.
        /// </summary>
        [Theory]
        [InlineData("<a xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' " +
            "xmlns:xs='http://www.w3.org/2001/XMLSchema' xsi:type='xs:int'>abc</a>", "'abc'")]
        [InlineData("<a xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' " +
            "xsi:noNamespaceSchemaLocation='esquema.xsd'>x</a>", "'x'")]
        [InlineData("<a><b></a>", "")]
        [InlineData(null, "")]
        public void ValidateXml_ErroresDevuelvenFalsoConMensaje(string contenido, string fragmento)
        {
            // The schema sits beside the file being checked, and the 'x' expected in the second
            // case shows that validation reaches it through the relative location.
            Archivo("esquema.xsd", Encoding.UTF8.GetBytes("<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>" +
                "<xs:element name='a' type='xs:int'/></xs:schema>"));
            var ruta = contenido == null ? Path.Combine(carpeta, "falta.xml")
                : Archivo("a.xml", Encoding.UTF8.GetBytes(contenido));
            bool exito = true;
            string descripcion = null;

            Assert.False(modulo.validateXml(ruta, ref exito, ref descripcion));
            Assert.False(exito);
            Assert.NotEmpty(descripcion);
            Assert.Contains(fragmento, descripcion);
        }

        [Fact]
        public void ConvertBytes_LeeLosBytesExactos()
        {
            // Zero, high and line-break bytes check that the file comes back raw, with no text
            // decoding or newline change.
            var bytes = new byte[] { 0, 1, 0xFF, 0x80, 10, 13 };

            Assert.Equal(bytes, modulo.ConvertBytes(Archivo("b.bin", bytes)));
        }

        [Fact]
        public void ConvertBytes_ArchivoFaltanteYRutaVacia()
        {
            // A missing file gives null, while an empty path throws ArgumentNullException instead.
            Assert.Null(modulo.ConvertBytes(Path.Combine(carpeta, "falta.bin")));
            Assert.Throws<ArgumentNullException>(() => modulo.ConvertBytes(""));
        }

        [Theory]
        [InlineData(-27, "Sello-No valido formato XML")]
        [InlineData(-9999, "Sello-Varios de error")]
        [InlineData(-31, "Sello-Error no desconocido")]
        public void MuestraErrorSellado_DescribeElCodigo(int codigo, string esperado)
        {
            string descripcion = null;
            modulo.MuestraErrorSellado(codigo, ref descripcion);
            Assert.Equal(esperado, descripcion);
        }

        /// <summary>
        /// The addenda file's text is wrapped in cfdi:Addenda when it lacks that wrapper, and
        /// ReemplazarUUID becomes the timbre's UUID. An empty path saves the document unchanged. In
        /// every case the insertion lands just before the closing cfdi:Comprobante tag.
        /// </summary>
        [Theory]
        [InlineData("<ad:Dato Folio=\"ReemplazarUUID\"/>",
            "<cfdi:Addenda><ad:Dato Folio=\"" + Uuid + "\"/></cfdi:Addenda>")]
        [InlineData("<cfdi:Addenda><ad:Dato Folio=\"ReemplazarUUID\"/></cfdi:Addenda>",
            "<cfdi:Addenda><ad:Dato Folio=\"" + Uuid + "\"/></cfdi:Addenda>")]
        [InlineData(null, "")]
        public void GuardarCFDIConAddenda_InsertaLaAddendaAntesDelCierre(string addenda, string insertado)
        {
            // The tfd:Timbre UUID attribute is the only UUID in the document, so it is the value
            // that replaces ReemplazarUUID.
            const string inicio = "<cfdi:Comprobante><cfdi:Complemento><tfd:Timbre UUID=\"" + Uuid +
                "\"/></cfdi:Complemento>";
            var salida = Path.Combine(carpeta, "cfdi.xml");
            var rutaAddenda = addenda == null ? "" : Archivo("addenda.txt", Encoding.UTF8.GetBytes(addenda));
            string descripcion = "";

            modulo.GuardarCFDIConAddenda(salida, rutaAddenda, inicio + "</cfdi:Comprobante>", ref descripcion);

            Assert.Equal("", descripcion);
            Assert.Equal(inicio + insertado + "</cfdi:Comprobante>", File.ReadAllText(salida));
        }

        [Fact]
        public void ConstruirArchivoTexto_ConYSinBom()
        {
            var conBom = Path.Combine(carpeta, "con.txt");
            var sinBom = Path.Combine(carpeta, "sin.txt");
            string descripcion = "";

            // In UTF-8 the ñ of año is the two bytes C3 B1, so each file holds 61 C3 B1 6F. Only
            // the BOM version adds EF BB BF in front.
            modulo.ConstruirArchivoTexto(conBom, "año", ref descripcion);
            modulo.ConstruirArchivoTextoSinBom(sinBom, "año");

            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, 0x61, 0xC3, 0xB1, 0x6F }, File.ReadAllBytes(conBom));
            Assert.Equal(new byte[] { 0x61, 0xC3, 0xB1, 0x6F }, File.ReadAllBytes(sinBom));
            Assert.Equal("", descripcion);
        }

        [Fact]
        public void ConstruirArchivoTexto_RutaNoEscribible()
        {
            // The parent folder does not exist, so the write fails. ConstruirArchivoTexto reports
            // the failure in descripcion, while the BOM-less version lets an IOException escape.
            var ruta = Path.Combine(carpeta, "no", "existe.txt");
            string descripcion = "";

            modulo.ConstruirArchivoTexto(ruta, "x", ref descripcion);

            Assert.NotEmpty(descripcion);
            Assert.ThrowsAny<IOException>(() => modulo.ConstruirArchivoTextoSinBom(ruta, "x"));
        }

        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x61 }, 65001)]
        [InlineData(new byte[] { 0xFE, 0xFF, 0, 0x61 }, 1201)]
        [InlineData(new byte[] { 0, 0, 0xFE, 0xFF }, 12001)]
        [InlineData(new byte[] { 0x2B, 0x2F, 0x76, 0x38 }, 65000)]
        [InlineData(new byte[] { 0x61, 0x62 }, 0)]
        [InlineData(null, 0)]
        public void GetFileEncoding_SegunLaMarcaDeOrden(byte[] bytes, int paginaDeCodigos)
        {
            var ruta = bytes == null ? Path.Combine(carpeta, "falta.txt") : Archivo("e.txt", bytes);

            var esperado = paginaDeCodigos == 0 ? Encoding.Default : Encoding.GetEncoding(paginaDeCodigos);
            Assert.Equal(esperado, Modulo.Modulo.GetFileEncoding(ruta));
        }

        [Theory]
        [InlineData("Timbrado", true)]
        [InlineData("timbrado", false)]
        public void ValidarLicenciaTipo_BuscaElTipoEnLosAccesos(string tipo, bool esperado)
        {
            // The wanted type is looked for among the Licenciamiento attributes of the Acceso
            // elements. The matching entry is second, so a match need not be first, and the
            // lowercase case shows the comparison is case-sensitive.
            const string licencia = "<Lantero><Licencia><Usuarios><Acceso Licenciamiento=\"Nomina2\"/>" +
                "<Acceso Licenciamiento=\"Timbrado\"/></Usuarios></Licencia></Lantero>";

            Assert.Equal(esperado, Modulo.Modulo.ValidarLicenciaTipo(licencia, tipo));
        }

        [Fact]
        public void ValidarLicenciaTipo_XmlInvalidoSeRegistraYDaFalso()
        {
            // The log file is deleted first, so Single sees only the line this call writes.
            // Invalid licence XML gives false and logs one line of type System whose message
            // starts with Error.
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.Service.log");
            File.Delete(log);

            Assert.False(Modulo.Modulo.ValidarLicenciaTipo("<Lantero><Licencia>", "Timbrado"));
            Assert.Contains("System Error: ", File.ReadAllLines(log).Single());
        }
    }
}
