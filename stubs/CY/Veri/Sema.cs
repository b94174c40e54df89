// Stand-in for the CY framework (CY.Veri): the database schema, read once from the embedded resource "sema.json".
using System.Text.Json;

namespace CY.Veri;

public sealed class SemaAlan
{
    public string Ad { get; init; } = "";
    public string Tur { get; init; } = "metin";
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

/// <summary>sema.json: tablolar, sütun tipleri, seçenek etiketleri, renkler, yazar rolleri, kayıt işlemleri, belgeler.</summary>
public static class Sema
{
    internal static readonly IReadOnlyDictionary<string, string> Bos = new Dictionary<string, string>();
    static readonly Lazy<IReadOnlyDictionary<string, SemaTablo>> _tablolar = new(Yukle);

    public static IReadOnlyDictionary<string, SemaTablo> Tablolar => _tablolar.Value;

    public static IReadOnlyDictionary<string, string> Secenekler(string tablo, string alan) => Alan(tablo, alan)?.Secenekler ?? Bos;

    public static IReadOnlyDictionary<string, string> Renkler(string tablo, string alan) => Alan(tablo, alan)?.Renkler ?? Bos;

    static SemaAlan? Alan(string tablo, string alan) => Tablolar.TryGetValue(tablo, out var t) && t.Alanlar.TryGetValue(alan, out var a) ? a : null;

    static IReadOnlyDictionary<string, SemaTablo> Yukle()
    {
        using var akis = typeof(Sema).Assembly.GetManifestResourceStream("sema.json") ?? throw new InvalidOperationException("Gömülü sema.json yok.");
        using var belge = JsonDocument.Parse(akis, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return belge.RootElement.EnumerateObject().ToDictionary(t => t.Name, t => new SemaTablo
        {
            Kod = t.Name,
            Ad = Metin(t.Value, "ad") ?? t.Name,
            Gorunum = Metin(t.Value, "gorunum"),
            Yazarlar = Dizi(t.Value, "yazar").Select(e => e.GetString()!).ToList(),
            Alanlar = (t.Value.TryGetProperty("alanlar", out var a) ? a.EnumerateObject() : Enumerable.Empty<JsonProperty>()).ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String
                ? new SemaAlan { Ad = p.Name, Tur = p.Value.GetString()! }
                : new SemaAlan { Ad = p.Name, Tur = Metin(p.Value, "tur") ?? "metin", Secenekler = Sozluk(p.Value, "secenekler"), Renkler = Sozluk(p.Value, "renkler") }),
            Islemler = Dizi(t.Value, "islemler").Select(i => (Metin(i, "ad") ?? "", Metin(i, "sayfa") ?? "")).ToList(),
            Belgeler = Sozluk(t.Value, "belgeler"),
        });
    }

    static string? Metin(JsonElement j, string ad) => j.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;

    static IEnumerable<JsonElement> Dizi(JsonElement j, string ad) => j.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray() : [];

    static IReadOnlyDictionary<string, string> Sozluk(JsonElement j, string ad)
        => j.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.Object ? d.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()) : Bos;
}
