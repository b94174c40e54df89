// Stand-in for the CY framework (CY.Arayuz): CSV export and date-field parsing (no WPF here).
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>CSV'yi (BOM'lu UTF-8, ';') Klasor/disa-aktar/&lt;dosyaAdi&gt;.csv dosyasına yazar, yolunu Bildir ile bildirir.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IReadOnlyList<IReadOnlyList<object>> satirlar)
    {
        string klasor = Path.Combine(app.Klasor, "disa-aktar");
        Directory.CreateDirectory(klasor);
        string ad = string.Concat(dosyaAdi.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string yol = Path.Combine(klasor, Path.HasExtension(ad) ? ad : ad + ".csv");
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", basliklar.Select(Alan)));
        foreach (var s in satirlar) sb.AppendLine(string.Join(";", s.Select(Alan)));
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        app.Bildir("basari", yol);
    }

    static string Alan(object deger)
    {
        string m = Convert.ToString(deger, CultureInfo.InvariantCulture) ?? "";
        return m.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + m.Replace("\"", "\"\"") + "\"" : m;
    }
}

public static class Alan
{
    static readonly string[] Bicimler = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yyyy HH:mm", "dd/MM/yyyy", "d/M/yyyy"];

    /// <summary>Girilen tarih → "yyyy-MM-dd"; boşsa ya da tarih değilse null.</summary>
    public static string TarihCoz(string girdi) =>
        DateTime.TryParseExact((girdi ?? "").Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
