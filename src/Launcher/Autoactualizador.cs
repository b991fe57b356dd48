using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace DalveZa
{
    // El launcher se actualiza a sí mismo. Igual que Windows no deja borrar un programa
    // mientras se está usando, el .exe que está corriendo no se puede machacar: se le quita
    // el nombre (queda como viejo) y el nuevo ocupa su sitio. Al arrancar se borra el sobrante.
    public static class Autoactualizador
    {
        /// <summary>
        /// The running exe is renamed to this name, and it is deleted on the next start. Both
        /// places must use the same name.
        /// </summary>
        private const string SOBRANTE = "DalveZa.viejo.exe";

        public static void LimpiarSobrante()
        {
            try
            {
                string carpeta = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string viejo = Path.Combine(carpeta, SOBRANTE);
                // If the previous process still holds the file, the delete fails and the error is
                // swallowed.
                if (File.Exists(viejo)) File.Delete(viejo);
            }
            catch { }
        }

        // descarga el launcher nuevo, lo deja en su sitio y lo lanza sustituyendo al actual
        public static async Task DescargarYPrepararReemplazo(string url, string sha256, Action<long, long> progreso)
        {
            string exeActual = Process.GetCurrentProcess().MainModule.FileName;
            string carpeta = Path.GetDirectoryName(exeActual);
            string descarga = Path.Combine(carpeta, "DalveZa.descargando");
            string viejo = Path.Combine(carpeta, SOBRANTE);

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "DalveZaLauncher/3.0";
            using (var resp = (HttpWebResponse)await req.GetResponseAsync())
            using (var origen = resp.GetResponseStream())
            using (var fs = new FileStream(descarga, FileMode.Create, FileAccess.Write))
            {
                // ContentLength is -1 when the server does not send it, and progreso then receives
                // that as the total.
                long total = resp.ContentLength;
                long hecho = 0;
                var buffer = new byte[65536];
                int leidos;
                while ((leidos = await origen.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, leidos);
                    hecho += leidos;
                    progreso(hecho, total);
                }
            }

            // Si el servidor devolvió una página de error en vez del programa, o un archivo
            // que no es el del manifiesto (SHA-256), no se intercambia.
            if (!PareceEjecutable(descarga) || !Descargador.Huella(descarga).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(descarga); } catch { }
                throw new Exception("La descarga no parece un programa válido. Inténtalo de nuevo en un momento.");
            }

            // intercambio: renombrar el que está en ejecución, poner el nuevo, lanzarlo
            try { if (File.Exists(viejo)) File.Delete(viejo); } catch { }
            // Windows allows renaming a running exe even though it blocks overwriting or deleting
            // it. If this move throws, nothing has changed yet.
            File.Move(exeActual, viejo);
            try
            {
                File.Move(descarga, exeActual);
            }
            catch
            {
                // si el nuevo no se ha podido poner, se restaura el viejo para no quedarnos a medias
                try { File.Move(viejo, exeActual); } catch { }
                try { File.Delete(descarga); } catch { }
                throw;
            }

            // The lock is released before starting the new process, so that process's Tomar can
            // succeed while this one is still closing.
            Bloqueo.Soltar();
            Process.Start(new ProcessStartInfo { FileName = exeActual, WorkingDirectory = carpeta, UseShellExecute = true });
        }

        // Un .exe válido empieza por "MZ". Una página HTML no: empieza por "<".
        private static bool PareceEjecutable(string ruta)
        {
            try
            {
                using (var fs = File.OpenRead(ruta))
                {
                    // Files under 64 bytes are rejected, since the DOS header alone is 64 bytes.
                    if (fs.Length < 64) return false;
                    // Reads bytes 0 and 1 in order. If the first byte does not match, the second
                    // is not read.
                    return fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A;   // "MZ"
                }
            }
            catch { return false; }
        }
    }
}
