/*
 * Holds the shared palette colors and font name, plus helpers that build frozen brushes and load
 * remote images.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalveZa {

    /// <summary>Paleta y utilidades compartidas entre pantallas.</summary>
    internal static class Estilo {

        public static readonly Color Fondo = Color.FromRgb(0x0A, 0x0B, 0x0E);
        public static readonly Color Panel = Color.FromRgb(0x14, 0x16, 0x1C);
        public static readonly Color Borde = Color.FromRgb(0x2C, 0x2F, 0x38);
        public static readonly Color Oro = Color.FromRgb(0xE8, 0xB5, 0x4D);
        public static readonly Color OroClaro = Color.FromRgb(0xFF, 0xDD, 0x94);
        public static readonly Color Granate = Color.FromRgb(0x7E, 0x1F, 0x26);
        public static readonly Color GranateVivo = Color.FromRgb(0xC8, 0x38, 0x42);
        public static readonly Color Texto = Color.FromRgb(0xF0, 0xF1, 0xF4);
        public static readonly Color TextoSuave = Color.FromRgb(0x9A, 0x9F, 0xAB);
        public static readonly Color TextoTenue = Color.FromRgb(0x63, 0x68, 0x74);
        public static readonly Color Verde = Color.FromRgb(0x4C, 0xC3, 0x7A);
        public const string Fuente = "Segoe UI";

        /// <summary>
        /// Each call returns a new brush. Freeze makes it immutable, so it can be shared between
        /// elements and threads.
        /// </summary>
        public static SolidColorBrush P(Color c) {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>Carga una imagen desde una URL sin lanzar excepciones (null si falla).</summary>
        public static BitmapImage Img(string url) {
            try {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(url, UriKind.Absolute);
                // OnLoad reads the whole image during loading, and IgnoreImageCache makes it fetch
                // the image again instead of reusing one cached for the same URI.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                return bmp;
            } catch {
                return null;
            }
        }
    }
}
