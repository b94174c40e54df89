// Stand-in for the CY framework (CY.Veri): the database schema, read once from the embedded resource "sema.json".
using System.Text.Json;

namespace CY.Veri;

public sealed class SemaAlan
{
    public string Ad { get; init; } = "";
    public string Tur { get; init; } = "metin";
    /// <summary>Formda ve listede gösterilen ad; yoksa sütun adından.</summary>
    public string? Etiket { get; init; }
    /// <summary>Ayarın varsayılanı (yalnız "_ayarlar").</summary>
    public string? Varsayilan { get; init; }
    public IReadOnlyDictionary<string, string> Secenekler { get; init; } = Sema.Bos;
    public IReadOnlyDictionary<string, string> Renkler { get; init; } = Sema.Bos;
    /// <summary>SQLite sütun tipi.</summary>
    public string SqlTur => Tur switch { "tam" => "INTEGER", "ondalik" => "REAL", _ => "TEXT" };
}

public sealed class SemaTablo
{
    /// <summary>Tablo adı (sema.json anahtarı).</summary>
    public string Kod { get; init; } = "";
    /// <summary>Görünen başlık ("Seferler").</summary>
    public string Ad { get; init; } = "";
    public string? Gorunum { get; init; }
    public IReadOnlyList<string> Yazarlar { get; init; } = [];
    public IReadOnlyDictionary<string, SemaAlan> Alanlar { get; init; } = new Dictionary<string, SemaAlan>();
    public IReadOnlyList<(string Ad, string Sayfa)> Islemler { get; init; } = [];
    public IReadOnlyDictionary<string, string> Belgeler { get; init; } = Sema.Bos;
}

/// <summary>sema.json: tablolar, sütun tipleri ve etiketleri, seçenek etiketleri, renkler, yazar rolleri, kayıt işlemleri, belgeler; "_ayarlar": sektör ayarları.</summary>
public static class Sema
{
    internal static readonly IReadOnlyDictionary<string, string> Bos = new Dictionary<string, string>();
    static readonly Lazy<JsonElement> _kok = new(Oku);
    static readonly Lazy<IReadOnlyDictionary<string, SemaTablo>> _tablolar = new(Yukle);
    static readonly Lazy<IReadOnlyDictionary<string, SemaAlan>> _ayarlar = new(() => Alanlar(_kok.Value, "_ayarlar"));

    public static IReadOnlyDictionary<string, SemaTablo> Tablolar => _tablolar.Value;

    /// <summary>Sektör ayarları: anahtar → etiket, tür ("ondalik", "tam", "evet", "metin"), varsayılan.</summary>
    public static IReadOnlyDictionary<string, SemaAlan> Ayarlar => _ayarlar.Value;

    public static string? Etiket(string tablo, string alan) => Alan(tablo, alan)?.Etiket;

    public static IReadOnlyDictionary<string, string> Secenekler(string tablo, string alan) => Alan(tablo, alan)?.Secenekler ?? Bos;

    public static IReadOnlyDictionary<string, string> Renkler(string tablo, string alan) => Alan(tablo, alan)?.Renkler ?? Bos;

    static SemaAlan? Alan(string tablo, string alan) => Tablolar.TryGetValue(tablo, out var t) && t.Alanlar.TryGetValue(alan, out var a) ? a : null;

    static JsonElement Oku()
    {
        using var akis = typeof(Sema).Assembly.GetManifestResourceStream("sema.json") ?? throw new InvalidOperationException("Gömülü sema.json yok.");
        using var belge = JsonDocument.Parse(akis, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return belge.RootElement.Clone();
    }

    // "_" ile başlayan anahtarlar tablo değildir.
    static IReadOnlyDictionary<string, SemaTablo> Yukle()
    {
        return _kok.Value.EnumerateObject().Where(t => !t.Name.StartsWith('_')).ToDictionary(t => t.Name, t => new SemaTablo
        {
            Kod = t.Name,
            Ad = Metin(t.Value, "ad") ?? t.Name,
            Gorunum = Metin(t.Value, "gorunum"),
            Yazarlar = Dizi(t.Value, "yazar").Select(e => e.GetString()!).ToList(),
            Alanlar = Alanlar(t.Value, "alanlar"),
            Islemler = Dizi(t.Value, "islemler").Select(i => (Metin(i, "ad") ?? "", Metin(i, "sayfa") ?? "")).ToList(),
            Belgeler = Sozluk(t.Value, "belgeler"),
        });
    }

    static Dictionary<string, SemaAlan> Alanlar(JsonElement j, string ad)
        => (j.TryGetProperty(ad, out var a) ? a.EnumerateObject() : Enumerable.Empty<JsonProperty>()).ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String
            ? new SemaAlan { Ad = p.Name, Tur = p.Value.GetString()! }
            : new SemaAlan
            {
                Ad = p.Name, Tur = Metin(p.Value, "tur") ?? "metin", Etiket = Metin(p.Value, "etiket"),
                Varsayilan = p.Value.TryGetProperty("varsayilan", out var v) ? v.ToString() : null, Secenekler = Secenek(p.Value), Renkler = Sozluk(p.Value, "renkler"),
            });

    // "secenekler": sözlük ya da başka alanın seçenekleri ("arac.kasa_tipi"), iki kopya olmasın diye.
    static IReadOnlyDictionary<string, string> Secenek(JsonElement j) => Metin(j, "secenekler") is { } r
        ? Sozluk(_kok.Value.GetProperty(r[..r.IndexOf('.')]).GetProperty("alanlar").GetProperty(r[(r.IndexOf('.') + 1)..]), "secenekler")
        : Sozluk(j, "secenekler");

    static string? Metin(JsonElement j, string ad) => j.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;

    static IEnumerable<JsonElement> Dizi(JsonElement j, string ad) => j.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray() : [];

    static IReadOnlyDictionary<string, string> Sozluk(JsonElement j, string ad)
        => j.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.Object ? d.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()) : Bos;
}
