/*
 * Writes an error to standard error as the source given at construction, the text, then the
 * exception's message, with nothing between them.
 */
using System;

namespace EVVETIA.GEN.Tools
{
    public class LogMessages
    {
        private string m_Source;

        public LogMessages(string source)
        {
            m_Source = source;
        }

        public void LogError(string message, Exception ex)
        {
            Console.Error.WriteLine(m_Source + ": " + message + ex.Message);
        }
    }
}
