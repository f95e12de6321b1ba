using System;

namespace ObvoVik.Exchange.TransportAgentManager
{
    static class TraceLog
    {
        /// <summary>
        /// Write on the console
        /// </summary>
        /// <param name="messageString"></param>
        internal static void WriteInConsole(string messageString)
        {
            Console.WriteLine(messageString);
        }
    }
}
