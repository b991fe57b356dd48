/*
 * Runs the DalveZa console launcher: Main takes the Bloqueo lock, and once it holds it a finally
 * block saves MemoriaVerificados and releases the lock on every return or exception. Ejecutar
 * reads manifiesto.json through Leer and prints the server status and news. It then either
 * installs or updates the launcher and returns at once, without running the typed command, or it
 * resolves the game folder, stores it with Ajustes, warns through Comprobar and dispatches on the
 * first argument. Downloads report through Progreso, which keeps rewriting one console line, so
 * callers print a newline after each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalveZa {

    /// <summary>
    /// Arranque de consola: toma el bloqueo, lee el manifiesto, se instala o se actualiza
    /// si toca y hace el trabajo del comando escrito.
    /// </summary>
    public static class Programa {

        // build de este launcher; si el manifiesto trae una mayor, se actualiza
        public const int BUILD = 300;

        // dirección base del servidor; se cambia con la variable DALVEZA_SERVIDOR
        public static string Servidor {
            get { return Environment.GetEnvironmentVariable("DALVEZA_SERVIDOR") ?? "http://localhost:8080/"; }
        }

        // Main es síncrono y espera al trabajo: así Tomar y Soltar van en el mismo hilo.
        public static int Main(string[] args) {
            // When the lock can't be taken this returns 1 before the try, so the finally doesn't
            // run: Soltar isn't called for a lock this process doesn't hold, and nothing is saved.
            if (!Bloqueo.Tomar(10)) {
                Console.WriteLine("Ya hay otro launcher de DalveZa abierto. Ciérralo y vuelve a intentarlo.");
                return 1;
            }
            try {
                Autoactualizador.LimpiarSobrante();
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the catch below prints the real message.
                return Ejecutar(args).GetAwaiter().GetResult();
            } catch (Exception e) {
                // Progreso writes with a carriage return and no newline, so this first ends any
                // progress line an exception interrupted.
                Console.WriteLine();
                Console.WriteLine(e.Message);
                return 1;
            } finally {
                MemoriaVerificados.Guardar();
                Bloqueo.Soltar();
            }
        }

        private static async Task<int> Ejecutar(string[] args) {
            Manifiesto m;
            // Only the manifest read gets its own message naming the server; a failing addons.json
            // read ends in Main's catch instead.
            try {
                m = Leer<Manifiesto>("manifiesto.json");
            } catch (Exception e) {
                Console.WriteLine("No se pudo leer el manifiesto de " + Servidor + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("{0}: {1}", m.servidor.nombre, m.estado.en_linea
                ? "en línea, " + m.estado.online + " jugadores" : "fuera de línea");
            foreach (var n in m.noticias ?? new List<Noticia>()) {
                Console.WriteLine("  {0}  {1}", n.fecha, n.titulo);
            }

            // Only a strictly greater build counts: with BUILD 300, a manifest build of 301
            // updates and 300 does not; a missing launcher entry never does.
            bool nueva = m.launcher != null && m.launcher.build > BUILD;
            // Installation is checked before updating: an uninstalled launcher installs the newer
            // build when there is one, otherwise it gets null url and hash; either way the command
            // isn't run and the exit code is 0.
            if (Autoinstalador.HayQueInstalar()) {
                Console.WriteLine("Instalando el launcher en " + Autoinstalador.CarpetaDestino);
                await Autoinstalador.Instalar(nueva ? m.launcher.url : null, nueva ? m.launcher.sha256 : null, Progreso);
                return 0;
            }
            if (nueva) {
                Console.WriteLine("Actualizando el launcher a la build " + m.launcher.build);
                await Autoactualizador.DescargarYPrepararReemplazo(m.launcher.url, m.launcher.sha256, Progreso);
                return 0;
            }

            string comando = args.Length > 0 ? args[0] : "";
            string valor = args.Length > 1 ? args[1] : null;
            // This returns before the version and language checks and before the switch.
            if (comando == "cliente" && valor != null) {
                Directory.CreateDirectory(valor);
                await Reparar(valor, m.cliente_completo.archivos);
                Ajustes.GuardarRutaJuego(valor);
                return 0;
            }
            if (comando == "juego" && !Detector.EsValida(valor)) {
                Console.WriteLine("La carpeta «" + valor + "» no tiene Wow.exe.");
                return 1;
            }
            // The ternary takes the explicit «juego» folder; otherwise the saved path, and only
            // when none is saved, Detector.Buscar.
            string juego = comando == "juego" ? valor : Ajustes.RutaJuego() ?? Detector.Buscar();
            if (juego == null) {
                Console.WriteLine("No se encontró el juego. Descarga el cliente completo:");
                Console.WriteLine("  torrent: " + m.cliente_completo.torrent);
                Console.WriteLine("  directo: " + m.cliente_completo.directo);
                Console.WriteLine("Luego indica su carpeta con «juego <carpeta>», o bájalo con «cliente <carpeta>».");
                return 1;
            }
            Ajustes.GuardarRutaJuego(juego);
            // Comprobar only prints warnings; a wrong build or missing language doesn't stop the
            // command.
            Comprobar(m, juego);

            switch (comando) {
                case "":
                case "juego":
                    await Reparar(juego, m.requeridos);
                    return 0;
                case "opcional":
                    // A null valor matches no group unless one has a null id, so «opcional» alone
                    // lists the groups and returns 1.
                    var grupo = m.opcionales.FirstOrDefault(g => g.id == valor);
                    if (grupo == null) {
                        Console.WriteLine("No existe el grupo opcional «" + valor + "». Los hay:");
                        foreach (var g in m.opcionales) {
                            Console.WriteLine("  {0}: {1}. {2}", g.id, g.nombre, g.descripcion);
                        }
                        return 1;
                    }
                    await Reparar(juego, grupo.archivos);
                    return 0;
                case "addons":
                    // The catalog is downloaded again for each command; the last line shows what
                    // is actually in the AddOns folder, including folders outside the catalog.
                    foreach (var a in Leer<CatalogoAddons>("addons.json").addons) {
                        Console.WriteLine("  [{0}] {1}: {2} {3} ({4})", Addons.Instalado(juego, a) ? "x" : " ",
                                          a.id, a.nombre, a.version, a.autor);
                    }
                    Console.WriteLine("En AddOns: " + string.Join(", ", Addons.Instalados(juego)));
                    return 0;
                case "addon":
                case "quitar":
                    var addon = Leer<CatalogoAddons>("addons.json").addons.FirstOrDefault(a => a.id == valor);
                    if (addon == null) {
                        Console.WriteLine("No existe el addon «" + valor + "».");
                        return 1;
                    }
                    if (comando == "addon") {
                        await Addons.Instalar(juego, addon, Progreso, CancellationToken.None);
                        Console.WriteLine();
                        Console.WriteLine("Instalado " + addon.nombre + ".");
                    } else {
                        Addons.Desinstalar(juego, addon);
                        Console.WriteLine("Quitado " + addon.nombre + ".");
                    }
                    return 0;
                default:
                    // Any other first argument, and «cliente» without a folder, ends here with
                    // exit code 1.
                    Console.WriteLine("Comandos: (ninguno), juego <carpeta>, cliente <carpeta>, opcional <id>, " +
                                      "addons, addon <id>, quitar <id>");
                    return 1;
            }
        }

        /// <summary>Lee un JSON del servidor (el manifiesto o el catálogo de addons).</summary>
        public static T Leer<T>(string nombre) {
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
                string texto = web.DownloadString(Servidor + nombre);
                // MaxJsonLength is raised so a large manifest doesn't hit the serializer's default
                // length limit.
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(texto);
            }
        }

        // avisa si el Wow.exe no es la build que pide el servidor o falta su idioma
        private static void Comprobar(Manifiesto m, string juego) {
            string encontrada;
            if (!Detector.EsVersionCorrecta(juego, m.cliente_requerido.build, out encontrada)) {
                Console.WriteLine("Aviso: el juego es la versión {0} y el servidor pide la {1} ({2}).",
                                  encontrada, m.cliente_requerido.version, m.cliente_requerido.build);
            }
            var idiomas = Detector.IdiomasInstalados(juego);
            Console.WriteLine("Idiomas instalados: " + string.Join(", ", idiomas));
            if (!idiomas.Contains(m.servidor.locale_por_defecto)) {
                Console.WriteLine("Aviso: falta el idioma del servidor, " + m.servidor.locale_por_defecto + ".");
            }
        }

        /// <summary>Comprueba cada archivo y baja los que faltan; devuelve cuántos bajó.</summary>
        public static async Task<int> Reparar(string juego, List<ArchivoManifiesto> archivos) {
            int bajados = 0;
            foreach (var a in archivos) {
                // The manifest path may use either separator; both become the platform one, e.g.
                // "Data\\patch.MPQ" turns into "Data/patch.MPQ" under Mono on Linux.
                string destino = Path.Combine(juego, a.ruta.Replace('\\', Path.DirectorySeparatorChar)
                                                            .Replace('/', Path.DirectorySeparatorChar));
                // Files Falta accepts are skipped, which is why a second pass over a complete
                // folder returns 0.
                if (!Descargador.Falta(destino, a)) { continue; }
                Console.WriteLine("Descargando " + a.ruta);
                await Descargador.Bajar(a, destino, Progreso, CancellationToken.None);
                Console.WriteLine();
                bajados++;
            }
            Console.WriteLine("Comprobados {0} archivos, descargados {1}.", archivos.Count, bajados);
            return bajados;
        }

        // una sola línea de consola que se reescribe con el porcentaje
        private static void Progreso(long hecho, long total) {
            // Integer percent: 512 of 2048 bytes gives 25; a total of 0, as for an empty file,
            // shows 100 rather than dividing by zero. {0,3} pads to three columns and \r returns
            // to the line start, so each call overwrites the previous one.
            Console.Write("\r  {0,3}%", total > 0 ? hecho * 100 / total : 100);
        }
    }
}
