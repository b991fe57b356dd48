/*
 * Checks whether a local file matches a manifest entry by size and SHA-256, and downloads it if it
 * does not. Falta tries the cheap tests first: existence, then length, then the MemoriaVerificados
 * session record. Only then does it hash the whole file, and it records or forgets the result.
 * Bajar writes into a ".parcial" file next to the destination and resumes from that file's current
 * length with an HTTP Range request. Finalizar accepts the data only if the hash matches, then
 * replaces the destination and records it as verified.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DalveZa {

    /// <summary>Decide qué falta de verdad y baja con reanudación y verificación real.</summary>
    public static class Descargador {

        public static bool Falta(string destino, ArchivoManifiesto a) {
            if (!File.Exists(destino)) { return true; }
            var info = new FileInfo(destino);
            // A size mismatch settles the answer without reading the file, so a truncated file
            // never costs a full hash.
            if (info.Length != a.tamano) { return true; }
            // Si ya lo verificamos esta sesión, inmediato
            if (MemoriaVerificados.YaVerificado(destino, a.tamano, a.sha256)) { return false; }
            // Hashing reads the whole file, which is the expensive path. A match is recorded so
            // that later calls with the same size and hash return early at the check above.
            bool ok = Huella(destino).Equals(a.sha256, StringComparison.OrdinalIgnoreCase);
            if (ok) {
                MemoriaVerificados.Apuntar(destino, a.tamano, a.sha256);
            } else {
                MemoriaVerificados.Olvidar(destino);
            }
            return !ok;
        }

        public static string Huella(string ruta) {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(ruta)) {
                // BitConverter yields pairs such as "AB-CD-…". Removing the dashes and lowering
                // the case gives 64 lowercase hex characters, which the callers compare
                // case-insensitively.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Baja a &lt;destino&gt;.parcial reanudando con Range; al terminar valida el SHA y
        /// solo entonces mueve a destino. Si la descarga se corta el .parcial se queda para retomar.
        /// </summary>
        public static async Task Bajar(ArchivoManifiesto a, string destino,
                                       Action<long, long> progreso, CancellationToken ct) {
            string carpeta = Path.GetDirectoryName(destino);
            if (!string.IsNullOrEmpty(carpeta)) { Directory.CreateDirectory(carpeta); }
            string parcial = destino + ".parcial";

            // A zero-byte entry makes no request, and an existing destination is left as it is.
            if (a.tamano == 0) {                     // archivo vacío
                if (!File.Exists(destino)) { File.Create(destino).Dispose(); }
                progreso(0, 0);
                return;
            }

            long yaTengo = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
            // A partial longer than the expected size cannot be a prefix of the file. For example,
            // with tamano 1000 and 1200 bytes on disk, the partial is deleted and the download
            // restarts at 0.
            if (yaTengo > a.tamano) { File.Delete(parcial); yaTengo = 0; }
            // An exactly full partial skips the network and goes straight to hash validation and
            // the move.
            if (yaTengo == a.tamano) {               // el parcial ya está entero
                Finalizar(parcial, destino, a);
                return;
            }

            // 30 s para obtener la respuesta; luego 120 s de espera en lectura/escritura.
            var req = (HttpWebRequest)WebRequest.Create(a.url);
            req.UserAgent = "DalveZaLauncher/3.0";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 120000;
            // Requests bytes from this offset to the end. For example, holding 400 bytes asks for
            // "bytes=400-".
            if (yaTengo > 0) { req.AddRange(yaTengo); }

            using (var resp = (HttpWebResponse)await req.GetResponseAsync()) {
                // A non-206 reply carries the whole file, so appending it would duplicate the
                // prefix. Resetting to 0 makes the stream below open with Create, which truncates
                // the file.
                if (yaTengo > 0 && resp.StatusCode != HttpStatusCode.PartialContent) {
                    yaTengo = 0;                     // el servidor ignoró Range: arrancar de cero
                }
                using (var origen = resp.GetResponseStream())
                using (var fs = new FileStream(parcial, yaTengo > 0 ? FileMode.Append : FileMode.Create,
                                               FileAccess.Write, FileShare.None, 65536)) {
                    var buffer = new byte[65536];
                    long acumulado = yaTengo;
                    int leidos;
                    // If the token is cancelled, the loop stops and the bytes written so far stay
                    // in .parcial for the next attempt.
                    while ((leidos = await origen.ReadAsync(buffer, 0, buffer.Length, ct)) > 0) {
                        await fs.WriteAsync(buffer, 0, leidos, ct);
                        acumulado += leidos;
                        // Progress uses the manifest size as the total, not the response length.
                        progreso(acumulado, a.tamano);
                    }
                }
            }
            Finalizar(parcial, destino, a);
        }

        private static void Finalizar(string parcial, string destino, ArchivoManifiesto a) {
            // Deleting on a mismatch keeps the next attempt from resuming on top of bad bytes.
            if (!Huella(parcial).Equals(a.sha256, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(parcial);
                throw new Exception("El archivo descargado llegó corrupto: " + a.ruta);
            }
            // Windows no deja reemplazar un archivo que el juego tiene abierto.
            try {
                // File.Move fails if the target exists, so the old file is deleted first. If the
                // delete fails, the verified partial stays intact, and a retry reaches the
                // full-partial shortcut without downloading again.
                if (File.Exists(destino)) { File.Delete(destino); }
                File.Move(parcial, destino);
                MemoriaVerificados.Apuntar(destino, a.tamano, a.sha256);
            } catch (IOException) {
                throw new Exception($"No se pudo reemplazar «{Path.GetFileName(a.ruta)}» porque el juego " +
                                     "lo tiene abierto. Cierra World of Warcraft por completo y pulsa " +
                                     "REINTENTAR. No se pierde nada de lo descargado.");
            } catch (UnauthorizedAccessException) {
                throw new Exception("Windows no deja escribir en la carpeta del juego. Cierra World " +
                                     "of Warcraft y, si sigue fallando, abre el launcher como " +
                                     "administrador.");
            }
        }
    }
}
