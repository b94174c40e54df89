// Stand-in for the CY framework (CY.Veri): raw SQL on the app's one SQLite connection, with nesting transactions.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Ham SQL: ters tırnaklı adlar, sırayla bağlanan "?" parametreleri; NULL → null, INTEGER → long, REAL → decimal.</summary>
public class Db
{
    readonly SqliteConnection _baglanti;
    SqliteTransaction? _islem;
    int _derinlik;

    internal Db(SqliteConnection baglanti) => _baglanti = baglanti;

    internal Dictionary<string, HashSet<string>> Sutunlar { get; } = new();

    /// <summary>Dizgi ve tırnaklı adların dışındaki her "?" sırayla @p0, @p1.. olur.</summary>
    SqliteCommand Komut(string sql, IReadOnlyList<object?> p)
    {
        var k = _baglanti.CreateCommand();
        k.Transaction = _islem;
        int n = 0;
        k.CommandText = Regex.Replace(sql, "'[^']*'|\"[^\"]*\"|`[^`]*`|\\?", m => m.Value == "?" ? "@p" + n++ : m.Value);
        if (n > p.Count) throw new ArgumentException($"SQL'de {n} '?' var, {p.Count} parametre verildi: {sql}");
        for (int i = 0; i < n; i++) k.Parameters.AddWithValue("@p" + i, Yaz(p[i]));
        return k;
    }

    /// <summary>Saklanacak biçim: bool 0/1, tarih metin, decimal REAL.</summary>
    internal static object Yaz(object? d) => d switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        string or long or int or double or byte[] => d,
        _ => Cevir.Metin(d),
    };

    static object? Oku(object d) => d switch
    {
        DBNull => null,
        double x => double.IsFinite(x) ? Convert.ToDecimal(x) : null,
        _ => d,
    };

    /// <summary>Sorgu dışı komut; etkilenen satır sayısı.</summary>
    internal int Calistir(string sql, params object?[] p)
    {
        using var k = Komut(sql, p ?? [null]);
        return k.ExecuteNonQuery();
    }

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p ?? [null]);
        using var r = k.ExecuteReader();
        var sonuc = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++)
            {
                s[r.GetName(i)] = Oku(r.GetValue(i));
            }
            sonuc.Add(s);
        }
        return sonuc;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    internal object? Deger(string sql, params object?[] p)
    {
        using var k = Komut(sql, p ?? [null]);
        var d = k.ExecuteScalar();
        return d == null ? null : Oku(d);
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>id'li satıra ham UPDATE: kanca ve denetim yok; tabloda olmayan alanlar atlanır.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = Yazilacak(tablo, degerler);
        if (alanlar.Count == 0) return;
        Calistir($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => "`" + a + "` = ?"))} WHERE `id` = ?",
            [.. alanlar.Select(a => degerler[a]), id]);
    }

    internal List<string> Yazilacak(string tablo, Kayit k)
        => k.Anahtarlar.Where(a => a != "id" && (!Sutunlar.TryGetValue(tablo, out var s) || s.Contains(a))).ToList();

    /// <summary>Tek işlem; iç çağrı dıştakine katılır (kendi kayıt noktasıyla). Hata: geri alınır, istisna aynen fırlar.</summary>
    public void Islem(Action islem)
    {
        if (_islem != null)
        {
            string nokta = "n" + (++_derinlik).ToString(CultureInfo.InvariantCulture);
            _islem.Save(nokta);
            try
            {
                islem();
                _islem.Release(nokta);
            }
            catch
            {
                _islem.Rollback(nokta);
                _islem.Release(nokta);
                throw;
            }
            finally
            {
                _derinlik--;
            }
            return;
        }
        _islem = _baglanti.BeginTransaction();
        try
        {
            islem();
            _islem.Commit();
        }
        catch
        {
            _islem.Rollback();
            throw;
        }
        finally
        {
            _islem.Dispose();
            _islem = null;
        }
    }

    internal void SutunlariOku()
    {
        Sutunlar.Clear();
        foreach (var t in Satirlar("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"))
        {
            Sutunlar[t.Metin("name")] = Satirlar($"PRAGMA table_info(`{t.Metin("name")}`)").Select(c => c.Metin("name")).ToHashSet();
        }
    }
}
