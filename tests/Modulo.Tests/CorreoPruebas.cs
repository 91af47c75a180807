/*
 * Sends a real message through EnviarCorreo, using an XML request built from the SMTP_*
 * environment variables. It then finds that message in the maildir's new folder and checks its
 * headers, body and attachment names. A second case gives a non-numeric port and expects an error
 * string back rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Pruebas
{
    // EnviarCorreo against tests/smtp_server.py, which tests/run.sh starts with the SMTP_* variables.
    public class CorreoPruebas
    {
        /// <summary>
        /// Values are spliced in without escaping, so none may hold &lt; or &amp;. RUTAARCHIVO
        /// takes paths separated by semicolons.
        /// </summary>
        static string Solicitud(string puerto, string asunto, string rutaArchivo)
        {
            return "<R><SMTP>localhost</SMTP><PUERTO>" + puerto + "</PUERTO><USUARIO>" +
                Environment.GetEnvironmentVariable("SMTP_USUARIO") + "</USUARIO><PASSWORD>" +
                Environment.GetEnvironmentVariable("SMTP_PASSWORD") + "</PASSWORD><CUENTA>destino@localhost</CUENTA>" +
                "<ASUNTO>" + asunto + "</ASUNTO><MENSAJE>Cuerpo del mensaje</MENSAJE><RUTAARCHIVO>" + rutaArchivo +
                "</RUTAARCHIVO></R>";
        }

        [Fact]
        public void EnviarCorreo_EntregaElMensajeConSusAdjuntos()
        {
            var carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(carpeta);
            var factura = Path.Combine(carpeta, "factura.xml");
            var reporte = Path.Combine(carpeta, "reporte.txt");
            File.WriteAllText(factura, "<cfdi/>");
            File.WriteAllText(reporte, "reporte");
            // A fresh GUID in the subject lets the test pick its own message out of a maildir that
            // earlier runs may also have filled.
            var asunto = "Factura " + Guid.NewGuid().ToString("N");

            var respuesta = new Modulo.Modulo().EnviarCorreo(Solicitud(Environment.GetEnvironmentVariable("SMTP_PUERTO"),
                asunto, factura + ";" + reporte + ";"));

            Assert.Equal("Envio Exitoso", respuesta);
            // Single fails when no file or more than one file contains the subject, so both a lost
            // and a duplicated delivery fail here.
            var mensaje = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("SMTP_MAILDIR"), "new"))
                .Select(File.ReadAllText).Single(texto => texto.Contains(asunto));
            Assert.Contains("From: " + Environment.GetEnvironmentVariable("SMTP_USUARIO"), mensaje);
            Assert.Contains("To: destino@localhost", mensaje);
            Assert.Contains("Subject: " + asunto, mensaje);
            Assert.Contains("Cuerpo del mensaje", mensaje);
            Assert.Contains("factura.xml", mensaje);
            Assert.Contains("reporte.txt", mensaje);
            Directory.Delete(carpeta, true);
        }

        [Fact]
        public void EnviarCorreo_PuertoNoNumericoDevuelveElError()
        {
            // Only a non-empty reply other than the success text is required, so EnviarCorreo must
            // turn the bad port into a returned message instead of throwing.
            var respuesta = new Modulo.Modulo().EnviarCorreo(Solicitud("abc", "x", ""));

            Assert.NotEqual("Envio Exitoso", respuesta);
            Assert.NotEmpty(respuesta);
        }
    }
}
