// Stand-in for the Log.Service library, which cannot be had here: only what src/Modulo.cs calls.
// Write appends one line (date and time, type, message) to Log.Service.log in the program's folder.
using System;
using System.IO;
using Log.Service.Contract.Constants;

namespace Log.Service.Contract.Constants
{
    public enum LogMessageType
    {
        System
    }
}

namespace Log.Service.Manager
{
    public class LogManager
    {
        private static readonly LogManager instancia = new LogManager();

        public static LogManager Instance
        {
            get { return instancia; }
        }

        public void Write(string mensaje, LogMessageType tipo)
        {
            var archivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.Service.log");
            File.AppendAllText(archivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + tipo + " " + mensaje + Environment.NewLine);
        }
    }
}
