// Stand-in for the CY framework (CY.Veri): Turkish display formatting (Tr) and invariant value conversion (Cevir).
using System.Globalization;

namespace CY.Veri;

/// <summary>Türkçe gösterim ("1.234,56 ₺", "10.12.2026 14:30"); null/boş değer "—".</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
    static readonly string[] Gunler = { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };

    /// <summary>Sayı biçimi tr-TR ayraçlarıyla (ICU olmayan makinede de aynı).</summary>
    static readonly NumberFormatInfo Sayi = new()
    {
        NumberDecimalSeparator = ",", NumberGroupSeparator = ".", CurrencyDecimalSeparator = ",", CurrencyGroupSeparator = ".", NumberNegativePattern = 1,
    };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => Saat.Bugun.ToString("yyyy-MM-01", Inv);

    /// <summary>birim: day/week/month/year (gun/hafta/ay/yil); sonuç "yyyy-MM-dd".</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        var t = (Cevir.Tarih(tarih) ?? Saat.Bugun).Date;
        t = birim.TrimEnd('s') switch
        {
            "week" or "hafta" => t.AddDays(7 * miktar),
            "month" or "ay" => t.AddMonths(miktar),
            "year" or "yil" => t.AddYears(miktar),
            _ => t.AddDays(miktar),
        };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>"12 Mart 2026 Perşembe".</summary>
    public static string TarihUzun(object? tarih, bool gunAdi = false)
        => Cevir.Tarih(tarih) is { } t ? $"{t.Day} {Aylar[t.Month - 1]} {t.Year}" + (gunAdi ? " " + Gunler[(int)t.DayOfWeek] : "") : Cevir.Metin(tarih);

    /// <summary>PHP date() biçimi: Y y m n d j H G i s; başka karakter olduğu gibi.</summary>
    public static string PhpTarih(string bicim, object? tarih = null)
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Simdi;
        return string.Concat(bicim.Select(c => c switch
        {
            'Y' => t.ToString("yyyy", Inv), 'y' => t.ToString("yy", Inv), 'm' => t.ToString("MM", Inv), 'n' => t.Month.ToString(Inv),
            'd' => t.ToString("dd", Inv), 'j' => t.Day.ToString(Inv), 'H' => t.ToString("HH", Inv), 'G' => t.Hour.ToString(Inv),
            'i' => t.ToString("mm", Inv), 's' => t.ToString("ss", Inv), _ => c.ToString(),
        }));
    }

    /// <summary>"0532 123 45 67"; tanınmayan biçim olduğu gibi.</summary>
    public static string TelefonBicim(string? tel)
    {
        if (string.IsNullOrWhiteSpace(tel)) return "";
        string r = new(tel.Where(char.IsDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90")) r = r[2..];
        if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : tel.Trim();
    }

    /// <summary>En kısa sayı: "20", "1,5".</summary>
    public static string SayiKisa(object? deger) => Bos(deger) ? "" : Cevir.Ondalik(deger).ToString("0.##########", Sayi);

    /// <summary>"1.234,56 ₺" (sembol "" ise sembolsüz).</summary>
    public static string ParaBicim(this object? deger, string? sembol = null)
        => Bos(deger) ? "—" : Cevir.Ondalik(deger).ToString("N2", Sayi) + (sembol == "" ? "" : " " + (sembol ?? "₺"));

    public static string SayiBicim(this object? deger, int basamak = 0)
        => Bos(deger) ? "—" : Cevir.Ondalik(deger).ToString("N" + basamak.ToString(Inv), Sayi);

    /// <summary>"10.12.2026 14:30"; çözülemeyen metin olduğu gibi.</summary>
    public static string TarihSaatBicim(this object? deger) => Tarih(deger, "dd.MM.yyyy HH:mm");

    public static string TarihBicim(this object? deger) => Tarih(deger, "dd.MM.yyyy");

    static string Tarih(object? d, string bicim) => Bos(d) ? "—" : Cevir.Tarih(d) is { } t ? t.ToString(bicim, Inv) : Cevir.Metin(d);

    static bool Bos(object? d) => d is null or DBNull || d is string s && string.IsNullOrWhiteSpace(s);
}

/// <summary>Değişmez kültürde dönüşüm; null/geçersiz → "" / 0 / null.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] Bicimler = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };

    /// <summary>bool "1"/"0", DateTime "yyyy-MM-dd HH:mm:ss", sayılar değişmez kültürde.</summary>
    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        double or float => Ondalik(x).ToString(Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    public static long Tam(object? x) => x switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var n) => n,
        _ => Ondalik(x) is var d && Math.Abs(d) < long.MaxValue ? (long)Math.Truncate(d) : 0,
    };

    public static decimal Ondalik(object? x)
    {
        try
        {
            return x switch
            {
                null or DBNull => 0,
                bool b => b ? 1 : 0,
                double d => double.IsFinite(d) ? Convert.ToDecimal(d) : 0,
                string s => decimal.TryParse(s.Contains(',') && !s.Contains('.') ? s.Replace(',', '.') : s, NumberStyles.Float, Inv, out var v) ? v : 0,
                IConvertible c => c.ToDecimal(Inv),
                _ => 0,
            };
        }
        catch (Exception e) when (e is OverflowException or InvalidCastException or FormatException)
        {
            return 0;
        }
    }

    /// <summary>Tam sayı görünümlü metin ya da tam sayı.</summary>
    public static bool SayisalMi(object? x) => x is long or int || x is string s && long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out _);

    /// <summary>"yyyy-MM-dd[ HH:mm[:ss]]" (ve dd.MM.yyyy) → DateTime.</summary>
    public static DateTime? Tarih(object? x) => x switch
    {
        DateTime t => t,
        string s when DateTime.TryParseExact(s.Trim(), Bicimler, Inv, DateTimeStyles.None, out var t) => t,
        string s when !string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };
}
