// Example: prints the values of the settings file named on the command line and, given KEY VALUE,
// saves that change while the game's client files in the file's folder are held.
using System;
using System.Collections.Generic;
using System.IO;

namespace Metin2Config.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("Kullanım: ConfigExample.exe AYAR_DOSYASI [ANAHTAR DEĞER]");
                return 1;
            }
            try
            {
                var document = new ConfigDocument(args[0]);
                foreach (KeyValuePair<string, string> value in document.Values())
                    Console.WriteLine(value.Key + " = " + value.Value);
                if (args.Length == 3)
                    using (ConfigDocument.HoldGameFiles(Path.GetDirectoryName(Path.GetFullPath(args[0]))))
                        document.Save(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [args[1]] = args[2] });
                return 0;
            }
            catch (IOException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
