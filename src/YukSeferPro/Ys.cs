/*
 * Shared helpers that turn loose values into trimmed text, booleans and dates, format dates in
 * fixed invariant patterns, and round away from zero. A province table is parsed once from an
 * embedded string. Every name lookup first folds the name with IlAnahtar, so display names,
 * estimated road distances and route labels all use the same key. The label and colour maps are
 * fetched from Sema on every property access rather than cached here.
 */
using System.Globalization;
using System.Text;
using CY.Veri;

namespace YukSeferPro;

// Ortak yardımcılar ve başvuru verisi: zaman/sayı biçimleri, iller ve mesafe, şemadaki etiketler.
public static partial class Ys
{
    /// <summary>
    /// The invariant culture keeps the date strings and the coordinate parsing independent of the
    /// thread's culture, so "37.000" always reads with a dot decimal.
    /// </summary>
    static readonly CultureInfo Degismez = CultureInfo.InvariantCulture;

    public static DateTime Simdi => Saat.Simdi;

    /// <summary>
    /// Null gives "", and any other value is converted with Cevir.Metin and then trimmed, so
    /// callers can test for emptiness without a null check.
    /// </summary>
    public static string Metin(object? x) => x is null ? "" : Cevir.Metin(x).Trim();

    /// <summary>
    /// Strings are matched only against the listed words after trimming and lowercasing, so " Evet
    /// " is true but "2" or "0" is false. Only values that are not strings fall through to a
    /// numeric nonzero test.
    /// </summary>
    public static bool Evet(object? x) => x switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "true" or "evet" or "e" or "on" or "yes",
        _ => Cevir.Ondalik(x) != 0,
    };

    /// <summary>
    /// Strings are trimmed before parsing so padding from form input does not affect the date
    /// parse.
    /// </summary>
    public static DateTime? Zaman(object? x) => Cevir.Tarih(x is string s ? s.Trim() : x);

    public static string ZamanMetin(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Degismez);

    public static string GunMetin(DateTime t) => t.ToString("yyyy-MM-dd", Degismez);

    /// <summary>Tarih ya da tarih-saatin gün kısmı ("yyyy-MM-dd"); boş ya da çözülemezse "".</summary>
    public static string Gun(object? x) => Zaman(x) is { } t ? GunMetin(t) : "";

    /// <summary>
    /// Midpoints round away from zero: 2.345m becomes 2.35, where the default to-even rule would
    /// give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak = 2) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Applies the same away-from-zero midpoint rule as the decimal overload, but the number of
    /// digits must be given.
    /// </summary>
    public static double Yuvarla(double x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Kâr, bakiye ve avans rakamlarını görebilen roller: yönetici ve muhasebe. Yalnız gösterimi sınırlar.</summary>
    public static bool Finans(Uygulama app) => app.Kimlik.RolIzinli("muhasebe");

    // ---------------- İller: plaka sırasıyla anahtar, ad, il merkezi enlem/boylam ----------------

    const string IlVerisi =
        "adana Adana 37.000 35.321;adiyaman Adıyaman 37.765 38.279;afyonkarahisar Afyonkarahisar 38.751 30.557;agri Ağrı 39.719 43.050;" +
        "amasya Amasya 40.650 35.835;ankara Ankara 39.933 32.860;antalya Antalya 36.897 30.713;artvin Artvin 41.183 41.818;" +
        "aydin Aydın 37.856 27.842;balikesir Balıkesir 39.648 27.883;bilecik Bilecik 40.151 29.979;bingol Bingöl 38.885 40.494;" +
        "bitlis Bitlis 38.401 42.110;bolu Bolu 40.735 31.606;burdur Burdur 37.720 30.291;bursa Bursa 40.183 29.067;" +
        "canakkale Çanakkale 40.155 26.414;cankiri Çankırı 40.601 33.613;corum Çorum 40.551 34.956;denizli Denizli 37.777 29.086;" +
        "diyarbakir Diyarbakır 37.914 40.231;edirne Edirne 41.682 26.562;elazig Elazığ 38.681 39.226;erzincan Erzincan 39.750 39.500;" +
        "erzurum Erzurum 39.900 41.270;eskisehir Eskişehir 39.777 30.521;gaziantep Gaziantep 37.066 37.383;giresun Giresun 40.913 38.390;" +
        "gumushane Gümüşhane 40.439 39.509;hakkari Hakkari 37.574 43.741;hatay Hatay 36.202 36.160;isparta Isparta 37.765 30.557;" +
        "mersin Mersin 36.812 34.642;istanbul İstanbul 41.008 28.978;izmir İzmir 38.424 27.143;kars Kars 40.601 43.098;" +
        "kastamonu Kastamonu 41.389 33.783;kayseri Kayseri 38.731 35.479;kirklareli Kırklareli 41.733 27.217;kirsehir Kırşehir 39.143 34.171;" +
        "kocaeli Kocaeli 40.765 29.941;konya Konya 37.875 32.493;kutahya Kütahya 39.417 29.983;malatya Malatya 38.355 38.310;" +
        "manisa Manisa 38.619 27.429;kahramanmaras Kahramanmaraş 37.586 36.937;mardin Mardin 37.321 40.725;mugla Muğla 37.215 28.364;" +
        "mus Muş 38.946 41.754;nevsehir Nevşehir 38.694 34.686;nigde Niğde 37.967 34.683;ordu Ordu 40.984 37.876;" +
        "rize Rize 41.020 40.523;sakarya Sakarya 40.694 30.436;samsun Samsun 41.293 36.331;siirt Siirt 37.933 41.950;" +
        "sinop Sinop 42.023 35.153;sivas Sivas 39.748 37.018;tekirdag Tekirdağ 40.983 27.517;tokat Tokat 40.314 36.554;" +
        "trabzon Trabzon 41.002 39.718;tunceli Tunceli 39.108 39.540;sanliurfa Şanlıurfa 37.159 38.797;usak Uşak 38.682 29.408;" +
        "van Van 38.489 43.409;yozgat Yozgat 39.818 34.815;zonguldak Zonguldak 41.456 31.799;aksaray Aksaray 38.369 34.037;" +
        "bayburt Bayburt 40.255 40.225;karaman Karaman 37.176 33.229;kirikkale Kırıkkale 39.847 33.515;batman Batman 37.881 41.135;" +
        "sirnak Şırnak 37.419 42.492;bartin Bartın 41.634 32.338;ardahan Ardahan 41.111 42.702;igdir Iğdır 39.924 44.045;" +
        "yalova Yalova 40.655 29.277;karabuk Karabük 41.206 32.620;kilis Kilis 36.718 37.121;osmaniye Osmaniye 37.074 36.248;" +
        "duzce Düzce 40.844 31.157";

    /// <summary>81 il: küçük harf ASCII anahtar → (ad, il merkezi enlem, boylam, plaka kodu).</summary>
    public static readonly IReadOnlyDictionary<string, (string Ad, double Enlem, double Boylam, string Kod)> Iller = IlVerisi.Split(';')
        .Select((satir, i) => (Parca: satir.Split(' '), Kod: (i + 1).ToString("00", Degismez)))
        .ToDictionary(x => x.Parca[0], x => (x.Parca[1], double.Parse(x.Parca[2], Degismez), double.Parse(x.Parca[3], Degismez), x.Kod));

    /// <summary>"İzmir", "izmir", "IZMIR" → "izmir".</summary>
    static string IlAnahtar(object? il)
    {
        // Folds a name to a table key: Turkish letters become their ASCII base letter and every
        // other character is lowercased invariantly, so "Çanakkale" becomes "canakkale". Only
        // outer whitespace is trimmed, so inner spaces stay and prevent a match.
        var sb = new StringBuilder();
        foreach (var c in Metin(il))
        {
            sb.Append(c switch
            {
                'ç' or 'Ç' => 'c', 'ğ' or 'Ğ' => 'g', 'ı' or 'I' or 'İ' => 'i', 'ö' or 'Ö' => 'o', 'ş' or 'Ş' => 's', 'ü' or 'Ü' => 'u', 'â' or 'Â' => 'a',
                _ => char.ToLowerInvariant(c),
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// An unknown province falls back to the trimmed input text instead of failing.
    /// </summary>
    public static string IlAd(object? il) => Iller.TryGetValue(IlAnahtar(il), out var i) ? i.Ad : Metin(il);

    /// <summary>
    /// Multiplier that turns the straight-line distance into an estimated road distance.
    /// </summary>
    const double YolKatsayisi = 1.25; // kuş uçuşu → karayolu

    /// <summary>İl merkezleri arasında tahmini karayolu km'si; il bilinmiyorsa ya da aynıysa 0.</summary>
    public static int MesafeKm(object? il1, object? il2)
    {
        // Returns 0 when either name is unknown or both resolve to the same entry, whose codes are
        // then equal.
        if (!Iller.TryGetValue(IlAnahtar(il1), out var a) || !Iller.TryGetValue(IlAnahtar(il2), out var b) || a.Kod == b.Kod) return 0;
        double R(double derece) => derece * Math.PI / 180;
        // h is the haversine term built from the latitude and longitude differences, with degrees
        // converted to radians by R.
        var h = Math.Pow(Math.Sin(R(b.Enlem - a.Enlem) / 2), 2) + Math.Cos(R(a.Enlem)) * Math.Cos(R(b.Enlem)) * Math.Pow(Math.Sin(R(b.Boylam - a.Boylam) / 2), 2);
        // Great-circle distance on a 6371 km sphere, scaled by 1.25 and rounded. Ankara to
        // İstanbul is roughly 349 km in a straight line, giving about 437.
        return (int)Math.Round(2 * 6371 * Math.Asin(Math.Sqrt(h)) * YolKatsayisi, MidpointRounding.AwayFromZero);
    }

    public static string Guzergah(Kayit k, string il1 = "cikis_il", string il2 = "varis_il")
    {
        // A field for which k.Bos is true shows as a dash. Otherwise the stored value is shown
        // through IlAd, so an unknown value appears as its raw trimmed text.
        string Taraf(string alan) => k.Bos(alan) ? "—" : IlAd(k[alan]);
        return Taraf(il1) + " → " + Taraf(il2);
    }

    // ---------------- Etiketler: şemadaki seçenekler (tek kaynak) ----------------

    public static IReadOnlyDictionary<string, string> SeferDurum => Sema.Secenekler("sefer", "durum");
    /// <summary>
    /// Colours for the same sefer durum column whose labels SeferDurum returns, so both maps share
    /// the same keys.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SeferRenk => Sema.Renkler("sefer", "durum");
    /// <summary>
    /// Each property queries Sema for the options of one table and column pair, so schema changes
    /// show up without a restart here.
    /// </summary>
    public static IReadOnlyDictionary<string, string> UetdsDurum => Sema.Secenekler("sefer", "uetds_durum");
    public static IReadOnlyDictionary<string, string> OlayTurleri => Sema.Secenekler("teslim_kaydi", "olay_turu");
    public static IReadOnlyDictionary<string, string> KasaTipleri => Sema.Secenekler("arac", "kasa_tipi");
    public static IReadOnlyDictionary<string, string> EvrakTurleri => Sema.Secenekler("evrak", "evrak_turu");
    public static IReadOnlyDictionary<string, string> MasrafTurleri => Sema.Secenekler("sefer_masraf", "masraf_turu");

    /// <summary>İşlem bekleyen U-ETDS durumları ("bekliyor" değil: bildirim yola çıkışta açılır).</summary>
    public static readonly string[] UetdsAcik = ["eksik_bilgi", "hazir", "guncelleme_gerekli", "iptal_gerekli"];
}
