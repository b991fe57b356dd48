/*
 * xUnit tests that drive the launcher's classes in this process against a local Servidor over the
 * data folder found by BuscarDatos, and run the launcher as a child process through Lanzar where a
 * case has to go through Main. The static constructor sets XDG_DATA_HOME and DALVEZA_SERVIDOR
 * before any test runs, and Programa.Servidor reads the variable on each access, so every
 * in-process Leer reaches that server. Each test takes fresh folders from Temporal under Raiz, all
 * removed when the domain unloads. Actualizar copies the data, bumps the launcher build in its
 * manifest and starts a second server, so the update and install paths can be judged by the
 * child's output and the files it leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DalveZa {

    // Pruebas del launcher contra el servidor sustituto (stubs/) en un puerto libre de localhost.
    // LocalApplicationData (XDG_DATA_HOME en Mono) es una carpeta temporal: ajustes.txt y
    // verificados.txt de verdad no se tocan. Autoinstalador y Autoactualizador solo se ejecutan
    // en un proceso hijo, con una copia del runtime de Mono: aquí moverían el del sistema.
    public class Pruebas {

        private static readonly string Raiz = Path.Combine(Path.GetTempPath(), "dalveza-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static initializers run in text order; Temporal combines with Raiz, so Raiz must stay
        /// above this line or Path.Combine gets null and throws.
        /// </summary>
        private static readonly string Xdg = Temporal();
        private static readonly string Datos = BuscarDatos(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string Url;

        static Pruebas() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Xdg);
            // Url is only known once the server listens on a free port, which is why
            // DALVEZA_SERVIDOR is set after this.
            Arrancar(Datos, out Url);
            Environment.SetEnvironmentVariable("DALVEZA_SERVIDOR", Url);
            // Deletes every test folder, runtime copies included, when the test domain unloads.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(Raiz, true);
        }

        [Fact]
        public async Task RepararBajaLosRequeridosYLaSegundaVezNinguno() {
            var m = Programa.Leer<Manifiesto>("manifiesto.json");
            string juego = Temporal();
            // A new empty folder lacks every required file, so the first pass must download all of
            // them; the second pass over the same folder must find nothing missing.
            Assert.Equal(m.requeridos.Count, await Programa.Reparar(juego, m.requeridos));
            foreach (var a in m.requeridos) {        // incluido uno de cero bytes
                // The server computed each hash from its own copy, so the written file must hash
                // the same.
                Assert.Equal(a.sha256, Descargador.Huella(Path.Combine(juego, a.ruta)));
            }
            Assert.Equal(0, await Programa.Reparar(juego, m.requeridos));
        }

        [Fact]
        public async Task BajarReanudaElParcialConRange() {
            var a = Programa.Leer<Manifiesto>("manifiesto.json").requeridos[0];
            byte[] real = File.ReadAllBytes(Path.Combine(Datos, "archivos", a.ruta));
            // el .parcial no empieza como el real: solo pidiendo el resto con Range sale «esperado»
            byte[] esperado = Enumerable.Repeat((byte)'x', 10).Concat(real.Skip(10)).ToArray();
            string destino = Path.Combine(Temporal(), "patch.MPQ");
            File.WriteAllBytes(destino, esperado);
            // The expected hash becomes esperado's, so a download that restarted from zero would
            // fail the check.
            a.sha256 = Descargador.Huella(destino);
            // Only the .parcial remains, as after an interrupted download.
            File.Delete(destino);
            File.WriteAllBytes(destino + ".parcial", esperado.Take(10).ToArray());

            await Descargador.Bajar(a, destino, (hecho, total) => { }, CancellationToken.None);
            Assert.Equal(esperado, File.ReadAllBytes(destino));
            Assert.False(File.Exists(destino + ".parcial"));
        }

        [Fact]
        public async Task FaltaDetectaCambiosYUnaDescargaCorruptaNoQueda() {
            var a = Programa.Leer<Manifiesto>("manifiesto.json").requeridos[0];
            string destino = Path.Combine(Temporal(), "patch.MPQ");
            await Descargador.Bajar(a, destino, (hecho, total) => { }, CancellationToken.None);
            Assert.False(Descargador.Falta(destino, a));
            File.AppendAllText(destino, "x");                    // otro tamaño
            Assert.True(Descargador.Falta(destino, a));
            byte[] alterado = File.ReadAllBytes(Path.Combine(Datos, "archivos", a.ruta));
            // Flipping one bit keeps the size, so Falta has to compare contents, not just length.
            alterado[0] ^= 1;                                     // mismo tamaño, otro contenido
            File.WriteAllBytes(destino, alterado);
            Assert.True(Descargador.Falta(destino, a));

            // The manifest now names a sha256 other than the one the server computed, so the
            // download must fail its check.
            a.sha256 = new string('0', 64);
            // A fresh folder, so afterwards neither the final file nor its .parcial may exist
            // there.
            string otro = Path.Combine(Temporal(), "patch.MPQ");
            var e = await Assert.ThrowsAsync<Exception>(
                () => Descargador.Bajar(a, otro, (hecho, total) => { }, CancellationToken.None));
            Assert.Contains("corrupto", e.Message);
            Assert.False(File.Exists(otro + ".parcial"));
            Assert.False(File.Exists(otro));
        }

        [Fact]
        public void MemoriaValeHastaQueSeReescribeOSeOlvida() {
            string f = Path.Combine(Temporal(), "a.MPQ");
            File.WriteAllText(f, "abc");
            MemoriaVerificados.Apuntar(f, 3, "aa");
            // "aa" is not the file's hash, so this passes only because the memory compares what
            // Apuntar stored instead of hashing the file.
            Assert.True(MemoriaVerificados.YaVerificado(f, 3, "aa"));
            Thread.Sleep(50);                                     // que la fecha del disco avance
            File.WriteAllText(f, "abd");
            // Same size, new content and a later write time: the entry must no longer count.
            Assert.False(MemoriaVerificados.YaVerificado(f, 3, "aa"));
            MemoriaVerificados.Apuntar(f, 3, "aa");
            // Olvidar must drop a fresh entry even though the file is unchanged.
            MemoriaVerificados.Olvidar(f);
            Assert.False(MemoriaVerificados.YaVerificado(f, 3, "aa"));
        }

        [Fact]
        public async Task AddonsDeVariosModulosYDelFormatoAntiguoSeInstalanYSeQuitan() {
            string juego = Temporal();
            var catalogo = Programa.Leer<CatalogoAddons>("addons.json");
            foreach (var a in catalogo.addons) {
                await Addons.Instalar(juego, a, (hecho, total) => { }, CancellationToken.None);
                Assert.True(Addons.Instalado(juego, a));
            }
            // Sorted ordinally so the check doesn't depend on folder listing order.
            Assert.Equal(new[] { "BarraSimple", "DalveZaMapas", "DalveZaMapas_Datos" },
                         Addons.Instalados(juego).OrderBy(x => x, StringComparer.Ordinal));
            // Each module gets its own folder with its .toc at its root, because the server zips
            // the folder itself, not only its contents.
            Assert.True(File.Exists(Path.Combine(Addons.Carpeta(juego), "DalveZaMapas_Datos", "DalveZaMapas_Datos.toc")));

            // The first catalog entry owns both DalveZaMapas folders, so uninstalling it must
            // remove every module and leave the other addon.
            Addons.Desinstalar(juego, catalogo.addons[0]);
            Assert.Equal(new[] { "BarraSimple" }, Addons.Instalados(juego));
        }

        [Fact]
        public void CarpetaDelJuegoSuVersionYSusIdiomas() {
            string juego = JuegoValido();
            // esES and enUS are language folders; Interface and Cache sit beside them and must not
            // be counted.
            foreach (string d in new[] { "esES", "enUS", "Interface", "Cache" }) {
                Directory.CreateDirectory(Path.Combine(juego, "Data", d));
            }
            Ajustes.GuardarRutaJuego(juego);
            Assert.Equal(juego, Ajustes.RutaJuego());
            string encontrada;
            // The copied dll carries version 3.3.5.12340, so build 12340 matches and 8606 doesn't.
            Assert.True(Detector.EsVersionCorrecta(juego, 12340, out encontrada));
            Assert.False(Detector.EsVersionCorrecta(juego, 8606, out encontrada));
            Assert.Equal(new[] { "enUS", "esES" }, Detector.IdiomasInstalados(juego).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void ElArranqueTerminaConErrorAnteUnIdODeUnaCarpetaQueNoExisten() {
            // The child shares Xdg, so this saved path lets «addon» and «opcional» reach their
            // lookups instead of stopping at the missing-game message.
            Ajustes.GuardarRutaJuego(JuegoValido());
            // Started from the fixed folder, the child counts as installed and goes on to the
            // command.
            string mono = EnCarpetaFija(Xdg);
            string salida;
            Assert.NotEqual(0, Lanzar(mono, Xdg, Url, out salida, "addon", "nada"));
            Assert.Contains("No existe el addon «nada»", salida);
            Assert.NotEqual(0, Lanzar(mono, Xdg, Url, out salida, "opcional", "nada"));
            Assert.Contains("No existe el grupo opcional «nada»", salida);
            // The unknown-group error also lists the existing groups, and «hd» is one of them in
            // the test data.
            Assert.Contains("hd: Texturas HD", salida);
            // An empty new folder has no Wow.exe, so «juego» fails before anything else is
            // resolved.
            Assert.NotEqual(0, Lanzar(mono, Xdg, Url, out salida, "juego", Temporal()));
            Assert.Contains("no tiene Wow.exe", salida);
        }

        [Fact]
        public void AutoinstalacionCopiaElEjecutableASuCarpetaFija() {
            // A fresh XDG_DATA_HOME with the runtime copy outside it: the child finds itself not
            // installed.
            string xdg = Temporal();
            string mono = Path.Combine(Temporal(), "mono");
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, mono);
            string salida;
            Lanzar(mono, xdg, Url, out salida);
            Assert.Contains("Instalando el launcher", salida);
            // The installed file must be the size of the program the child was started from.
            Assert.Equal(new FileInfo(mono).Length, new FileInfo(Path.Combine(xdg, "DalveZa", "DalveZa.exe")).Length);
        }

        [Fact]
        public void AutoactualizacionPoneElNuevoYGuardaElViejo() {
            // The served launcher replaces the installed copy byte for byte, and the previous one
            // is kept as DalveZa.viejo.exe.
            string carpeta = Actualizar("launcher/DalveZa.exe");
            Assert.True(File.Exists(Path.Combine(carpeta, "DalveZa.viejo.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Datos, "launcher", "DalveZa.exe")),
                         File.ReadAllBytes(Path.Combine(carpeta, "DalveZa.exe")));
        }

        [Fact]
        public void AutoactualizacionRechazaUnaPaginaOUnProgramaQueNoEsElDelManifiesto() {
            // With pagina.html the server hashes that page itself, so the hash matches but the
            // file is not a program; the second serves the real program under a sha256 written
            // into the manifest. In both cases the installed copy must keep its size and no viejo
            // file may appear.
            foreach (string carpeta in new[] { Actualizar("pagina.html"),
                                               Actualizar("launcher/DalveZa.exe", new string('0', 64)) }) {
                Assert.False(File.Exists(Path.Combine(carpeta, "DalveZa.viejo.exe")));
                Assert.Equal(new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Length,
                             new FileInfo(Path.Combine(carpeta, "DalveZa.exe")).Length);
            }
            // al instalarse desde fuera tampoco queda en su sitio un programa con otro SHA-256
            Assert.False(File.Exists(Path.Combine(Actualizar("launcher/DalveZa.exe", new string('0', 64), false),
                                                  "DalveZa.exe")));
        }

        // Arranca el launcher desde su carpeta fija (o desde fuera) con un manifiesto de build mayor
        // que la suya cuyo launcher nuevo está en «url» (con ese sha256, si se da); devuelve esa carpeta.
        private static string Actualizar(string url, string sha256 = null, bool instalado = true) {
            string datos = Temporal(), xdg = Temporal();
            foreach (string f in Directory.GetFiles(Datos, "*", SearchOption.AllDirectories)) {
                // Substring keeps the leading separator, so "<Datos>/archivos/x" becomes
                // "<datos>/archivos/x" and the tree is copied as it is.
                string copia = datos + f.Substring(Datos.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copia));
                File.Copy(f, copia);
            }
            // An HTML page that can be named as the launcher url, to check that content which
            // isn't a program is refused.
            File.WriteAllText(Path.Combine(datos, "pagina.html"),
                              "<html><body><h1>502 Bad Gateway</h1><p>El servidor no responde.</p></body></html>");
            string manifiesto = Path.Combine(datos, "manifiesto.json");
            // Plain text replacement, so it relies on the data writing "build": 300 with one
            // space; otherwise nothing changes, the child sees no update and the check below
            // fails. The added sha256 counts because the server only computes the hash when the
            // data has none.
            File.WriteAllText(manifiesto, File.ReadAllText(manifiesto)
                .Replace("\"build\": " + Programa.BUILD, "\"build\": " + (Programa.BUILD + 1))
                .Replace("\"launcher/DalveZa.exe\"", "\"" + url + "\"" + (sha256 == null ? "" : ", \"sha256\": \"" + sha256 + "\"")));
            // With instalado false the runtime copy sits outside the fixed folder, so the child
            // takes the install path with the new build.
            string mono = instalado ? EnCarpetaFija(xdg) : Path.Combine(Temporal(), "mono"), urlServidor, salida;
            if (!instalado) { File.Copy(Process.GetCurrentProcess().MainModule.FileName, mono); }
            // The second server is disposed once the child has exited.
            using (Arrancar(datos, out urlServidor)) {
                Lanzar(mono, xdg, urlServidor, out salida);
            }
            Assert.Contains(instalado ? "Actualizando el launcher" : "Instalando el launcher", salida);
            return Path.Combine(xdg, "DalveZa");
        }

        // copia del runtime de Mono como <xdg>/DalveZa/DalveZa.exe: así el launcher ya está instalado
        private static string EnCarpetaFija(string xdg) {
            string exe = Path.Combine(xdg, "DalveZa", "DalveZa.exe");
            // Copies only when absent, so tests sharing Xdg reuse one copy.
            if (!File.Exists(exe)) {
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(Process.GetCurrentProcess().MainModule.FileName, exe);
            }
            return exe;
        }

        private static int Lanzar(string mono, string xdg, string servidor, out string salida, params string[] args) {
            // The runtime gets the launcher assembly and each argument in double quotes, so paths
            // with spaces stay one argument.
            var info = new ProcessStartInfo(mono, "\"" + typeof(Programa).Assembly.Location + "\" " +
                                            string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            // The child's own variables, not this process's, decide where it keeps data and which
            // server it asks.
            info.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
            info.EnvironmentVariables["DALVEZA_SERVIDOR"] = servidor;
            using (var p = Process.Start(info)) {
                // Output is read to the end before WaitForExit so a full pipe can't block the
                // child.
                salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static Servidor Arrancar(string datos, out string url) {
            // Binding port 0 lets the system pick a free port; the listener is stopped so
            // Servidor's HttpListener can take that number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The trailing slash is needed because Programa.Leer appends file names to it.
            url = "http://localhost:" + puerto + "/";
            return new Servidor(puerto, datos);
        }

        // carpeta con un Wow.exe: una copia de esta dll, de versión 3.3.5.12340
        private static string JuegoValido() {
            string juego = Temporal();
            File.Copy(typeof(Pruebas).Assembly.Location, Path.Combine(juego, "Wow.exe"));
            return juego;
        }

        private static string BuscarDatos(string carpeta) {
            string datos = Path.Combine(carpeta, "stubs", "servidor");
            // BaseDirectory ends in a separator, and GetDirectoryName("/a/bin/") gives "/a/bin"
            // itself; trimming first makes it give "/a", so each step goes up one level.
            return Directory.Exists(datos) ? datos : BuscarDatos(Path.GetDirectoryName(carpeta.TrimEnd('/', '\\')));
        }

        private static string Temporal() {
            string t = Path.Combine(Raiz, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(t);
            return t;
        }
    }
}
