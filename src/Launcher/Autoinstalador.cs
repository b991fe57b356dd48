using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace DalveZa
{
    // Cuando el launcher se abre fuera de su ruta fija (i.e. lo ha bajado un
    // participante nuevo), se copia solo a esa ruta, crea el acceso del escritorio
    // y se re-lanza desde ahí.
    public static class Autoinstalador
    {
        public static string CarpetaDestino
        {
            get
            {
                // Same folder that Ajustes and MemoriaVerificados use for their files.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveZa");
            }
        }

        private static string ExeActual { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        // true si el launcher actual no está en su ruta fija
        public static bool HayQueInstalar()
        {
            try
            {
                // Case-insensitive comparison with trailing backslashes removed, so C:\X and c:\x\
                // count as the same folder.
                return !string.Equals(Path.GetDirectoryName(ExeActual).TrimEnd('\\'),
                                      CarpetaDestino.TrimEnd('\\'),
                                      StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Copia el launcher a la ruta fija, crea el acceso del escritorio y se relanza.
        // Si se le pasa urlVersionNueva, la copia se hace DESDE esa descarga en vez de
        // desde el exe actual, así solo se descarga una vez; solo si su SHA-256 es sha256.
        public static async Task Instalar(string urlVersionNueva = null, string sha256 = null, Action<long, long> progreso = null)
        {
            Directory.CreateDirectory(CarpetaDestino);
            string destino = Path.Combine(CarpetaDestino, "DalveZa.exe");

            // With a url, the new version is downloaded straight into the fixed folder instead of
            // copying the running exe.
            if (!string.IsNullOrEmpty(urlVersionNueva))
            {
                // Downloaded under a temporary name and then moved, so a partial download never
                // sits under the DalveZa.exe name.
                string temporal = destino + ".descargando";
                var req = (HttpWebRequest)WebRequest.Create(urlVersionNueva);
                req.UserAgent = "DalveZaLauncher/3.0";
                using (var resp = (HttpWebResponse)await req.GetResponseAsync())
                using (var origen = resp.GetResponseStream())
                using (var fs = new FileStream(temporal, FileMode.Create, FileAccess.Write))
                {
                    long total = resp.ContentLength;
                    long hecho = 0;
                    var buffer = new byte[65536];
                    int leidos;
                    while ((leidos = await origen.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, leidos);
                        hecho += leidos;
                        if (progreso != null) progreso(hecho, total);
                    }
                }
                // When sha256 is null, Equals returns false and the download is always rejected.
                if (!Descargador.Huella(temporal).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(temporal); } catch { }
                    throw new Exception("La descarga no parece un programa válido. Inténtalo de nuevo en un momento.");
                }
                // File.Move does not overwrite, so the existing copy is deleted first.
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(temporal, destino);
            }
            else
            {
                // Overwrites any copy already in the fixed folder.
                File.Copy(ExeActual, destino, true);
            }

            CrearAcceso(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), destino);
            CrearAcceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), destino);

            // The lock is released before launching, so the copy just started can take it.
            Bloqueo.Soltar();
            Process.Start(new ProcessStartInfo { FileName = destino, WorkingDirectory = CarpetaDestino, UseShellExecute = true });
        }

        private static void CrearAcceso(string carpeta, string destinoExe)
        {
            try
            {
                if (!Directory.Exists(carpeta)) return;
                string lnk = Path.Combine(carpeta, "WoW DalveZa Launcher.lnk");
                // Windows Script Host shell object. If it is not registered, no shortcut is made
                // and the install carries on.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                dynamic shell = Activator.CreateInstance(t);
                dynamic link = shell.CreateShortcut(lnk);
                link.TargetPath = destinoExe;
                link.WorkingDirectory = Path.GetDirectoryName(destinoExe);
                // ",0" selects the first icon inside the exe.
                link.IconLocation = destinoExe + ",0";
                link.Description = "WoW DalveZa — World of Warcraft 3.3.5a";
                link.Save();
            }
            catch { }
        }
    }
}
