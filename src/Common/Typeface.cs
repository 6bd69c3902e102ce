using System;
using System.Drawing;
using System.Drawing.Text;

namespace BrineLix.Common {
    /// <summary>The UI font family, picked once: the first installed Arabic-capable family.</summary>
    public static class Typeface {
        static readonly string[] Wanted = { "Segoe UI", "Tahoma", "Arial", "DejaVu Sans" };
        static readonly Lazy<FontFamily> family = new Lazy<FontFamily>(Pick);

        public static FontFamily Family { get { return family.Value; } }
        public static string Name { get { return Family.Name; } }

        static FontFamily Pick() {
            try {
                using (var fonts = new InstalledFontCollection())
                    foreach (string w in Wanted)
                        foreach (FontFamily f in fonts.Families)
                            if (string.Equals(f.Name, w, StringComparison.OrdinalIgnoreCase)) return new FontFamily(f.Name);
            } catch { }
            return FontFamily.GenericSansSerif;
        }
    }
}
