// Lee una solicitud XML, muestra sus variables y envia el correo que describe.
// Uso: mono EjemploCorreo.exe solicitud.xml
using System;
using System.IO;

class Program
{
    /// <summary>
    /// Reads the request file named by the first argument and lets inicializaVariables fill every
    /// local through its refs. It then prints each local as NAME=value and finally hands the same
    /// raw text to EnviarCorreo.
    /// </summary>
    static void Main(string[] args)
    {
        // The first argument must be present. The text read here is parsed twice: once into the
        // locals below and again inside EnviarCorreo.
        string cadena = File.ReadAllText(args[0]);
        var modulo = new Modulo.Modulo();

        // Every local gets a value first because C# passes only definitely assigned variables by
        // ref.
        bool cfdSdk = false, modoPruebas = false, guardaArchivo = false, usarFirmaSat = false, guardarLog = false;
        string idSesion = "", accion = "", usuario = "", pwd = "", rutaCer = "", rutaKey = "", pwdKey = "", pwdPfx = "",
            rfc = "", fecha = "", uuid = "", rutaArchivo = "", ack = "", codigoError = "", descripcionError = "",
            token = "", cuenta = "", rutaArchivoOut = "", rutaArchivoAddenda = "", rutaXmlCfdi = "", rfcReceptor = "",
            total = "", motivoCancelacion = "", uuidSustitucion = "";
        string[] uuidArray = null;
        int tiempoEspera = 0;
        // Arguments are matched by position, and most are strings in a row, so a swapped pair
        // still compiles; keep this order identical to the method's parameter list.
        modulo.inicializaVariables(cadena, ref cfdSdk, ref idSesion, ref accion, ref usuario, ref pwd, ref rutaCer,
            ref rutaKey, ref pwdKey, ref pwdPfx, ref rfc, ref fecha, ref uuid, ref rutaArchivo, ref modoPruebas, ref ack,
            ref codigoError, ref descripcionError, ref uuidArray, ref token, ref cuenta, ref rutaArchivoOut,
            ref guardaArchivo, ref usarFirmaSat, ref guardarLog, ref rutaArchivoAddenda, ref rutaXmlCfdi, ref rfcReceptor,
            ref total, ref tiempoEspera, ref motivoCancelacion, ref uuidSustitucion);

        // Booleans print as True or False, so a flag given as 1 in the request shows as
        // CFDSDK=True.
        Console.WriteLine("CFDSDK=" + cfdSdk);
        Console.WriteLine("IDSESION=" + idSesion);
        Console.WriteLine("ACCION=" + accion);
        Console.WriteLine("USUARIO=" + usuario);
        Console.WriteLine("PASSWORD=" + pwd);
        Console.WriteLine("RUTACER=" + rutaCer);
        Console.WriteLine("RUTAKEY=" + rutaKey);
        Console.WriteLine("PWDKEY=" + pwdKey);
        Console.WriteLine("PWDPFX=" + pwdPfx);
        Console.WriteLine("RFC=" + rfc);
        Console.WriteLine("FECHA=" + fecha);
        Console.WriteLine("UUID=" + uuid);
        Console.WriteLine("RUTAARCHIVO=" + rutaArchivo);
        Console.WriteLine("MODOPRUEBAS=" + modoPruebas);
        Console.WriteLine("ack=" + ack);
        Console.WriteLine("CodigoError=" + codigoError);
        Console.WriteLine("DescripcionError=" + descripcionError);
        // string.Join puts commas only between items, so a request with one UUID prints just that
        // UUID.
        Console.WriteLine("UuidArray=" + string.Join(",", uuidArray));
        Console.WriteLine("TOKEN=" + token);
        Console.WriteLine("CUENTA=" + cuenta);
        Console.WriteLine("RUTAARCHIVOOUT=" + rutaArchivoOut);
        Console.WriteLine("GUARDARARCHIVO=" + guardaArchivo);
        Console.WriteLine("USARFIRMASAT=" + usarFirmaSat);
        Console.WriteLine("GUARDARLOG=" + guardarLog);
        Console.WriteLine("RUTAARCHIVOADDENDA=" + rutaArchivoAddenda);
        Console.WriteLine("RUTAXMLCFDI=" + rutaXmlCfdi);
        Console.WriteLine("RFCRECEPTOR=" + rfcReceptor);
        Console.WriteLine("TOTAL=" + total);
        // The TIMEOUT label shows tiempoEspera, which comes out as 150000 when the request's value
        // is not a number.
        Console.WriteLine("TIMEOUT=" + tiempoEspera);
        Console.WriteLine("MOTIVOCANCELACION=" + motivoCancelacion);
        Console.WriteLine("UUIDSUSTITUCION=" + uuidSustitucion);

        // The last line printed is EnviarCorreo's status string: Envio Exitoso on success,
        // otherwise an error text.
        Console.WriteLine(modulo.EnviarCorreo(cadena));
    }
}
