using System;
using System.IO;
using System.Text;

namespace DalveZa
{
    // Recuerda la carpeta del juego entre arranques para no volver a preguntarla.
    // Se valida siempre (que siga teniendo el Wow.exe) antes de usarla: si el juego se
    // ha movido o desinstalado, la ruta guardada deja de valer y se vuelve a pedir.
    public static class Ajustes
    {
        private static string Archivo
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalveZa", "ajustes.txt");
            }
        }

        public static string RutaJuego()
        {
            try
            {
                if (!File.Exists(Archivo)) return null;
                foreach (string linea in File.ReadAllLines(Archivo))
                {
                    // Only the first juego= line counts. If that path is no longer valid, the
                    // result is null even if a later line would have been valid.
                    if (!linea.StartsWith("juego=", StringComparison.OrdinalIgnoreCase)) continue;
                    // 6 is the length of "juego=".
                    string ruta = linea.Substring(6).Trim();
                    return Detector.EsValida(ruta) ? ruta : null;
                }
            }
            catch { }
            return null;
        }

        public static void GuardarRutaJuego(string ruta)
        {
            try
            {
                // An empty path is not written, so the previously saved path stays.
                if (string.IsNullOrEmpty(ruta)) return;
                string carpeta = Path.GetDirectoryName(Archivo);
                if (!Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);
                // Overwrites the whole file, so only the juego= line is kept.
                File.WriteAllText(Archivo, "juego=" + ruta + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
