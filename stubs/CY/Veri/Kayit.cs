// Stand-in for the CY framework (CY.Veri): records (Kayit), filters (Kosul), save options, errors and the clock.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Sözlük kayıt: eksik alan null okunur.</summary>
public class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    readonly Dictionary<string, object?> _alanlar = new();

    public object? this[string alan]
    {
        get => _alanlar.TryGetValue(alan, out var d) && d is not DBNull ? d : null;
        set => _alanlar[alan] = value is DBNull ? null : value;
    }

    public long Id => Tam("id");
    internal IEnumerable<string> Anahtarlar => _alanlar.Keys;
    internal void Kaldir(string alan) => _alanlar.Remove(alan);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Bos(alan) ? null : Metin(alan);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bos(string alan) => this[alan] is null || this[alan] is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>ek'in alanlarını bunun üzerine yazar (ek kazanır), kendini döndürür.</summary>
    public Kayit Birlestir(Kayit? ek)
    {
        if (ek != null)
        {
            foreach (var (k, v) in ek._alanlar)
            {
                _alanlar[k] = v;
            }
        }
        return this;
    }

    internal Kayit Kopya() => new Kayit().Birlestir(this);
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Listele/Say/Topla süzgeci: "alan", "alan !=", "alan >=", "alan <="; dizi = IN, null = IS NULL.</summary>
public class Kosul : IEnumerable<KeyValuePair<string, object?>>
{
    readonly Dictionary<string, object?> _kosullar = new();

    public object? this[string anahtar]
    {
        get => _kosullar.TryGetValue(anahtar, out var d) ? d : null;
        set => _kosullar[anahtar] = value;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _kosullar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>WHERE parçası (boşsa "1=1") ve sıralı parametreleri.</summary>
    public (string Sql, List<object?> Parametreler) Sql()
    {
        var parcalar = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, ham) in _kosullar)
        {
            string alan = anahtar.Trim(), op = "=";
            if (Regex.Match(alan, @"^(.+?)\s+(!=|>=|<=)$") is { Success: true } m)
            {
                (alan, op) = (m.Groups[1].Value, m.Groups[2].Value);
            }
            string sutun = "`" + alan + "`";
            object? deger = ham is string s ? Ozel(s) : ham;
            if (deger == null)
            {
                parcalar.Add(sutun + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            }
            else if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0)
                {
                    parcalar.Add(op == "!=" ? "1=1" : "1=0");
                    continue;
                }
                parcalar.Add(sutun + (op == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else
            {
                parcalar.Add(sutun + " " + op + " ?");
                p.Add(deger);
            }
        }
        return (parcalar.Count == 0 ? "1=1" : string.Join(" AND ", parcalar), p);
    }

    /// <summary>":ay_basi" ayın ilk günü 00:00:00, ":+2gun" şimdiden 2 gün sonrası; başka metin olduğu gibi.</summary>
    static string Ozel(string deger) => deger switch
    {
        ":ay_basi" => Saat.Simdi.ToString("yyyy-MM-01 00:00:00", CultureInfo.InvariantCulture),
        ":+2gun" => Saat.Simdi.AddDays(2).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => deger,
    };
}

/// <summary>Kaydet seçenekleri; Sessiz: kancalar çalışır, bildirim ve denetim kaydı yazılmaz.</summary>
public class KaydetSecenek
{
    public bool Sessiz { get; init; }
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
}

/// <summary>Kullanıcıya gösterilen iş/doğrulama hatası.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj)
    {
    }
}

/// <summary>Uygulamanın saati.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}
