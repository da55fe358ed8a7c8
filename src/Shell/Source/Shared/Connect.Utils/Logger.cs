using System;
using System.IO;

namespace Connect.Utils
{
    public class Logger : IDisposable
    {
        private StreamWriter writer;

        public void Open(string path)
        {
            writer = new StreamWriter(path, true);
        }

        public void Log(string message)
        {
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
            writer.Flush();
        }

        public void Dispose()
        {
            writer?.Dispose();
            writer = null;
        }
    }
}
