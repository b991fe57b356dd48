/*
 * Caches which files were already verified, so their hashes need not be recomputed. The cache is
 * one process-wide dictionary keyed by path without regard to case. It loads lazily from
 * verificados.txt on the first lookup or update, changes in memory through Apuntar and Olvidar,
 * and is written back only by Guardar. Every public method takes the same lock, so Cargar always
 * runs under it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalveZa
{
    // Recuerda qué archivos ya se han comprobado y están correctos, para no volver a
    // verificarlos en cada arranque.
    //
    // Se da por bueno un archivo si coinciden tamaño, fecha de última modificación y
    // hash registrado. Si el archivo se altera, cambia la fecha y se vuelve a comprobar.
    public static class MemoriaVerificados
    {
        private static readonly Dictionary<string, Entrada> _datos =
            new Dictionary<string, Entrada>(StringComparer.OrdinalIgnoreCase);
        private static bool _cargado;
        private static bool _sucio;
        private static readonly object _cerrojo = new object();

        private class Entrada
        {
            public long Tamano;
            public long Fecha;
            public string Sha;
        }

        private static string Archivo
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalveZa", "verificados.txt");
            }
        }

        private static void Cargar()
        {
            if (_cargado) return;
            // Set before reading, so a missing or unreadable file leaves an empty cache and is not
            // retried until the process restarts.
            _cargado = true;
            try
            {
                if (!File.Exists(Archivo)) return;
                foreach (string linea in File.ReadAllLines(Archivo))
                {
                    // formato: ruta|tamano|fecha|sha
                    string[] p = linea.Split('|');
                    // Malformed lines are skipped. A path containing '|' splits into more than
                    // four fields and is dropped the same way.
                    if (p.Length != 4) continue;
                    long tam, fec;
                    if (!long.TryParse(p[1], out tam) || !long.TryParse(p[2], out fec)) continue;
                    // A later line with the same path replaces an earlier one.
                    _datos[p[0]] = new Entrada { Tamano = tam, Fecha = fec, Sha = p[3] };
                }
            }
            catch { }
        }

        // ¿ya comprobado y sigue igual?
        public static bool YaVerificado(string ruta, long tamano, string sha)
        {
            lock (_cerrojo)
            {
                Cargar();
                Entrada e;
                if (!_datos.TryGetValue(ruta, out e)) return false;
                if (e.Tamano != tamano) return false;
                if (!string.Equals(e.Sha, sha, StringComparison.OrdinalIgnoreCase)) return false;
                try
                {
                    // Exact tick comparison: any later write, even with identical size and
                    // content, changes the time and forces a new check.
                    return e.Fecha == File.GetLastWriteTimeUtc(ruta).Ticks;
                }
                catch { return false; }
            }
        }

        // anotar como buena una vez verificada
        public static void Apuntar(string ruta, long tamano, string sha)
        {
            lock (_cerrojo)
            {
                Cargar();
                try
                {
                    // The modification time is read at this moment, so Apuntar must be called
                    // after the file is in its final state. If reading the time fails, no entry is
                    // recorded.
                    _datos[ruta] = new Entrada
                    {
                        Tamano = tamano,
                        Fecha = File.GetLastWriteTimeUtc(ruta).Ticks,
                        Sha = sha
                    };
                    _sucio = true;
                }
                catch { }
            }
        }

        // guardar al cerrar (solo si hubo cambios)
        public static void Guardar()
        {
            lock (_cerrojo)
            {
                // With nothing recorded or removed since the last save, the file is left
                // untouched.
                if (!_sucio) return;
                try
                {
                    string carpeta = Path.GetDirectoryName(Archivo);
                    if (!Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);
                    var sb = new StringBuilder();
                    // The whole file is rewritten from the dictionary, one ruta|tamano|fecha|sha
                    // line per entry.
                    foreach (var par in _datos)
                        sb.Append(par.Key).Append('|').Append(par.Value.Tamano).Append('|')
                          .Append(par.Value.Fecha).Append('|').Append(par.Value.Sha).Append("\r\n");
                    File.WriteAllText(Archivo, sb.ToString(), new UTF8Encoding(false));
                    _sucio = false;
                }
                catch { }
            }
        }

        // olvidar un archivo (se fuerza su recomprobación)
        public static void Olvidar(string ruta)
        {
            lock (_cerrojo)
            {
                Cargar();
                // The cache is marked dirty only when an entry actually existed.
                if (_datos.Remove(ruta)) _sucio = true;
            }
        }
    }
}
