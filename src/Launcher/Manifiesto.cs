/*
 * Plain data classes mirroring the manifest JSON, with property names kept exactly as the JSON
 * keys. Manifiesto is the root and groups server data, status, the required client build,
 * full-client sources, the required and optional file lists, the launcher version and news.
 */
using System.Collections.Generic;

namespace DalveZa
{
    // El manifiesto que tiene la realidad (archivos, tamaños, hashes) y el estado del
    // servidor. Es el JSON que trae el launcher.
    public class Manifiesto
    {
        public DatosServidor servidor { get; set; }
        public EstadoServidor estado { get; set; }
        public ClienteRequerido cliente_requerido { get; set; }
        public ClienteCompleto cliente_completo { get; set; }
        public List<ArchivoManifiesto> requeridos { get; set; }
        public List<GrupoOpcional> opcionales { get; set; }
        public VersionLauncher launcher { get; set; }
        public string novedades { get; set; }
        public List<Noticia> noticias { get; set; }
    }

    public class Noticia
    {
        public string titulo { get; set; }
        public string texto { get; set; }
        public string fecha { get; set; }
    }

    public class DatosServidor
    {
        public string nombre { get; set; }
        public string realmlist { get; set; }
        public string web { get; set; }
        public string locale_por_defecto { get; set; }
        public Dictionary<string, string> redes { get; set; }
    }

    public class ClienteRequerido
    {
        public string version { get; set; }
        /// <summary>
        /// An integer build number, the form Detector.EsVersionCorrecta looks for inside Wow.exe's
        /// version text.
        /// </summary>
        public int build { get; set; }
    }

    public class ClienteCompleto
    {
        public long tamano { get; set; }
        public string torrent { get; set; }
        public string directo { get; set; }
        public List<ArchivoManifiesto> archivos { get; set; }
    }

    public class EstadoServidor
    {
        public int online { get; set; }
        public string fase { get; set; }
        public bool en_linea { get; set; }
    }

    public class VersionLauncher
    {
        public int build { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Addons.Instalar also uses this as a download descriptor, filling only ruta, tamano and url,
    /// so sha256 stays null there.
    /// </summary>
    public class ArchivoManifiesto
    {
        public string ruta { get; set; }
        /// <summary>
        /// Declared size in bytes. Addons' downloads report it as the progress total instead of the
        /// response length.
        /// </summary>
        public long tamano { get; set; }
        public string sha256 { get; set; }
        public string url { get; set; }
    }

    // Un grupo de archivos opcionales.
    public class GrupoOpcional
    {
        public string id { get; set; }
        public string nombre { get; set; }
        public string descripcion { get; set; }
        public long tamano { get; set; }
        public List<ArchivoManifiesto> archivos { get; set; }
    }
}
