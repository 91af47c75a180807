/*
 * Reads request settings out of small XML strings, sends mail with attachments, validates XML
 * files against the schemas they declare, turns signing error codes into messages, writes CFDI
 * text to disk with or without a byte order mark and an optional addenda, and checks license
 * types. inicializaVariables and EnviarCorreo both parse a root element and read its direct
 * children by fixed upper-case names. validateXml and its event handler share the Ok and OkRef
 * fields. validateXml resets them before each read, and the handler clears Ok and adds to OkRef as
 * schema errors arrive; EnviarCorreo also sets them when sending fails. GuardarCFDIConAddenda
 * builds the final document text and hands it to ConstruirArchivoTexto, writing the plain CFDI
 * again when the first write reports an error.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Mail;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Windows.Forms;
using Log.Service.Manager;
using Log.Service.Contract.Constants;

namespace Modulo
{
    /// <summary>
    /// The only instance state is the Ok and OkRef pair, so two validateXml calls running at once
    /// on one instance would mix their results.
    /// </summary>
    public class Modulo
    {
        /// <summary>
        /// Result of the last validation. The schema event handler sets it to false, and
        /// EnviarCorreo sets it to false when sending fails.
        /// </summary>
        private bool Ok;
        /// <summary>
        /// Collected message text: schema errors from the handler with the newest first, or the
        /// exception message from a failed send.
        /// </summary>
        private string OkRef;
        /// <summary>
        /// Copies settings from the child elements of the XML request into the caller's variables.
        /// For IDSESION through TOKEN, UUID and UUIDSUSTITUCION, a missing element leaves the
        /// caller's value untouched. The file paths, RFCRECEPTOR and TOTAL become empty strings,
        /// and the flags get fixed defaults. Only the text "1" turns a flag on; "true" or "01"
        /// count as off.
        /// </summary>
        public void inicializaVariables(string cadenacfdi, ref bool mCFDSDK, ref string mIDsesion, ref string mAccion, ref string mUser, ref string mpwd, ref string mRutaCer, ref string mRutaKey, ref string mPwdKey, ref string mPwdPfx, ref string mRfc, ref string mFecha, ref string mUuid, ref string mRutaArchivo, ref bool mModoPruebas, ref string mack, ref string mCodigoError, ref string mDescripcionError, ref string[] mUuidArray, ref string mToken, ref string mCuenta, ref string mRutaArchivoOut, ref bool mGuardaArchivo, ref bool mUsarFirmaSat, ref bool mGuardarLog, ref string mRutaArchivoAddenda, ref string mRutaXMLCFDI, ref string mRFCReceptor, ref string mTotal, ref int ATiempoEspera, ref string mMotivoCancelacion, ref string mUuidSustitucion)
        {
            // Parse errors are not caught here, so a malformed request string throws to the
            // caller.
            XElement xml = XElement.Parse(cadenacfdi);
            //Aqui inicializo las variables
            if (xml.Element("IDSESION") != null)
                mIDsesion = xml.Element("IDSESION").Value;
            if (xml.Element("ACCION") != null)
                mAccion = xml.Element("ACCION").Value;
            if (xml.Element("USUARIO") != null)
                mUser = xml.Element("USUARIO").Value;
            if (xml.Element("PASSWORD") != null)
                mpwd = xml.Element("PASSWORD").Value;
            if (xml.Element("RUTACER") != null)
                mRutaCer = xml.Element("RUTACER").Value;
            if (xml.Element("RUTAKEY") != null)
                mRutaKey = xml.Element("RUTAKEY").Value;
            if (xml.Element("PWDKEY") != null)
                mPwdKey = xml.Element("PWDKEY").Value;
            if (xml.Element("PWDPFX") != null)
                mPwdPfx = xml.Element("PWDPFX").Value;
            if (xml.Element("RFC") != null)
                mRfc = xml.Element("RFC").Value;
            if (xml.Element("FECHA") != null)
                mFecha = xml.Element("FECHA").Value;
            if (xml.Element("CUENTA") != null)
                mCuenta = xml.Element("CUENTA").Value;
            if (xml.Element("TOKEN") != null)
                mToken = xml.Element("TOKEN").Value;
            // A TIMEOUT that is present but not an integer, such as "abc", falls back to 150000.
            // TryParse has already set the value to 0, and the fallback overwrites it. When the
            // element is absent, the caller's value stays.
            if (xml.Element("TIMEOUT") != null)
                if (!Int32.TryParse(xml.Element("TIMEOUT").Value, out ATiempoEspera))
                    ATiempoEspera = 150000;
            //Recorta ultimo caracter cuando es punto
            int i = mFecha.Length;
            // Removes one trailing dot, so "12:30:45." becomes "12:30:45"; only a single dot is
            // cut. This step needs mFecha to hold at least one character, either from FECHA or
            // from the caller, because Substring(-1, 1) would throw.
            if (mFecha.Substring(i-1,1)==".")
                mFecha = mFecha.Substring(0,i-1);

            if (xml.Element("UUID") != null)
                mUuid = xml.Element("UUID").Value;

            if (xml.Element("MOTIVOCANCELACION") != null)
                mMotivoCancelacion = xml.Element("MOTIVOCANCELACION").Value;
            // An empty or missing MOTIVOCANCELACION falls back to MotivoCancelacion.ini beside the
            // executable, and then to "03". The file text is used exactly as read, so a trailing
            // newline in the file stays in the value.
            if (mMotivoCancelacion == "" || mMotivoCancelacion == null)
            {
                 var FileName = Application.StartupPath + "\\MotivoCancelacion.ini";

                    if (File.Exists(FileName))
                    {
                        mMotivoCancelacion = File.ReadAllText(FileName);

                        // A file that exists but is empty also yields "03".
                        if (mMotivoCancelacion == "")
                            mMotivoCancelacion = "03";
                    }
                    else
                        mMotivoCancelacion = "03";
            }
            
            if (xml.Element("UUIDSUSTITUCION") != null)
                mUuidSustitucion = xml.Element("UUIDSUSTITUCION").Value;

            // Unlike the earlier fields, these paths and values are reset to empty when absent, so
            // nothing from a previous request carries over.
            if (xml.Element("RUTAARCHIVO") != null)
                mRutaArchivo = xml.Element("RUTAARCHIVO").Value;
            else
                mRutaArchivo = "";

            if (xml.Element("RUTAARCHIVOOUT") != null)
                mRutaArchivoOut = xml.Element("RUTAARCHIVOOUT").Value;
            else
                mRutaArchivoOut = "";

            if (xml.Element("RUTAXMLCFDI") != null)
                mRutaXMLCFDI = xml.Element("RUTAXMLCFDI").Value;
            else
                mRutaXMLCFDI = "";

            if (xml.Element("RFCRECEPTOR") != null)
                mRFCReceptor = xml.Element("RFCRECEPTOR").Value;
            else
                mRFCReceptor = "";

            if (xml.Element("TOTAL") != null)
                mTotal = xml.Element("TOTAL").Value;
            else
                mTotal = "";

            if (xml.Element("RUTAARCHIVOADDENDA") != null)
                mRutaArchivoAddenda = xml.Element("RUTAARCHIVOADDENDA").Value;
            else
                mRutaArchivoAddenda = "";

            if (xml.Element("MODOPRUEBAS") != null)
            {
                if (xml.Element("MODOPRUEBAS").Value == "1")
                    mModoPruebas = true;
                else
                    mModoPruebas = false;
            }
            else
                mModoPruebas = false;

            if (xml.Element("GUARDARARCHIVO") != null)
            {
                if (xml.Element("GUARDARARCHIVO").Value == "1")
                    mGuardaArchivo = true;
                else
                    mGuardaArchivo = false;
            }
            else
                mGuardaArchivo = false;

            // USARFIRMASAT is the one flag that defaults to true when its element is missing. An
            // element with any text other than "1" still turns it off.
            if (xml.Element("USARFIRMASAT") != null)
            {
                if (xml.Element("USARFIRMASAT").Value == "1")
                    mUsarFirmaSat = true;
                else
                    mUsarFirmaSat = false;
            }
            else
                mUsarFirmaSat = true;

            if (xml.Element("CFDSDK") != null)
            {
                if (xml.Element("CFDSDK").Value == "1")
                    mCFDSDK = true;
                else
                    mCFDSDK = false;
            }
            else
                mCFDSDK = false;

            if (xml.Element("GUARDARLOG") != null)
            {
                if (xml.Element("GUARDARLOG").Value == "1")
                    mGuardarLog = true;
                else
                    mGuardarLog = false;
            }
            else
                mGuardarLog = false;
            
            // The result outputs are cleared so that values from a previous call do not leak into
            // this one.
            mack = null;
            mCodigoError = null;
            mDescripcionError = null;
            // Wraps the single UUID in an array. If no UUID element was given, this holds whatever
            // the caller passed in, which may be null.
            mUuidArray = new string[] { mUuid };
        }

        /// <summary>
        /// Sends one message over SMTP, built from the request's child elements. It returns "Envio
        /// Exitoso" on success or the exception message on any failure. USUARIO serves as both the
        /// sender address and the login name, PASSWORD as the login password, and CUENTA as the
        /// recipient.
        /// </summary>
        public string EnviarCorreo(string cadenacfdi)
        {
            XElement xml;
            String mAccion, mMensaje, mRutaArchivos, RxMLs, mUser, mPwd, mCuenta, mAsunto, mSmtp, mPuerto;
            mMensaje = "";
            mUser = "";
            mPwd = "";
            mCuenta = "";
            mAsunto = "";
            mSmtp = "";
            mPuerto = "";

            // Parsing happens before the try block, so a malformed request throws instead of
            // returning a message.
            xml = XElement.Parse(cadenacfdi);
            MailMessage mcorreo = null;
            SmtpClient servidorMail = null;
            try
            {
                if (xml.Element("ACCION") != null)
                    mAccion = xml.Element("ACCION").Value;
                if (xml.Element("USUARIO") != null)
                    mUser = xml.Element("USUARIO").Value;
                if (xml.Element("PASSWORD") != null)
                    mPwd = xml.Element("PASSWORD").Value;
                if (xml.Element("CUENTA") != null)
                    mCuenta = xml.Element("CUENTA").Value;
                if (xml.Element("ASUNTO") != null)
                    mAsunto = xml.Element("ASUNTO").Value;
                if (xml.Element("MENSAJE") != null)
                    mMensaje = xml.Element("MENSAJE").Value;
                if (xml.Element("SMTP") != null)
                    mSmtp = xml.Element("SMTP").Value;
                if (xml.Element("PUERTO") != null)
                    mPuerto = xml.Element("PUERTO").Value;
                if (xml.Element("RUTAARCHIVO") != null)
                    mRutaArchivos = xml.Element("RUTAARCHIVO").Value;
                else
                    mRutaArchivos = "";


                //Enviar correo
                mcorreo = new MailMessage();
                // MailAddress throws on an empty or badly formed USUARIO, and the catch below
                // turns that into the returned text.
                mcorreo.From = new MailAddress(mUser);
                mcorreo.Subject = mAsunto;
                mcorreo.To.Add(mCuenta);
                // RUTAARCHIVO holds paths separated by semicolons; for example, "a.xml;b.pdf;"
                // splits into three parts.
                string[] strArchivos = mRutaArchivos.Split(';');

                for (int p = 0; p <= strArchivos.Length - 1; p++)
                {
                    // Parts of length 0 or 1 are skipped, so the empty part after the trailing
                    // semicolon in the example is ignored. Each remaining path must exist, or
                    // Attachment throws and nothing is sent.
                    if (strArchivos[p].Length > 1)
                    {
                        Attachment archivo = new Attachment(strArchivos[p]);
                        mcorreo.Attachments.Add(archivo);
                    }
                }

                mcorreo.Body = mMensaje;
                servidorMail = new SmtpClient();
                servidorMail.Host = mSmtp;
                // Convert.ToInt16 throws for an empty PUERTO or a value above 32767, which ends in
                // the catch with that message.
                servidorMail.Port = Convert.ToInt16(mPuerto);
                // SSL is always on; no request element turns it off.
                servidorMail.EnableSsl = true;
                servidorMail.Credentials = new NetworkCredential(mUser, mPwd);
                servidorMail.Send(mcorreo);

                RxMLs = "Envio Exitoso";
            }
            catch (Exception ex)
            {
                // Marks the shared fields, so a later reader of Ok and OkRef sees the failure.
                Ok = false;
                OkRef = ex.Message;
                RxMLs = OkRef;
            }
            finally
            {
                // Disposing the message also releases the attachment file handles, and disposing
                // the client releases its connection.
                if (mcorreo != null)
                    mcorreo.Dispose();
                if (servidorMail != null)
                    servidorMail.Dispose();
            }
            return RxMLs;
        }

        /// <summary>
        /// Returns false with the exception message when the file cannot be opened or is not
        /// well-formed XML. Otherwise it returns false with the collected messages when the schema
        /// that the document names in its schema location reports errors.
        /// </summary>
        public bool validateXml(string infile, ref bool m_Success, ref string mDescripcionError)
        {
            XmlReader reader = null;
            try
            {
           
                // Reset before every run because the handler only ever sets Ok to false and
                // prepends to OkRef.
                Ok = true;
                OkRef = "";

                // Function will throw exception if failed
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                // With schema validation and ProcessSchemaLocation, the reader loads the schemas
                // named in the document's xsi:schemaLocation attribute. Validation therefore needs
                // those schema locations to be reachable.
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                // With a handler attached, schema errors are reported to it instead of being
                // thrown, and reading continues to the end of the file.
                settings.ValidationEventHandler += new ValidationEventHandler(CFDISettingsValidationEventHandler);
                 
       
                    reader = XmlReader.Create(infile, settings);
                // Reading every node is what drives validation; the loop body does nothing else.
                while (reader.Read()) { }
                reader.Close();
            }
            catch (Exception ex)
            {
                // Reached when the file cannot be opened or is not well-formed. Any schema
                // messages gathered before the exception are replaced by the exception text.
                if (reader != null)
                    reader.Close();
                Ok = false;
                m_Success = Ok;
                mDescripcionError = ex.Message;
                return m_Success;
            }
            // Reached only after the whole file was read; Ok is still true unless the handler ran.
            m_Success = Ok;
            mDescripcionError = OkRef;
            return m_Success;
        }

        /// <summary>
        /// Called by the reader for each validation event it reports. Every event, whatever its
        /// severity, marks the result as failed.
        /// </summary>
        private void CFDISettingsValidationEventHandler(object sender, ValidationEventArgs e)
        {
            Ok = false;
            // Each new message goes in front of the earlier ones. The separator is the two
            // characters backslash and n, not a line break. For example, errors A then B yield the
            // literal text "B\nA\n".
            OkRef = e.Message + "\\n" + OkRef;
        }

        /// <summary>
        /// Reads a whole file into a byte array. It returns null when anything inside the try
        /// fails, such as a missing file or a size over Int32.MaxValue, which Convert.ToInt32
        /// rejects.
        /// </summary>
        public byte[] ConvertBytes(string ImageFilePath)
        {
            // An empty or null path throws before the try, so this case reaches the caller as an
            // exception rather than as null.
            if (string.IsNullOrEmpty(ImageFilePath))
            {
                throw new ArgumentNullException("Image File Name Cannot be Null or Empty", "ImageFilePath");
            }
            FileStream fs = null;
            try
            {
                byte[] img = new byte[0];
                FileInfo fInfo = new FileInfo(ImageFilePath);
                long imgLength = fInfo.Length;
                fs = new FileStream(ImageFilePath, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                // ReadBytes may return fewer bytes if the file shrinks after its length was taken.
                img = br.ReadBytes(Convert.ToInt32(imgLength));
                fInfo = null;
                imgLength = 0;
                fs.Close(); fs.Dispose();
                br.Close();
                return img;
            }
            catch (Exception)
            {
                if (fs != null)
                    fs.Close();
                return null;
            }
        }

        /// <summary>
        /// Turns the negative status codes of the signing step into Spanish messages. Several
        /// codes, for example -10 through -14, share the same generic text. Any code not listed,
        /// including zero and positive values, gets that same text from the default branch.
        /// </summary>
        public void MuestraErrorSellado(int numError, ref string mDescripcionError)
        {
            switch(numError)
            {
                case -1:
                    mDescripcionError = "Sello-No se puede abrir archivo de entrada "; //ENOENTRADA	 0x83736d83	 0x1	 cannot open input file
                    break;
                case -2:
                    mDescripcionError = "Sello-No se puede crear archivo de salida";//ENOSALIDA	 0x83736d82	 0x2	 cannot create output file
                    break;
                case  -3:
                    mDescripcionError = "Sello-Error de lectura de archivos";//EREADFILE	 0x83736d81	 0x3	 file reading error
                    break;
                case -4:
                    mDescripcionError = "Sello-Archivo de error de escritura";//EWRITE	         0x83736d80	 0x4	 write error
                    break;
                case -5:
                    mDescripcionError = "Sello-o hay suficiente memoria";//ENOMEMORIA	 0x837b6d83	 0x5	 no memory available
                    break;
                case -6:
                    mDescripcionError = "Sello-El parametro es incorrecto o falta";//EINVALIDO	 0x837b6d82	 0x6	 missing or invalid parameter
                    break;
                case -7:
                    mDescripcionError = "Sello-Datos esta en formato incorrecto";//EINVALIDFORMAT	 0x837b6d81	 0x7	 data is in invalid format
                    break;
                case -8:
                    mDescripcionError = "Sello-La data no es valida";//EINVALIDENTITY	 0x837b6d80	 0x8	 the data is invalid
                    break;
                case -9:
                    mDescripcionError = "Sello-Fin inesperado del archivo encontrado";//EENDOFFILE	 0x837b6d8f	 0x9	 unexpected end of file encountered
                    break;
                case -10:
                    mDescripcionError = "Sello-Error no desconocido";//EGENERAL	 0x837b6d8e	 0xA	 unspecified error occurred
                    break;
                case -11:
                    mDescripcionError = "Sello-Error no desconocido";//EUSAGE	 0x837b6d8d	 0xB	 usage error
                    break;
                case -12:
                    mDescripcionError = "Sello-Error no desconocido";//EBADVERSION	 0x837b6d8c	 0xC	 bad version number specified
                    break;
                case -13:
                    mDescripcionError = "Sello-Error no desconocido";//EBADAPP	 0x837b6d8b	 0xD	 bad application state
                    break;
                case -14:
                    mDescripcionError = "Sello-Error no desconocido";//EUNREFERENCED	 0x837b6d8a	 0xE	 unreferenced or implicit reference to cryptographic data
                    break;
                case -15:
                    mDescripcionError = "Sello-De error de descifrado";//EDECRYPT	 0x837b6d89	 0xF	 decryption error
                    break;
                case -16:
                    mDescripcionError = "Sello-Faltan datos requeridos";//EMISSINGDATA	 0x837b6d88	 0x10	 required data is missing
                    break;
                case -17:
                    mDescripcionError = "Sello-Opcion no valida";//EBADOPTION	 0x837b6d87	 0x11	 bad option specified
                    break;
                case -18:
                    mDescripcionError = "Sello-Error no desconocido";//EMULTIPLEENTRIES	 0x837b6d86	 0x12	 multiple entries match search criteria
                    break;
                case -19:
                    mDescripcionError = "Sello-Algoritmo o la version no soportada";//EALGUNSUPPORTED	 0x837b6d85	 0x13	 algorithm or version not supported
                    break;
                case -20:
                    mDescripcionError = "Sello-No se han encontrado datos para procesar";//EEMPTYINPUT	 0x837b6d84	 0x14	 no input data found for processing
                    break;
                case -21:
                    mDescripcionError = "Sello-No se pudo encontrar datos coincidente";//ENOMATCHINGDATA	 0x837b6d98	 0x15	 could not locate matching data
                    break;
                case -22:
                    mDescripcionError = "Sello-Firma no es valida o falta";//EINVALIDSIGNATURE	 0x837b6d97	 0x16	 signature is invalid or missing
                    break;
                case -23:
                    mDescripcionError = "Sello-Error en la auto-prueba de integridad";//EINTEGRITYTEST	 0x837b6d96	 0x17	 self-integrity test failure occurred
                    break;
                case -24:
                    mDescripcionError = "Sello-Error no desconocido";//EEXECUTABLECODING	 0x837b6d9f	 0x18	 executable coding error detected
                    break;
                case -25:
                    mDescripcionError = "Sello-Error no desconocido";//EINITPARAMETERS	 0x837b6d9e	 0x19	 invalid initialization parameters
                    break;
                case -26:
                    mDescripcionError = "Sello-Datos de una longitud no valida";//EINVALIDSIZE	 0x837b6d9d	 0x1A	 data of an invalid length/size was processed
                    break;
                case -27:
                    mDescripcionError = "Sello-No valido formato XML";//EMALFORMEDXML	 0x837b6d9c	 0x1B	 given XML was not formatted correctly
                    break;
                case -28:
                    mDescripcionError = "Sello-XML restriccion es violada";//EEXCEPTIONALCONDITION	 0x837b6d9b	 0x1C	 an exceptional condition ocurred on the given XML message
                    break;
                case -29:
                    mDescripcionError = "Sello-No es una consulta valida";//EINVALIDQUERY	 0x837b6d9a	 0x1D	 the given XQL query is invalid
                    break;
                case -30:
                    mDescripcionError = "Sello-No suficiente espacio en el bufer de salida";//EINSUFFICIENTOUTPUT	 0x837b6daf	 0x1E	 insufficient space for output of textual values
                    break;
                case -101:
                    mDescripcionError = "Sello-No valido el certificado X.509";//EPARSEERRORCERT	 0x837b6d82	 0x65	 error parsing the given X.509 certificate
                    break;
                case -102:
                    mDescripcionError = "Sello-Error interno con el analizador de XML";//EINTERNALXMLPARSER	 0x837b6da1	 0x66	 internal error from within the DOM parser
                    break;
                case -103:
                    mDescripcionError = "Sello-XML validador no funciona";//EXMLVALIDATION	 0x837b6da0	 0x67	 XML validation failure
                    break;
                case -104:
                    mDescripcionError = "Sello-Archivo DTD no es valida";//EFILETYPEDTD	 0x837b6daf	 0x68	 file type was DTD, which is illegal
                    break;
                // -9999 lies outside the two numbered ranges and has its own text.
                case -9999:
                    mDescripcionError = "Sello-Varios de error";
                    break;
                default:
                    mDescripcionError = "Sello-Error no desconocido";
                    break;
            }
        }

        /// <summary>
        /// Saves the CFDI to sRutaXml, first with the addenda file merged in when
        /// mRutaArchivoAddenda is not empty. The addenda text may contain the marker
        /// ReemplazarUUID, which is replaced with the document's UUID.
        /// </summary>
        public void GuardarCFDIConAddenda(string sRutaXml, string mRutaArchivoAddenda, string CFDI, ref string mDescripcionError)
        {
            String StrAddenda, StrCFDIModificado, StrCFDIConAddenda,StrUuid;

            // Finds the first "UUID" in the text and skips six characters: the name, the '=' and
            // the opening quote. For UUID="..." the start lands on the first character of the
            // value. This works only when there are no spaces around '=' and "UUID" does not
            // appear earlier in the text.
            int startIndex = CFDI.IndexOf("UUID") + 6; 

            // 36 characters is the length of a UUID in its hyphenated form. If less text remains,
            // Substring throws, and this method has no catch.
            StrUuid = CFDI.Substring(startIndex, 36);

            if (mRutaArchivoAddenda != "")
            {
                // Cleared first because ConstruirArchivoTexto only writes this value on failure,
                // so the check below would otherwise see an older message.
                mDescripcionError = "";
                //Obtenemos todo el contenido del archivo
                StrAddenda = File.ReadAllText(mRutaArchivoAddenda);

                StrAddenda = StrAddenda.Replace("ReemplazarUUID", StrUuid);
                // If the addenda file already includes its own opening tag, it is inserted as is
                // and must carry its closing tag. Otherwise it is wrapped in a new Addenda
                // element.
                if (StrAddenda.IndexOf("<cfdi:Addenda>") >= 0)
                { StrCFDIModificado = StrAddenda + "</cfdi:Comprobante>"; }
                else
                { StrCFDIModificado = "<cfdi:Addenda>" + StrAddenda + "</cfdi:Addenda></cfdi:Comprobante>"; }

                // Replaces every closing Comprobante tag, which puts the addenda just before the
                // end of the root element and adds the closing tag back.
                StrCFDIConAddenda = CFDI.Replace("</cfdi:Comprobante>", StrCFDIModificado);

                ConstruirArchivoTexto(sRutaXml, StrCFDIConAddenda, ref mDescripcionError);

                //Si manda error vuelve a guardar el CFDI pero sin la Addenda, es decir guarda el archivo original
                if (mDescripcionError != "")
                {
                    // On a write error the plain CFDI is written again. The first error message is
                    // not cleared, so it stays in mDescripcionError even when this second write
                    // succeeds.
                    ConstruirArchivoTexto(sRutaXml, CFDI, ref mDescripcionError);
                }
            }
            else
            {
                // Without an addenda, mDescripcionError is not reset, so after a successful write
                // it keeps whatever the caller passed in.
                ConstruirArchivoTexto(sRutaXml, CFDI, ref mDescripcionError);
            }
        }

        
        /// <summary>
        /// Writes text as UTF-8 with a byte order mark, because Encoding.UTF8 emits one. Failures
        /// are reported only by setting mDescripcionError; success leaves it unchanged.
        /// </summary>
        public void ConstruirArchivoTexto(string fileName, string data, ref string mDescripcionError)
        {
            FileStream fstream = null;
            try
            {
                //Si existe el archivo entonces se sobre escribira el archivo
                fstream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                StreamWriter fwrite = new StreamWriter(fstream, Encoding.UTF8);
                fwrite.Write(data);
                // Closing the writer flushes its buffered text; without this the file could stay
                // empty.
                fwrite.Close();
                fstream.Close();
            }
            catch (Exception ex)
            {
                if (fstream != null)
                    fstream.Close();

                mDescripcionError = ex.Message;

            }
        }

        /// <summary>
        /// Guesses a file's encoding from its first bytes. It returns the ANSI default when the
        /// file does not exist or has no recognised byte order mark.
        /// </summary>
        public static Encoding GetFileEncoding(string srcFile)
        {
            // *** Use Default of Encoding.Default (Ansi CodePage)
            Encoding enc = Encoding.Default;

            // *** Detect byte order mark if any - otherwise assume default
            byte[] buffer = new byte[5];
            if (File.Exists(srcFile))
            {
                FileStream file = new FileStream(srcFile, FileMode.Open, FileAccess.Read);
                try
                {
                    // A file shorter than five bytes leaves the rest of the buffer zero. For
                    // example, a two-byte file EF BB falls through to the default.
                    file.Read(buffer, 0, 5);
                }
                finally
                {
                    file.Close();
                }

                // The checks run in this order, so the UTF-32 little-endian mark FF FE 00 00 is
                // reported as Encoding.Unicode by the FF FE branch. Only the big-endian UTF-32
                // mark has its own branch.
                if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
                    enc = Encoding.UTF8;
                else if (buffer[0] == 0xfe && buffer[1] == 0xff)
                    enc = Encoding.BigEndianUnicode;
                else if (buffer[0] == 0xff && buffer[1] == 0xfe)
                    enc = Encoding.Unicode;
                else if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0xfe && buffer[3] == 0xff)
                    enc = new UTF32Encoding(true, true);
                else if (buffer[0] == 0x2b && buffer[1] == 0x2f && buffer[2] == 0x76)
                    enc = Encoding.UTF7;
            }

            return enc;
        }
        /// <summary>
        /// Gives the same output as ConstruirArchivoTexto, but as UTF-8 without a byte order mark.
        /// </summary>
        public void ConstruirArchivoTextoSinBom(string fileName, string data)
        {
            UTF8Encoding utf8SinBom = new UTF8Encoding(false);
            // There is no catch here, so I/O errors reach the caller.
            FileStream fstream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            try
            {
                StreamWriter fwrite = new StreamWriter(fstream, utf8SinBom);
                fwrite.Write(data);
                fwrite.Close();
            }
            finally
            {
                // Closes the file even when creating the writer or writing throws.
                fstream.Close();
            }
            
        }

        /// <summary>
        /// Returns true when any Acceso node under /Lantero/Licencia/Usuarios has a Licenciamiento
        /// attribute equal to ATipoLicencia. The comparison is case-sensitive.
        /// </summary>
        public static Boolean ValidarLicenciaTipo(string ALicencia, string ATipoLicencia)
        {
            var Xmldoc = new XmlDocument();
            try
            {
                 
                // A license string that is not well-formed XML throws here and ends in the catch,
                // which returns false.
                Xmldoc.LoadXml(ALicencia);
                // The path is absolute from the document root, so a root element other than
                // Lantero gives an empty list and false.
                XmlNodeList Acceso = Xmldoc.SelectNodes("/Lantero/Licencia/Usuarios/Acceso");
                foreach (XmlNode XMLChild in Acceso)
                {
                    // An Acceso node without a Licenciamiento attribute makes GetNamedItem return
                    // null and the Value access throw. That ends the whole search with false, even
                    // if a later node would match.
                    if (XMLChild.Attributes.GetNamedItem("Licenciamiento").Value == ATipoLicencia)
                        return true;
                }
            }
            catch (Exception e)
            {
                // Errors are logged through LogManager and never rethrown, so callers see only
                // false.
                LogManager Log = LogManager.Instance;
                Log.Write("Error: " + e.Message, LogMessageType.System);
            }
            return false;
        }
 
    }
}
