/*
 * Locates a game folder, confirms that it holds Wow.exe, reads the executable's file version and
 * lists installed text locales. Buscar tries the two registry keys first. It then tries every
 * ready drive against a fixed list of relative folder names and returns the first candidate that
 * EsValida accepts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DalveZa
{
    // Busca la instalación del cliente 3.3.5a en el equipo.
    public static class Detector
    {
        // 1) registro (donde la mayoría de servidores meten la ruta);
        // 2) si no, recorre los discos buscando carpetas con nombres habituales.
        public static string Buscar()
        {
            string[] claves = new string[]
            {
                @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft",
                @"SOFTWARE\Blizzard Entertainment\World of Warcraft"
            };
            // Both keys are read from HKLM in this order. A missing key, or a value that fails
            // EsValida, falls through to the next key and then to the disk scan.
            foreach (string clave in claves)
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(clave))
                    {
                        if (k == null) continue;
                        string ruta = k.GetValue("InstallPath") as string;
                        if (EsValida(ruta)) return ruta;
                    }
                }
                catch { }
            }

            string[] habituales = new string[]
            {
                @"Juegos\WoW DalveZa", @"WoW DalveZa", @"Juegos\WoW DalveZa 3.3.5a",
                @"Juegos\WoW Cyvator 3.3.5a", @"WoW Cyvator 3.3.5a", @"WoW Cyvator",
                @"Juegos\World of Warcraft", @"Games\World of Warcraft", @"World of Warcraft",
                @"WoW", @"Program Files (x86)\World of Warcraft"
            };
            // Drives are the outer loop and names the inner one, so every name is tried on one
            // ready drive before the next drive. The first valid hit ends the search, and null is
            // returned only after every combination fails.
            foreach (var disco in DriveInfo.GetDrives().Where(x => x.IsReady))
            {
                foreach (string rel in habituales)
                {
                    try
                    {
                        string cand = Path.Combine(disco.RootDirectory.FullName, rel);
                        if (EsValida(cand)) return cand;
                    }
                    catch { }
                }
            }
            return null;
        }

        public static bool EsValida(string carpeta)
        {
            return !string.IsNullOrEmpty(carpeta)
                && Directory.Exists(carpeta)
                && File.Exists(Path.Combine(carpeta, "Wow.exe"));
        }

        // ¿la instalación es la build que pide el servidor? Se mira la versión del Wow.exe.
        public static bool EsVersionCorrecta(string carpeta, int buildEsperada, out string encontrada)
        {
            encontrada = "desconocida";
            try
            {
                var info = FileVersionInfo.GetVersionInfo(Path.Combine(carpeta, "Wow.exe"));
                encontrada = info.FileVersion ?? "desconocida";
                // This is a substring match on the version text. Build 12340 is accepted for
                // "3.3.5.12340", and so is any version string that contains those digits
                // elsewhere.
                return encontrada.Contains(buildEsperada.ToString());
            }
            catch { return false; }
        }

        // Idiomas de texto instalados: subcarpetas de Data con nombre tipo locale (enUS, esES…)
        public static List<string> IdiomasInstalados(string carpeta)
        {
            var lista = new List<string>();
            string data = Path.Combine(carpeta, "Data");
            if (!Directory.Exists(data)) return lista;
            foreach (var d in Directory.GetDirectories(data))
            {
                string n = Path.GetFileName(d);
                // A name passes if it has four characters, a lowercase first and an uppercase
                // third. "enUS" and "esES" pass, and "Interface" fails on length.
                if (n.Length == 4 && char.IsLower(n[0]) && char.IsUpper(n[2]))
                    lista.Add(n);
            }
            return lista;
        }
    }
}
