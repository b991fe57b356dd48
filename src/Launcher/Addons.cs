/*
 * Installs, detects and removes interface add-ons under the game's Interface\AddOns folder, using
 * the catalog's Addon records. Modulos turns every addon into a list of modules, and the other
 * methods work from that list. Instalado checks the first module's folder, and Desinstalar deletes
 * each module's folder. Instalar downloads each module's zip to the temp folder, clears the old
 * module folder and extracts the zip into AddOns. Progress covers all modules as one running total
 * built from the declared sizes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DalveZa
{
    // Addons: complementos de la interfaz del juego.
    // Son carpetas dentro de Interface/AddOns. El launcher los baja, los instala o los quita.
    public static class Addons
    {
        public static string Carpeta(string juego)
        {
            return Path.Combine(juego, "Interface", "AddOns");
        }

        // considera instalado cuando su primer módulo está en AddOns
        public static bool Instalado(string juego, Addon a)
        {
            // Only the first module's folder is checked, so an addon whose later modules were
            // deleted by hand still counts as installed.
            var mods = Modulos(a);
            if (mods.Count == 0) return false;
            return Directory.Exists(Path.Combine(Carpeta(juego), mods[0].id));
        }

        // modulos del addon; si viene del formato antiguo (un solo zip), se trata como un módulo
        public static List<ModuloAddon> Modulos(Addon a)
        {
            // A non-empty module list takes precedence over the legacy url. With neither, the
            // empty list makes Instalado return false, and Instalar and Desinstalar do nothing.
            if (a.modulos != null && a.modulos.Count > 0) return a.modulos;
            if (!string.IsNullOrEmpty(a.url))
                return new List<ModuloAddon> { new ModuloAddon { id = a.id, url = a.url, tamano = a.tamano } };
            return new List<ModuloAddon>();
        }

        public static List<string> Instalados(string juego)
        {
            string carpeta = Carpeta(juego);
            if (!Directory.Exists(carpeta)) return new List<string>();
            // Returns bare folder names: "...\AddOns\MiAddon" becomes "MiAddon".
            return Directory.GetDirectories(carpeta).Select(Path.GetFileName).ToList();
        }

        public static async Task Instalar(string juego, Addon a, Action<long, long> progreso, CancellationToken ct)
        {
            string destino = Carpeta(juego);
            Directory.CreateDirectory(destino);

            var mods = Modulos(a);
            // The progress total uses declared sizes. Two modules of 100 and 50 bytes give 150,
            // and 20 bytes into the second module reports 120 of 150.
            long total = mods.Sum(m => m.tamano);
            long hecho = 0;
            foreach (var m in mods)
            {
                string temporal = Path.Combine(Path.GetTempPath(), "dalveza_" + m.id + ".zip");
                var armazon = new ArchivoManifiesto { ruta = m.id, tamano = m.tamano, url = m.url };
                // Copied on each pass so the progress lambda keeps this module's starting offset
                // after hecho grows.
                long baseHecho = hecho;
                await BajarSinVerificar(armazon, temporal, (act, tam) => progreso(baseHecho + act, total), ct);

                string carpetaModulo = Path.Combine(destino, m.id);
                if (Directory.Exists(carpetaModulo))
                {
                    // The old folder is removed first because ExtractToDirectory throws when a
                    // file it would write already exists.
                    try { Directory.Delete(carpetaModulo, true); } catch { }
                }
                // Extracts into AddOns itself, not into the module folder, so each zip must carry
                // its module folder at its root.
                ZipFile.ExtractToDirectory(temporal, destino);
                try { File.Delete(temporal); } catch { }
                hecho += m.tamano;
            }
        }

        public static void Desinstalar(string juego, Addon a)
        {
            foreach (var m in Modulos(a))
            {
                string carpeta = Path.Combine(Carpeta(juego), m.id);
                if (Directory.Exists(carpeta))
                {
                    try { Directory.Delete(carpeta, true); } catch { }
                }
            }
        }

        // descarga simple de un addon sin comprobar hash
        private static async Task BajarSinVerificar(ArchivoManifiesto a, string destino,
                                                    Action<long, long> progreso, CancellationToken ct)
        {
            var req = (HttpWebRequest)WebRequest.Create(a.url);
            req.UserAgent = "DalveZaLauncher/3.0";
            req.Timeout = 30000;
            using (var resp = (HttpWebResponse)await req.GetResponseAsync())
            using (var origen = resp.GetResponseStream())
            using (var fs = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                var buffer = new byte[65536];
                // The reported total is the catalog's declared size, not the response length.
                long total = a.tamano;
                long acumulado = 0;
                int leidos;
                while ((leidos = await origen.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, leidos, ct);
                    acumulado += leidos;
                    progreso(acumulado, total);
                }
            }
        }
    }
}
