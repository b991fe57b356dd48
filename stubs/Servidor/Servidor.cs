// SUSTITUTO (stand-in) del servidor DalveZa. El de verdad es el servidor de un juego y aquí
// no se rehace: este programa pequeño sirve en localhost la carpeta de datos (stubs/servidor),
// con Range para reanudar, y arma el manifiesto y el catálogo de addons con los tamaños, hashes
// y urls que salen de sus archivos en el momento de la petición.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalveZa {

    public class Servidor : IDisposable {

        private readonly HttpListener _oyente = new HttpListener();
        private readonly string _datos;

        public Servidor(int puerto, string datos) {
            _datos = Path.GetFullPath(datos);
            _oyente.Prefixes.Add("http://localhost:" + puerto + "/");
            _oyente.Start();
            new Thread(Escuchar) { IsBackground = true }.Start();
        }

        // uso: Servidor.exe [puerto=8080] [carpeta de datos=stubs/servidor]
        public static void Main(string[] args) {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string datos = args.Length > 1 ? args[1] : Path.Combine("stubs", "servidor");
            new Servidor(puerto, datos);
            Console.WriteLine("Servidor de prueba en http://localhost:{0}/ con los datos de {1}. Ctrl+C para parar.",
                              puerto, Path.GetFullPath(datos));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() {
            _oyente.Close();
        }

        private void Escuchar() {
            while (true) {
                HttpListenerContext c;
                try { c = _oyente.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Atender(c));
            }
        }

        private void Atender(HttpListenerContext c) {
            string baseUrl = c.Request.Url.GetLeftPart(UriPartial.Authority) + "/";
            string ruta = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
            string archivo = Path.Combine(_datos, ruta);
            string carpetaZip = ruta.EndsWith(".zip") ? archivo.Substring(0, archivo.Length - 4) : null;
            byte[] cuerpo = null;
            if (ruta == "manifiesto.json") { cuerpo = Manifiesto(baseUrl); }
            else if (ruta == "addons.json") { cuerpo = Catalogo(baseUrl); }
            else if (carpetaZip != null && Directory.Exists(carpetaZip)) { cuerpo = Comprimir(carpetaZip); }
            else if (File.Exists(archivo)) { cuerpo = File.ReadAllBytes(archivo); }

            var r = c.Response;
            if (cuerpo == null) {
                r.StatusCode = 404;
                r.Close();
                return;
            }
            long desde = 0;
            string rango = c.Request.Headers["Range"];
            if (rango != null && rango.StartsWith("bytes=")) {         // "bytes=N-": el resto desde N
                desde = long.Parse(rango.Substring(6).Split('-')[0]);
                r.StatusCode = 206;
                r.AddHeader("Content-Range", "bytes " + desde + "-" + (cuerpo.Length - 1) + "/" + cuerpo.Length);
            }
            r.ContentLength64 = cuerpo.Length - desde;
            r.OutputStream.Write(cuerpo, (int)desde, (int)(cuerpo.Length - desde));
            r.Close();
        }

        // manifiesto.json de los datos, con tamano, sha256 y url de cada archivo de archivos/
        private byte[] Manifiesto(string baseUrl) {
            var m = Leer("manifiesto.json");
            Completar((object[])m["requeridos"], baseUrl);
            foreach (Dictionary<string, object> g in (object[])m["opcionales"]) {
                g["tamano"] = Completar((object[])g["archivos"], baseUrl);
            }
            var cliente = (Dictionary<string, object>)m["cliente_completo"];
            cliente["tamano"] = Completar((object[])cliente["archivos"], baseUrl);
            cliente["torrent"] = baseUrl + cliente["torrent"];
            cliente["directo"] = baseUrl + cliente["directo"];
            var launcher = (Dictionary<string, object>)m["launcher"];
            if (!launcher.ContainsKey("sha256")) {                // si los datos no lo fijan, el del archivo
                launcher["sha256"] = Huella(File.ReadAllBytes(Path.Combine(_datos, (string)launcher["url"])));
            }
            launcher["url"] = baseUrl + launcher["url"];
            return Escribir(m);
        }

        // devuelve la suma de los tamaños
        private long Completar(object[] archivos, string baseUrl) {
            long suma = 0;
            foreach (Dictionary<string, object> a in archivos) {
                byte[] datos = File.ReadAllBytes(Path.Combine(_datos, "archivos", (string)a["ruta"]));
                a["sha256"] = Huella(datos);
                a["tamano"] = datos.LongLength;
                a["url"] = baseUrl + "archivos/" + a["ruta"];
                suma += datos.LongLength;
            }
            return suma;
        }

        private static string Huella(byte[] datos) {
            using (var sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "").ToLowerInvariant();
            }
        }

        // addons.json de los datos; cada módulo (o el addon del formato antiguo) es addons/<id>.zip
        private byte[] Catalogo(string baseUrl) {
            var c = Leer("addons.json");
            var addons = ((object[])c["addons"]).Cast<Dictionary<string, object>>().ToList();
            foreach (var a in addons) {
                var modulos = a.ContainsKey("modulos") ? (object[])a["modulos"] : new object[] { a };
                foreach (Dictionary<string, object> m in modulos) {
                    m["tamano"] = Comprimir(Path.Combine(_datos, "addons", (string)m["id"])).LongLength;
                    m["url"] = baseUrl + "addons/" + m["id"] + ".zip";
                }
            }
            c["total"] = addons.Count;
            c["verificados"] = addons.Count(a => a.ContainsKey("verificado") && (bool)a["verificado"]);
            return Escribir(c);
        }

        // zip con la carpeta del módulo en su raíz, como se descomprime en Interface/AddOns
        private static byte[] Comprimir(string carpeta) {
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            ZipFile.CreateFromDirectory(carpeta, zip, CompressionLevel.Optimal, true);
            byte[] datos = File.ReadAllBytes(zip);
            File.Delete(zip);
            return datos;
        }

        private Dictionary<string, object> Leer(string nombre) {
            string texto = File.ReadAllText(Path.Combine(_datos, nombre));
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(texto);
        }

        private static byte[] Escribir(object json) {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(json));
        }
    }
}
