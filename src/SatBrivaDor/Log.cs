/*
 * Appends text lines to a per-day file under c:\logsat, optionally emptying that file first. Every
 * I/O error is swallowed, so logging never throws to callers.
 */
using System;
using System.IO;

namespace SatBrivaDor
{
    public class Log
    {
        private static StreamWriter writer = null;

        public static void Logar(string textoLogar)
        {
            Logar(textoLogar, false);
        }

        public static void Logar(string textoLogar, bool zeraLog)
        {
            try
            {
                // The day's file name comes from the current culture's short date with slashes
                // removed, so its format depends on regional settings.
                var local = @"c:\logsat\log-" + DateTime.Now.ToShortDateString().Replace("/", "") + ".txt";

                var localPasta = @"c:\logsat";

                if (zeraLog)
                {
                    if (!Directory.Exists(localPasta))
                    {
                        Directory.CreateDirectory(localPasta);
                    }

                    // Opening a StreamWriter without append overwrites the file, leaving it with
                    // one empty line.
                    var writerParaLimpar = new StreamWriter(local);
                    writerParaLimpar.WriteLine("");
                    writerParaLimpar.Close();
                }

                using (writer = File.AppendText(local))
                {
                    writer.WriteLine(textoLogar);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
