using System.Collections.Generic;

namespace DalveZa
{
    // Catálogo de addons que reparte el servidor.
    // Cada addon tiene uno o varios MÓDULOS (carpetas de AddOns) que se instalan
    // y se quitan juntos.
    public class ModuloAddon
    {
        /// <summary>
        /// Folder name under Interface/AddOns. It is also part of the temporary zip name.
        /// </summary>
        public string id { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Declared size in bytes. It is used only for progress.
        /// </summary>
        public long tamano { get; set; }
    }

    public class Addon
    {
        public string id { get; set; }
        public string nombre { get; set; }              // lo que se ve
        public string autor { get; set; }
        public string descripcion { get; set; }
        public string version { get; set; }
        public string categoria { get; set; }
        public bool destacado { get; set; }

        // campos del formato antiguo (un módulo suelto); siguen para compatibilidad
        public long tamano { get; set; }
        public string url { get; set; }

        public bool verificado { get; set; }
        /// <summary>
        /// When non-empty, this list replaces the old single url/tamano fields.
        /// </summary>
        public List<ModuloAddon> modulos { get; set; }
    }

    public class CatalogoAddons
    {
        public int total { get; set; }
        public int verificados { get; set; }
        public List<Addon> addons { get; set; }
    }
}
