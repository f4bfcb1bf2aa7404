// Stands in for the BralaNor SDK (BralaNor.Transformer.Sdk), which can't be had: only the members that the plug-in calls,
// and the log writer that the server would hand in.
using System.IO;

namespace BralaNor.Transformer.Sdk
{
    public enum LogLevel
    {
        Information,
        Warning,
        Error
    }

    public interface ILogWriter
    {
        void Log(string pMessage, LogLevel pLevel);
    }

    // Host side: writes each entry with its level to the given writer.
    public class TextLogWriter : ILogWriter
    {
        private TextWriter _writer;

        public TextLogWriter(TextWriter pWriter)
        {
            this._writer = pWriter;
        }

        public void Log(string pMessage, LogLevel pLevel)
        {
            this._writer.WriteLine("{0}: {1}", pLevel, pMessage);
        }
    }
}
