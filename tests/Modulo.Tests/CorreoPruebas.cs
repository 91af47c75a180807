using System;
using Xunit;

namespace Pruebas
{
    public class CorreoPruebas
    {
        static string Solicitud(string puerto, string asunto, string rutaArchivo)
        {
            return "<R><SMTP>localhost</SMTP><PUERTO>" + puerto + "</PUERTO><USUARIO>" +
                Environment.GetEnvironmentVariable("SMTP_USUARIO") + "</USUARIO><PASSWORD>" +
                Environment.GetEnvironmentVariable("SMTP_PASSWORD") + "</PASSWORD><CUENTA>destino@localhost</CUENTA>" +
                "<ASUNTO>" + asunto + "</ASUNTO><MENSAJE>Cuerpo del mensaje</MENSAJE><RUTAARCHIVO>" + rutaArchivo +
                "</RUTAARCHIVO></R>";
        }

        [Fact]
        public void EnviarCorreo_PuertoNoNumericoDevuelveElError()
        {
            var respuesta = new Modulo.Modulo().EnviarCorreo(Solicitud("abc", "x", ""));

            Assert.NotEqual("Envio Exitoso", respuesta);
            Assert.NotEmpty(respuesta);
        }
    }
}
