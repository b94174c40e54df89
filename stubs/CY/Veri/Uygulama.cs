// Stand-in for the CY framework (CY.Veri): the running app on a SQLite file (records, hooks, settings, users, files, log).
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public class Uygulama
{
    readonly SqliteConnection _baglanti;
    int _sessiz;

    public Davranis Davranis { get; }
    /// <summary>Veritabanının klasörü: dosyalar/, disa-aktar/, belgeler/ bunun altında.</summary>
    public string Klasor { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();
    public event Action<string, string>? Bildirim;

    Uygulama(string dosyaYolu, Davranis davranis)
    {
        Davranis = davranis;
        Klasor = Path.GetDirectoryName(Path.GetFullPath(dosyaYolu))!;
        Directory.CreateDirectory(Klasor);
        _baglanti = new SqliteConnection($"Data Source={dosyaYolu};Pooling=False");
        _baglanti.Open();
        Db = new Db(_baglanti);
        Kimlik = new Kimlik(this);
    }

    /// <summary>Dosyayı açar/oluşturur; sema.json tablolarını, eksik sütunları ve kullanici/ayar/denetim_kaydi'nı kurar.</summary>
    public static Uygulama Ac(string dosyaYolu, Davranis davranis)
    {
        var app = new Uygulama(dosyaYolu, davranis ?? new Davranis());
        var db = app.Db;
        db.Calistir("PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL");
        var tablolar = Sema.Tablolar.Values.ToDictionary(t => t.Kod, t => t.Alanlar.Values.Select(a => (a.Ad, a.SqlTur)).ToList());
        tablolar["kullanici"] = [("ad_soyad", "TEXT"), ("eposta", "TEXT"), ("sifre_ozet", "TEXT"), ("rol", "TEXT")];
        tablolar["denetim_kaydi"] = [("zaman", "TEXT"), ("kullanici_id", "INTEGER"), ("islem", "TEXT"), ("tablo", "TEXT"), ("kayit_id", "INTEGER"), ("aciklama", "TEXT")];
        db.Islem(() =>
        {
            db.Calistir("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
            db.SutunlariOku();
            foreach (var (tablo, sutunlar) in tablolar)
            {
                var yeni = sutunlar.Where(s => s.Ad != "id" && !(db.Sutunlar.GetValueOrDefault(tablo)?.Contains(s.Ad) ?? false));
                if (!db.Sutunlar.ContainsKey(tablo))
                    db.Calistir($"CREATE TABLE `{tablo}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT{string.Concat(yeni.Select(s => $", `{s.Ad}` {s.SqlTur}"))})");
                else
                    foreach (var s in yeni) db.Calistir($"ALTER TABLE `{tablo}` ADD COLUMN `{s.Ad}` {s.SqlTur}");
            }
            db.SutunlariOku();
        });
        return app;
    }

    // ---- okuma: Sanal sütun, ListeKosul, SatirRengi uygulanmaz (ev sahibinin işi) ----

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sira = null, int limit = 0)
    {
        var (sql, p) = (kosul ?? new Kosul()).Sql();
        sql = $"SELECT * FROM `{varlik}` WHERE {sql} ORDER BY {(string.IsNullOrWhiteSpace(sira) ? "`id`" : sira)}";
        return Db.Satirlar(limit > 0 ? sql + " LIMIT " + limit : sql, [.. p]);
    }

    public long Say(string varlik, Kosul? kosul = null)
    {
        var (sql, p) = (kosul ?? new Kosul()).Sql();
        return Db.DegerTam($"SELECT COUNT(*) FROM `{varlik}` WHERE {sql}", [.. p]);
    }

    public decimal Topla(string varlik, string alan, Kosul? kosul = null)
    {
        var (sql, p) = (kosul ?? new Kosul()).Sql();
        return Db.DegerOndalik($"SELECT COALESCE(SUM(`{alan}`), 0) FROM `{varlik}` WHERE {sql}", [.. p]);
    }

    public Kayit? Bul(string varlik, long id) => id <= 0 ? null : Db.Satir($"SELECT * FROM `{varlik}` WHERE `id` = ?", id);

    /// <summary>`varlik_kalem` satırları (`varlik_id` = id).</summary>
    public List<Kayit> Kalemler(string varlik, long id)
        => Db.Sutunlar.ContainsKey(varlik + "_kalem") ? Db.Satirlar($"SELECT * FROM `{varlik}_kalem` WHERE `{varlik}_id` = ? ORDER BY `id`", id) : new();

    /// <summary>Varlığın Sanal sütunlarını kayda yazar (ev sahibinin liste/detay ekranları için); kaydı döndürür.</summary>
    public Kayit SanalEkle(string varlik, Kayit k)
    {
        foreach (var (alan, hesap) in Davranis.Sanallar.GetValueOrDefault(varlik) ?? [])
            k[alan] = hesap(k, this);
        return k;
    }

    // ---- yazma ----

    /// <summary>id null/0 ekler, yoksa verilen alanları saklı satıra birleştirip günceller; tek işlemde kancalar ve kalemlerle.</summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, List<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        long sonuc = 0;
        Islem(secenek, () =>
        {
            Kayit? eski = id is > 0 ? Bul(varlik, id.Value) ?? throw new Hata($"Kayıt bulunamadı: {varlik} #{id}") : null;
            var yeni = (eski ?? new Kayit()).Kopya().Birlestir(veri);
            if (eski != null) yeni["id"] = eski.Id;
            else
            {
                yeni.Kaldir("id");
                foreach (var (alan, deger) in Davranis.Varsayilanlar.GetValueOrDefault(varlik) ?? [])
                    if (yeni[alan] == null) yeni[alan] = deger(this);
            }
            var kalem = kalemler?.Select(k => k.Kopya()).ToList();
            foreach (var f in Davranis.KaydetOnceler.GetValueOrDefault(varlik) ?? []) f(yeni, eski, this, kalem);
            if (eski == null) yeni["id"] = Ekle(varlik, yeni);
            else Db.Guncelle(varlik, yeni, eski.Id);
            if (kalem != null)
            {
                string tablo = varlik + "_kalem", bag = varlik + "_id";
                if (eski != null) Db.Calistir($"DELETE FROM `{tablo}` WHERE `{bag}` = ?", eski.Id);
                foreach (var k in kalem)
                {
                    k.Kaldir("id");
                    k[bag] = yeni.Id;
                    k["id"] = Ekle(tablo, k);
                }
            }
            foreach (var f in Davranis.KaydetSonralar.GetValueOrDefault(varlik) ?? []) f(yeni, eski, this, kalem);
            sonuc = yeni.Id;
            if (_sessiz == 0) KayitEkle(eski == null ? "ekle" : "guncelle", varlik, sonuc, GorunumAdi(varlik, sonuc));
        });
        return sonuc;
    }

    long Ekle(string tablo, Kayit k)
    {
        if (!Db.Sutunlar.ContainsKey(tablo)) throw new InvalidOperationException($"`{tablo}` tablosu şemada yok.");
        var a = Db.Yazilacak(tablo, k);
        Db.Calistir(a.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` (`{string.Join("`, `", a)}`) VALUES ({string.Join(", ", a.Select(_ => "?"))})", [.. a.Select(x => k[x])]);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>SilOnce (Hata ile engelleyebilir), kalemler ve satır silinir, SilSonra.</summary>
    public void Sil(string varlik, long id, KaydetSecenek? secenek = null) => Islem(secenek, () =>
    {
        var k = Bul(varlik, id) ?? throw new Hata($"Kayıt bulunamadı: {varlik} #{id}");
        string ad = GorunumAdi(varlik, id);
        foreach (var f in Davranis.SilOnceler.GetValueOrDefault(varlik) ?? []) f(k, this);
        if (Db.Sutunlar.ContainsKey(varlik + "_kalem")) Db.Calistir($"DELETE FROM `{varlik}_kalem` WHERE `{varlik}_id` = ?", id);
        Db.Calistir($"DELETE FROM `{varlik}` WHERE `id` = ?", id);
        foreach (var f in Davranis.SilSonralar.GetValueOrDefault(varlik) ?? []) f(k, this);
        KayitEkle("sil", varlik, id, ad);
    });

    void Islem(KaydetSecenek? secenek, Action govde)
    {
        bool sessiz = secenek?.Sessiz == true;
        if (sessiz) _sessiz++;
        try
        {
            Db.Islem(govde);
        }
        finally
        {
            if (sessiz) _sessiz--;
        }
    }

    // ---- yardımcılar ----

    /// <summary>Test doğrulaması: yanlışsa mesajla Exception (Hata değil).</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Exception(mesaj);
    }

    /// <summary>Ev sahibinin göstereceği bildirim; sessiz kayıt sırasında atlanır.</summary>
    public void Bildir(string tur, string mesaj)
    {
        if (_sessiz > 0) return;
        Bildirimler.Add((tur, mesaj));
        Bildirim?.Invoke(tur, mesaj);
    }

    /// <summary>denetim_kaydi satırı; sessiz kayıt sırasında atlanır.</summary>
    public void KayitEkle(string islem, string varlik, long id, string aciklama)
    {
        if (_sessiz == 0)
            Db.Calistir("INSERT INTO `denetim_kaydi` (`zaman`, `kullanici_id`, `islem`, `tablo`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
                Tr.Simdi(), Kimlik.KullaniciId, islem, varlik, id, aciklama);
    }

    public void GunlukYaz(string mesaj) => File.AppendAllText(Path.Combine(Klasor, "gunluk.txt"), Tr.Simdi() + " " + mesaj + Environment.NewLine);

    /// <summary>Şemanın "gorunum" sütunu (kullanici: ad_soyad); yoksa/boşsa "#id"; id 0 ise "".</summary>
    public string GorunumAdi(string varlik, long id)
    {
        if (id <= 0) return "";
        string? sutun = varlik == "kullanici" ? "ad_soyad" : Sema.Tablolar.GetValueOrDefault(varlik)?.Gorunum;
        var k = sutun == null ? null : Bul(varlik, id);
        return k == null || k.Bos(sutun!) ? "#" + id : k.Metin(sutun!);
    }

    /// <summary>Seçenek etiketi; bilinmeyen değer kendisi, null "".</summary>
    public string Goster(string varlik, string alan, object? deger)
        => Sema.Secenekler(varlik, alan).GetValueOrDefault(Cevir.Metin(deger)) ?? Cevir.Metin(deger);

    // ---- ayarlar: anahtar yoksa çağrıdaki varsayılan ----

    string? Ayar(string anahtar) => Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) as string;

    public object? SektorAyar(string anahtar, object? varsayilan = null) => Ayar(anahtar) ?? varsayilan;

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0)
        => decimal.TryParse(Ayar(anahtar), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : varsayilan;

    public long SektorAyarTam(string anahtar, long varsayilan = 0) => (long)SektorAyarOndalik(anahtar, varsayilan);

    public string SektorAyarMetin(string anahtar, string varsayilan = "") => Ayar(anahtar) ?? varsayilan;

    /// <summary>Değişmez metin olarak yazar; null siler.</summary>
    public void AyarYaz(string anahtar, object? deger)
    {
        if (deger == null) Db.Calistir("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Calistir("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, Cevir.Metin(deger));
    }

    // ---- kullanıcılar ve dosyalar ----

    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        eposta = (eposta ?? "").Trim().ToLowerInvariant();
        if (eposta == "" || string.IsNullOrEmpty(sifre)) throw new Hata("E-posta ve şifre gerekli.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) > 0) throw new Hata("Bu e-posta ile bir kullanıcı zaten var: " + eposta);
        return Ekle("kullanici", new Kayit { ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["sifre_ozet"] = Kimlik.Ozet(sifre), ["rol"] = rol });
    }

    /// <summary>Klasor/dosyalar/klasor altına eşsiz adla kopyalar; "dosyalar/klasor/ad.uz" döndürür.</summary>
    public string DosyaKaydet(string kaynakYol, string klasor)
    {
        if (!File.Exists(kaynakYol)) throw new Hata("Dosya bulunamadı: " + kaynakYol);
        string goreli = $"dosyalar/{klasor}/{Saat.Simdi:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}{Path.GetExtension(kaynakYol).ToLowerInvariant()}";
        string hedef = DosyaYolu(goreli)!;
        Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
        File.Copy(kaynakYol, hedef);
        return goreli;
    }

    public string? DosyaYolu(string? goreli) => string.IsNullOrWhiteSpace(goreli) ? null
        : Path.GetFullPath(Path.Combine(Klasor, goreli.Replace('/', Path.DirectorySeparatorChar)));
}

/// <summary>Oturum; giriş yoksa yönetici. Roller: yonetici, operasyon, muhasebe, sofor.</summary>
public class Kimlik
{
    readonly Uygulama _app;
    Kayit? _kullanici;

    internal Kimlik(Uygulama app) => _app = app;

    public long KullaniciId => _kullanici?.Id ?? 0;
    public string Rol => _kullanici?.MetinVeyaNull("rol") ?? "yonetici";
    public string AdSoyad => _kullanici?.Metin("ad_soyad") ?? "";

    public bool Giris(string eposta, string sifre)
    {
        var k = _app.Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ?", (eposta ?? "").Trim().ToLowerInvariant());
        var p = k?.Metin("sifre_ozet").Split('$');
        if (p is not { Length: 4 } || !int.TryParse(p[1], out int tekrar)) return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre ?? "", Convert.FromBase64String(p[2]), tekrar, HashAlgorithmName.SHA256, 32);
        if (!CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[3]))) return false;
        _kullanici = k;
        return true;
    }

    public void Cikis() => _kullanici = null;

    /// <summary>"oku" herkese; yazma yöneticiye ve tablonun şemadaki "yazar" rollerine.</summary>
    public bool Izin(string tablo, string islem)
        => islem == "oku" || Rol == "yonetici" || (Sema.Tablolar.GetValueOrDefault(tablo)?.Yazarlar.Contains(Rol) ?? false);

    public bool RolIzinli(params string[] roller) => Rol == "yonetici" || roller.Contains(Rol);

    /// <summary>PBKDF2-SHA256 "pbkdf2$tekrar$tuz$ozet" (base64).</summary>
    internal static string Ozet(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        return $"pbkdf2$10000${Convert.ToBase64String(tuz)}${Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 10000, HashAlgorithmName.SHA256, 32))}";
    }
}
