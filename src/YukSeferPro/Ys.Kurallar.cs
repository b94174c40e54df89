using System.Globalization;
using CY.Veri;

namespace YukSeferPro;

// Kayıt kuralları: araç, evrak, navlun tarifesi, yük, sefer (durum, kâr, U-ETDS), olay, masraf, fatura ve kasa.
public static partial class Ys
{
    public sealed record UetdsEksik(string Varlik, long? Id, string Mesaj);

    const double OrtalamaHiz = 70; // km/sa
    static readonly string[] EngelEvraklari = ["arac_muayene", "trafik_sigortasi", "takograf_muayene", "tasit_karti", "ehliyet", "src", "psikoteknik", "surucu_karti", "yetki_belgesi"];
    static readonly string[] AdrEvraklari = ["adr_uygunluk", "adr_sertifikasi", "tmfb"];
    static readonly string[] FiyatTipleri = ["ton_basi", "sefer_basi", "palet_basi", "km_basi", "m3_basi"];
    static readonly string[] NavlunAlanlari = ["cari_id", "yukleme_il", "bosaltma_il", "agirlik_kg", "hacim_m3", "palet_adedi", "gerekli_kasa_tipi", "yukleme_zamani"];
    static readonly string[] MiktarAlanlari = ["agirlik_kg", "hacim_m3", "palet_adedi", "gerekli_kasa_tipi", "adr"];
    static readonly string[] FaturaKilidi = ["cari_id", "navlun_tutari", "ek_ucret", "bekleme_ucreti", "kdv_orani", "sefer_id", "durum"];
    static readonly string[] UetdsYukAlanlari = ["gonderici_unvan", "gonderici_vkn", "alici_unvan", "alici_vkn", "yukleme_il", "yukleme_ilce", "bosaltma_il", "bosaltma_ilce", "yuk_cinsi", "hs_kodu", "agirlik_kg", "un_no", "adr"];
    static readonly string[] SurucuAlanlari = ["arac_id", "dorse_id", "sofor_id", "ikinci_sofor_id"];
    static readonly string[] KapaliSeferAlanlari = ["arac_id", "dorse_id", "sofor_id", "ikinci_sofor_id", "cikis_il", "varis_il", "planlanan_baslangic", "planlanan_km", "bos_km", "taseron_navlun", "yakit_birim_fiyat", "bitis_km", "durum"];
    static readonly string[] KasaTipleriListesi = ["tahsilat", "odeme", "sofor_avans", "sofor_iade", "genel_gider"];

    // ---------------- küçük yardımcılar ----------------

    static bool Ayni(object? a, object? b)
    {
        string x = Metin(a), y = Metin(b);
        return x == y || decimal.TryParse(x, NumberStyles.Float, Degismez, out var m) && decimal.TryParse(y, NumberStyles.Float, Degismez, out var n) && m == n;
    }

    /// <summary>Güncellemede saklı değerden farklı mı; eklemede dolu mu.</summary>
    static bool Degisti(Kayit k, Kayit? eski, params string[] alanlar) => alanlar.Any(a => eski == null ? !k.Bos(a) : !Ayni(k[a], eski[a]));

    static bool IlBilinir(object? il) => Iller.ContainsKey(IlAnahtar(il));

    static decimal Pozitif(decimal deger, decimal yedek) => deger > 0 ? deger : yedek;

    /// <summary>Yıllık sıra numarası: SF-2026-00001.</summary>
    static string YeniNo(Uygulama app, string tablo, string alan, string onek, int hane = 5)
    {
        var bas = onek + "-" + Simdi.Year.ToString(Degismez) + "-";
        var son = app.Db.DegerTam($"SELECT MAX(CAST(SUBSTR(`{alan}`, ?) AS INTEGER)) FROM `{tablo}` WHERE `{alan}` LIKE ?", bas.Length + 1, bas + "%");
        return bas + (son + 1).ToString(new string('0', hane), Degismez);
    }

    static List<Kayit> SeferYukleri(Uygulama app, long seferId) =>
        app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' ORDER BY `id`", seferId);

    static decimal KdvHaric(Kayit m)
    {
        decimal tutar = m.Ondalik("tutar_kdv_dahil"), oran = m.Ondalik("kdv_orani");
        return tutar - Yuvarla(tutar * oran / (100 + oran));
    }

    // ---------------- Araç ----------------

    public static void AracOnce(Kayit a, Kayit? eski, Uygulama app)
    {
        if (a.Bos("plaka")) throw new Hata("Plaka girin.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `arac` WHERE `plaka` = ? AND `id` <> ?", a.Metin("plaka"), a.Id) > 0)
            throw new Hata(a.Metin("plaka") + " plakası zaten kayıtlı.");
        if (a.Bos("arac_tipi")) throw new Hata("Araç tipini seçin.");
        bool dorse = a.Metin("arac_tipi") == "dorse";
        a["sinif"] = dorse ? "dorse" : "motorlu";
        if (a.Bos("kasa_tipi") && a.Metin("arac_tipi") == "cekici") a["kasa_tipi"] = "kasasiz";
        if (a.Bos("durum")) a["durum"] = "musait";
        if (a.Bos("sahiplik")) a["sahiplik"] = "ozmal";
        if (a.Metin("sahiplik") != "taseron") a["taseron_cari_id"] = null;
        else if (a.Bos("taseron_cari_id")) throw new Hata("Taşeron araç için taşeron cariyi seçin.");
        if (!a.Bos("varsayilan_dorse_id") && (dorse || app.Bul("arac", a.Tam("varsayilan_dorse_id"))?.Metin("arac_tipi") != "dorse"))
            throw new Hata("Varsayılan dorse yalnız motorlu araca bağlanır ve dorse tipinde bir araç olmalı.");
        decimal gider = a.Ondalik("yillik_sabit_gider"), hedef = a.Ondalik("yillik_hedef_km");
        a["km_basi_sabit_maliyet"] = !dorse && gider > 0 && hedef > 0 ? Yuvarla(gider / hedef, 4) : null;
    }

    /// <summary>Araç "bakımda" ya da "pasif" değilse: yoldaki seferi (çekici ya da dorse olarak) varsa "seferde", yoksa "müsait".</summary>
    static void AracDurumYenile(Uygulama app, long aracId)
    {
        var a = aracId == 0 ? null : app.Bul("arac", aracId);
        if (a == null || a.Metin("durum") is "bakimda" or "pasif") return;
        var durum = app.Db.DegerTam("SELECT COUNT(*) FROM `sefer` WHERE `durum` = 'yolda' AND (`arac_id` = ? OR `dorse_id` = ?)", aracId, aracId) > 0 ? "seferde" : "musait";
        if (a.Metin("durum") != durum) app.Db.Guncelle("arac", new Kayit { ["durum"] = durum }, aracId);
    }

    /// <summary>Biten sefer: km sayacı (geri gitmez) ve, sefer araçtaki son bilinen bitişten yeniyse, son konum ve müsait zamanı.</summary>
    static void AracBitis(Uygulama app, Kayit s)
    {
        var bitis = Zaman(s["bitis_zamani"]);
        foreach (var id in new[] { s.Tam("arac_id"), s.Tam("dorse_id") }.Where(x => x != 0))
        {
            var a = app.Bul("arac", id);
            if (a == null) continue;
            var deg = new Kayit();
            if (a.Metin("sinif") != "dorse" && s["bitis_km"] != null && s.Tam("bitis_km") > a.Tam("km_sayac")) deg["km_sayac"] = s.Tam("bitis_km");
            if (bitis is { } b && (Zaman(a["musait_zaman"]) is not { } mz || b >= mz))
            {
                deg["son_konum_il"] = s["varis_il"];
                deg["musait_zaman"] = ZamanMetin(b);
            }
            if (deg.Any()) app.Db.Guncelle("arac", deg, id);
        }
    }

    // ---------------- Evrak ----------------

    public static void EvrakOnce(Kayit e, Kayit? eski, Uygulama app)
    {
        switch (e.Metin("ait_oldugu"))
        {
            case "arac":
                if (e.Bos("arac_id")) throw new Hata("Evrakın ait olduğu aracı seçin.");
                e["sofor_id"] = null;
                break;
            case "sofor":
                if (e.Bos("sofor_id")) throw new Hata("Evrakın ait olduğu şoförü seçin.");
                e["arac_id"] = null;
                break;
            case "firma":
                e["arac_id"] = null;
                e["sofor_id"] = null;
                break;
            default:
                throw new Hata("Evrakın kime ait olduğunu seçin: araç, şoför ya da firma.");
        }
        if (e.Bos("evrak_turu")) throw new Hata("Evrak türünü seçin.");
        if (e["aktif"] == null) e["aktif"] = 1;
        if (e.Tam("hatirlat_gun") <= 0) e["hatirlat_gun"] = 30;
        if (e.Bos("sefer_engeli")) e["sefer_engeli"] = "otomatik";
        string bas = Gun(e["baslangic_tarihi"]), bit = Gun(e["bitis_tarihi"]);
        if (bas.Length > 0 && bit.Length > 0 && string.CompareOrdinal(bit, bas) < 0) throw new Hata("Evrakın bitiş tarihi başlangıcından önce olamaz.");
    }

    /// <summary>Yenileme: aynı sahibin aynı türdeki, en geç bununla biten diğer etkin evrakı pasife alınır.</summary>
    public static void EvrakSonra(Kayit e, Kayit? eski, Uygulama app)
    {
        var bit = Gun(e["bitis_tarihi"]);
        if (!Evet(e["aktif"]) || bit.Length == 0) return;
        foreach (var o in app.Db.Satirlar("SELECT * FROM `evrak` WHERE `id` <> ? AND `evrak_turu` = ? AND `ait_oldugu` = ? AND COALESCE(`arac_id`, 0) = ? AND COALESCE(`sofor_id`, 0) = ? AND COALESCE(`aktif`, 1) <> 0",
                     e.Id, e.Metin("evrak_turu"), e.Metin("ait_oldugu"), e.Tam("arac_id"), e.Tam("sofor_id")))
        {
            if (string.CompareOrdinal(Gun(o["bitis_tarihi"]), bit) <= 0) app.Db.Guncelle("evrak", new Kayit { ["aktif"] = 0 }, o.Id);
        }
    }

    public static int? EvrakKalan(Kayit evrak) => Zaman(evrak["bitis_tarihi"]) is { } b ? (b.Date - Saat.Bugun).Days : null;

    public static string EvrakDurum(Kayit evrak)
    {
        if (evrak["aktif"] != null && !Evet(evrak["aktif"])) return "pasif";
        if (EvrakKalan(evrak) is not { } kalan) return "gecerli";
        var esik = evrak.Tam("hatirlat_gun") > 0 ? evrak.Tam("hatirlat_gun") : 30;
        return kalan < 0 ? "suresi_gecti" : kalan <= esik ? "yaklasiyor" : "gecerli";
    }

    public static long EvrakUyariSayisi(Uygulama app, string kolon, long id) => kolon is "arac_id" or "sofor_id"
        ? app.Db.Satirlar($"SELECT * FROM `evrak` WHERE `{kolon}` = ? AND COALESCE(`aktif`, 1) <> 0", id).LongCount(e => EvrakDurum(e) is "suresi_gecti" or "yaklasiyor")
        : 0;

    /// <summary>Seferin aracı, dorsesi, şoförleri ve firma için sefer gününde süresi geçmiş engelleyici evrak. Her (sahip, tür)
    /// için en geç biten etkin evrak esas alınır; bitişi boş ya da hiç girilmemiş evrak engellemez.</summary>
    static List<string> EvrakEngelleri(Uygulama app, Kayit s, bool adr)
    {
        var gun = Gun(s.Bos("baslangic_zamani") ? s["planlanan_baslangic"] : s["baslangic_zamani"]);
        if (gun.Length == 0) gun = GunMetin(Saat.Bugun);
        var satirlar = app.Db.Satirlar("SELECT * FROM `evrak` WHERE COALESCE(`aktif`, 1) <> 0 AND (`ait_oldugu` = 'firma' OR (`ait_oldugu` = 'arac' AND `arac_id` IN (?, ?)) OR (`ait_oldugu` = 'sofor' AND `sofor_id` IN (?, ?)))",
            s.Tam("arac_id"), s.Tam("dorse_id"), s.Tam("sofor_id"), s.Tam("ikinci_sofor_id"));
        var sonuc = new List<string>();
        foreach (var g in satirlar.GroupBy(e => (Ait: e.Metin("ait_oldugu"), Arac: e.Tam("arac_id"), Sofor: e.Tam("sofor_id"), Tur: e.Metin("evrak_turu"))))
        {
            if (g.Any(e => e.Bos("bitis_tarihi"))) continue;
            var son = g.MaxBy(e => Gun(e["bitis_tarihi"]), StringComparer.Ordinal)!;
            var bitis = Gun(son["bitis_tarihi"]);
            bool engel = son.Metin("sefer_engeli") switch
            {
                "hayir" => false,
                "evet" => true,
                _ => EngelEvraklari.Contains(g.Key.Tur) || adr && AdrEvraklari.Contains(g.Key.Tur),
            };
            if (!engel || string.CompareOrdinal(bitis, gun) >= 0) continue;
            var sahip = g.Key.Ait == "firma" ? "Firma"
                : g.Key.Ait == "sofor" ? app.Bul("sofor", g.Key.Sofor)?.Metin("ad_soyad") : app.Bul("arac", g.Key.Arac)?.Metin("plaka");
            sonuc.Add($"{sahip}: {EvrakTurleri.GetValueOrDefault(g.Key.Tur, g.Key.Tur)} süresi {Tr.TarihBicim(bitis)} tarihinde dolmuş (sefer günü {Tr.TarihBicim(gun)}).");
        }
        return sonuc;
    }

    // ---------------- Navlun tarifesi ----------------

    public static void TarifeOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        if (t.Bos("cikis_il") || t.Bos("varis_il")) throw new Hata("Tarifenin çıkış ve varış ilini seçin.");
        if (!FiyatTipleri.Contains(t.Metin("fiyat_tipi"))) throw new Hata("Fiyat tipini seçin.");
        if (t.Ondalik("birim_fiyat") <= 0) throw new Hata("Birim fiyat sıfırdan büyük olmalı.");
        if (Evet(t["yakit_endeksli"]) && (t.Ondalik("baz_motorin_fiyati") <= 0 || t.Ondalik("yakit_payi_yuzde") <= 0))
            throw new Hata("Motorine endeksli tarifede baz motorin fiyatı ve yakıt payı (%) girilmeli.");
        string bas = Gun(t["gecerlilik_baslangic"]), bit = Gun(t["gecerlilik_bitis"]);
        if (bas.Length > 0 && bit.Length > 0 && string.CompareOrdinal(bit, bas) < 0) throw new Hata("Geçerlilik bitişi başlangıcından önce olamaz.");
        var km = MesafeKm(t["cikis_il"], t["varis_il"]);
        if (t.Ondalik("mesafe_km") <= 0 && km > 0) t["mesafe_km"] = km;
        if (t["aktif"] == null) t["aktif"] = 1;
        if (t.Bos("ad"))
        {
            var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"))?.Metin("unvan");
            t["ad"] = (cari ?? "Genel") + " · " + Guzergah(t) + (t.Bos("kasa_tipi") ? "" : " · " + KasaTipleri.GetValueOrDefault(t.Metin("kasa_tipi"), t.Metin("kasa_tipi")));
        }
    }

    /// <summary>Motorine endeksli tarifede güncel motorin fiyatına göre, 10 ₺'ye yuvarlanmış birim fiyat.</summary>
    public static decimal TarifeGuncelFiyat(Uygulama app, Kayit tarife)
    {
        decimal birim = tarife.Ondalik("birim_fiyat"), guncel = app.SektorAyarOndalik("guncel_motorin", 0), baz = tarife.Ondalik("baz_motorin_fiyati");
        if (!Evet(tarife["yakit_endeksli"]) || guncel <= 0 || baz <= 0) return birim;
        return Math.Max(0m, Yuvarla(birim * (1 + tarife.Ondalik("yakit_payi_yuzde") / 100m * (guncel - baz) / baz) / 10) * 10);
    }

    /// <summary>Yüke uyan etkin tarife: aynı güzergâh, müşteriye özel ya da genel, kasa şartı boş ya da aynı, yükleme günü geçerlilik içinde.
    /// Müşteriye özel genelden, kasaya özel kasasızdan, sonra en yeni başlangıç önce gelir.</summary>
    static Kayit? TarifeBul(Uygulama app, Kayit y)
    {
        var gun = Gun(y["yukleme_zamani"]) is { Length: > 0 } g ? g : GunMetin(Saat.Bugun);
        return app.Db.Satir("SELECT * FROM `navlun_tarife` WHERE COALESCE(`aktif`, 1) <> 0 AND `cikis_il` = ? AND `varis_il` = ? AND (`cari_id` IS NULL OR `cari_id` = ?)" +
            " AND (COALESCE(`kasa_tipi`, '') = '' OR `kasa_tipi` = ?) AND (COALESCE(`gecerlilik_baslangic`, '') = '' OR `gecerlilik_baslangic` <= ?)" +
            " AND (COALESCE(`gecerlilik_bitis`, '') = '' OR `gecerlilik_bitis` >= ?)" +
            " ORDER BY (`cari_id` IS NULL), (COALESCE(`kasa_tipi`, '') = ''), `gecerlilik_baslangic` DESC, `id` DESC LIMIT 1",
            y.Metin("yukleme_il"), y.Metin("bosaltma_il"), y.Tam("cari_id"), y.Metin("gerekli_kasa_tipi"), gun, gun);
    }

    static decimal Navlun(Uygulama app, Kayit t, Kayit y)
    {
        decimal miktar = t.Metin("fiyat_tipi") switch
        {
            "ton_basi" => y.Ondalik("agirlik_kg") / 1000,
            "palet_basi" => y.Ondalik("palet_adedi"),
            "m3_basi" => y.Ondalik("hacim_m3"),
            "km_basi" => Pozitif(t.Ondalik("mesafe_km"), MesafeKm(y["yukleme_il"], y["bosaltma_il"])),
            _ => 1,
        };
        return Yuvarla(Math.Max(t.Ondalik("min_navlun"), miktar * TarifeGuncelFiyat(app, t)));
    }

    // ---------------- Yük ----------------

    public static void YukOnce(Kayit y, Kayit? eski, Uygulama app)
    {
        if (eski == null && y.Bos("yuk_no")) y["yuk_no"] = YeniNo(app, "yuk", "yuk_no", "YK");
        var no = y.Metin("yuk_no");
        if (y.Bos("cari_id")) throw new Hata("Yükün müşterisini (cari) seçin.");
        if (y.Bos("yukleme_il") || y.Bos("bosaltma_il")) throw new Hata("Yükleme ve boşaltma ilini seçin.");
        if (y.Ondalik("agirlik_kg") < 0 || y.Ondalik("hacim_m3") < 0 || y.Tam("palet_adedi") < 0) throw new Hata("Yük miktarları negatif olamaz.");
        if (y.Bos("siparis_tarihi")) y["siparis_tarihi"] = GunMetin(Saat.Bugun);
        string ed = eski?.Metin("durum") ?? "";
        bool kilitli = ed == "faturalandi" || eski?.Bos("fatura_id") == false;
        if (kilitli && Degisti(y, eski, FaturaKilidi)) throw new Hata(no + ": faturalanmış yük değiştirilemez; önce faturayı iptal edin.");

        long sid = y.Tam("sefer_id");
        if (y.Metin("durum") == "iptal" && ed != "iptal")
        {
            if (eski != null && ed is not ("bekliyor" or "planlandi")) throw new Hata(no + ": yüklenmiş ya da teslim edilmiş yük iptal edilemez.");
            y["sefer_id"] = null;
            sid = 0;
        }
        else if (eski == null)
        {
            if (y.Bos("durum") || sid != 0 && y.Metin("durum") == "bekliyor") y["durum"] = sid != 0 ? "planlandi" : "bekliyor";
        }
        else if (Degisti(y, eski, "sefer_id"))
        {
            if (ed is not ("bekliyor" or "planlandi")) throw new Hata(no + ": " + app.Goster("yuk", "durum", ed) + " durumundaki yük sefere atanamaz ya da seferden alınamaz.");
            y["durum"] = sid != 0 ? "planlandi" : "bekliyor";
        }

        // Navlun: tarifeden hesaplanan ayrıca saklanır; elle girilen navlun korunur.
        if (!kilitli && (eski == null || Degisti(y, eski, NavlunAlanlari)))
        {
            var t = TarifeBul(app, y);
            bool elle = y.Ondalik("navlun_tutari") != 0 && (eski == null || !Ayni(eski["navlun_tutari"], eski["hesaplanan_navlun"]) || Degisti(y, eski, "navlun_tutari"));
            y["navlun_tarife_id"] = t?.Id;
            y["hesaplanan_navlun"] = t == null ? null : Navlun(app, t, y);
            if (!elle && t != null) y["navlun_tutari"] = y["hesaplanan_navlun"];
        }
        if (y.Metin("durum") is "bekliyor" or "planlandi") y["risk_uyarisi"] = RiskUyarisi(app, y);

        if (sid != 0 && y.Metin("durum") != "iptal")
        {
            var s = app.Bul("sefer", sid) ?? throw new Hata("Sefer bulunamadı.");
            bool atama = eski == null || Degisti(y, eski, "sefer_id");
            if (atama || Degisti(y, eski, MiktarAlanlari) && s.Metin("durum") is "planlandi" or "yolda")
            {
                var yukler = app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `id` <> ? AND `durum` <> 'iptal' ORDER BY `id`", sid, y.Id);
                yukler.Add(y);
                var sorunlar = SeferUygunluk(app, s, yukler);
                if (sorunlar.Count > 0) throw new Hata(string.Join(" ", sorunlar));
            }
        }
    }

    /// <summary>Müşterinin vadesi geçmiş alacağı ya da bu yükle risk limitini aşan bakiyesi; yoksa null.</summary>
    static string? RiskUyarisi(Uygulama app, Kayit y)
    {
        long cari = y.Tam("cari_id");
        var gecikmis = CariAcikFaturalar(app, cari).Where(f => f.Gecikme > 0).ToList();
        if (gecikmis.Count > 0)
            return $"Vadesi {gecikmis.Max(f => f.Gecikme)} gün geçmiş {Tr.ParaBicim(gecikmis.Sum(f => f.Kalan), "₺")} alacak var.";
        var limit = app.Bul("cari", cari)?.Ondalik("risk_limiti") ?? 0;
        var risk = CariBakiye(app, cari) + y.Ondalik("navlun_tutari") * (1 + Pozitif(y.Ondalik("kdv_orani"), 20) / 100);
        return limit > 0 && risk > limit ? $"Risk limiti aşılıyor: bakiye bu yükle {Tr.ParaBicim(risk, "₺")}, limit {Tr.ParaBicim(limit, "₺")}." : null;
    }

    public static void YukSonra(Kayit y, Kayit? eski, Uygulama app)
    {
        long yeni = y.Tam("sefer_id"), onceki = eski?.Tam("sefer_id") ?? 0;
        foreach (var sid in new[] { yeni, onceki }.Where(x => x != 0).Distinct())
        {
            // Bildirilmiş sefere yük eklenir, çıkarılır ya da bildirilen bilgisi değişirse U-ETDS güncellemesi gerekir.
            if ((yeni != onceki || Degisti(y, eski, UetdsYukAlanlari)) && app.Bul("sefer", sid)?.Metin("uetds_durum") == "bildirildi")
                app.Db.Guncelle("sefer", new Kayit { ["uetds_durum"] = "guncelleme_gerekli" }, sid);
            SeferYenile(app, sid);
        }
    }

    public static void YukSilOnce(Kayit y, Uygulama app)
    {
        if (y.Metin("durum") is "yuklendi" or "teslim_edildi" or "faturalandi" || !y.Bos("fatura_id"))
            throw new Hata(y.Metin("yuk_no") + ": yüklenmiş, teslim edilmiş ya da faturalanmış yük silinemez.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `teslim_kaydi` WHERE `yuk_id` = ?", y.Id) > 0)
            throw new Hata(y.Metin("yuk_no") + ": olay kaydı olan yük silinemez; iptal edin.");
        if (!y.Bos("sefer_id") && app.Bul("sefer", y.Tam("sefer_id"))?.Metin("uetds_durum") == "bildirildi")
            app.Db.Guncelle("sefer", new Kayit { ["uetds_durum"] = "guncelleme_gerekli" }, y.Tam("sefer_id"));
    }

    // ---------------- Planlama: taşıyan, uygunluk, sürüş ----------------

    /// <summary>(motorlu araç, dorse, yükü taşıyan birim: dorse varsa dorse).</summary>
    public static (Kayit? arac, Kayit? dorse, Kayit? tasiyan) Tasiyan(Uygulama app, Kayit sefer)
    {
        var arac = sefer.Bos("arac_id") ? null : app.Bul("arac", sefer.Tam("arac_id"));
        var dorse = sefer.Bos("dorse_id") ? null : app.Bul("arac", sefer.Tam("dorse_id"));
        return (arac, dorse, dorse ?? arac);
    }

    /// <summary>Yüklerin bu seferle taşınamama nedenleri (boşsa uygun): sefer durumu, kasa tipi, ADR, ağırlık, hacim, palet.</summary>
    public static List<string> SeferUygunluk(Uygulama app, Kayit sefer, IReadOnlyList<Kayit> yukler)
    {
        var sorunlar = new List<string>();
        var d = sefer.Metin("durum");
        if (d is not ("planlandi" or "yolda" or "")) sorunlar.Add($"Sefer {SeferDurum.GetValueOrDefault(d, d)}; yük eklenemez.");
        var (_, _, t) = Tasiyan(app, sefer);
        if (t == null)
        {
            sorunlar.Add("Seferin aracı yok.");
            return sorunlar;
        }
        var aktif = yukler.Where(y => y.Metin("durum") != "iptal").ToList();
        var kasa = t.Metin("kasa_tipi");
        if (kasa == "kasasiz") sorunlar.Add("Çekiciye dorse bağlı değil.");
        foreach (var y in aktif.Where(y => !y.Bos("gerekli_kasa_tipi") && y.Metin("gerekli_kasa_tipi") != kasa))
        {
            var gerekli = y.Metin("gerekli_kasa_tipi");
            sorunlar.Add($"{y.Metin("yuk_no")}: {KasaTipleri.GetValueOrDefault(gerekli, gerekli)} kasa gerekir, taşıyan {KasaTipleri.GetValueOrDefault(kasa, kasa)}.");
        }
        var adr = aktif.Where(y => Evet(y["adr"])).Select(y => y.Metin("yuk_no")).ToList();
        if (adr.Count > 0)
        {
            if (!Evet(t["adr_uygun"])) sorunlar.Add($"{string.Join(", ", adr)}: ADR yükü için taşıyan araç/dorse ADR uygun değil.");
            var sofor = sefer.Bos("sofor_id") ? null : app.Bul("sofor", sefer.Tam("sofor_id"));
            if (sofor != null && !sofor.Metin("src_turleri").Split(',').Any(x => x.Trim() == "src5")
                && app.Db.DegerTam("SELECT COUNT(*) FROM `evrak` WHERE `sofor_id` = ? AND `evrak_turu` = 'adr_sertifikasi' AND COALESCE(`aktif`, 1) <> 0", sofor.Id) == 0)
                sorunlar.Add($"ADR yükü için şoförün ({sofor.Metin("ad_soyad")}) SRC5 belgesi ya da ADR sertifikası yok.");
        }
        void Sinir(string ad, decimal toplam, decimal kapasite, string birim)
        {
            if (kapasite > 0 && toplam > kapasite) sorunlar.Add($"{ad} kapasitesi aşılıyor: {Tr.SayiBicim(toplam, 0)} {birim} > {Tr.SayiBicim(kapasite, 0)} {birim}.");
        }
        Sinir("Ağırlık", aktif.Sum(y => y.Ondalik("agirlik_kg")), t.Ondalik("istiab_kg"), "kg");
        Sinir("Hacim", aktif.Sum(y => y.Ondalik("hacim_m3")), t.Ondalik("hacim_m3"), "m³");
        Sinir("Palet", aktif.Sum(y => y.Ondalik("palet_adedi")), t.Ondalik("palet_kapasite"), "palet");
        return sorunlar;
    }

    /// <summary>Tahmini sürüş: 70 km/sa; 4,5 saatte 45 dk mola, günlük 9 saat sürüşten sonra 11 saat dinlenme
    /// (ikinci şoförle ekip sürüşü: günde 18 saat, molalar nöbet değişiminde).</summary>
    public static Kayit Surus(Uygulama app, Kayit sefer)
    {
        var sonuc = new Kayit { ["tahmini_surus_saat"] = null, ["tahmini_varis"] = null, ["surus_uyarisi"] = null };
        double km = (double)sefer.Ondalik("planlanan_km");
        if (km <= 0 || (Zaman(sefer["baslangic_zamani"]) ?? Zaman(sefer["planlanan_baslangic"])) is not { } t) return sonuc;
        bool ekip = !sefer.Bos("ikinci_sofor_id");
        double saat = km / OrtalamaHiz, kalan = saat, gun = 0, blok = 0, gunluk = ekip ? 18 : 9;
        while (kalan > 1e-9)
        {
            var adim = Math.Min(kalan, Math.Min(4.5 - blok, gunluk - gun));
            t = t.AddHours(adim);
            kalan -= adim;
            blok += adim;
            gun += adim;
            if (kalan <= 1e-9) break;
            if (gun >= gunluk - 1e-9)
            {
                t = t.AddHours(11);
                gun = blok = 0;
            }
            else if (blok >= 4.5 - 1e-9)
            {
                if (!ekip) t = t.AddMinutes(45);
                blok = 0;
            }
        }
        sonuc["tahmini_surus_saat"] = Yuvarla((decimal)saat, 1);
        sonuc["tahmini_varis"] = ZamanMetin(t);
        if (saat > 9 && !ekip)
            sonuc["surus_uyarisi"] = $"Tahmini sürüş {Tr.SayiBicim(saat, 1)} saat: günlük 9 saat sınırı aşılıyor; yolda 11 saat günlük dinlenme planlandı ya da ikinci şoför atayın.";
        return sonuc;
    }

    // ---------------- Sefer ----------------

    public static void SeferOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        string ed = eski?.Metin("durum") ?? "", d = s.Metin("durum");
        if (eski == null)
        {
            s["durum"] = d = "planlandi";
            if (s.Bos("sefer_no")) s["sefer_no"] = YeniNo(app, "sefer", "sefer_no", "SF");
            s["uetds_durum"] = "bekliyor";
        }
        else if (ed is "kapandi" or "iptal")
        {
            if (Degisti(s, eski, KapaliSeferAlanlari)) throw new Hata(s.Metin("sefer_no") + ": " + (ed == "kapandi" ? "kapanmış" : "iptal edilmiş") + " sefer değiştirilemez.");
            UetdsBildirim(s, eski);
            return;
        }
        else if (d != ed && d is not ("iptal" or "kapandi"))
            throw new Hata("Sefer durumu yükleme ve teslim kayıtlarından belirlenir; elle yalnız iptal ya da kapanış seçilebilir.");

        var arac = app.Bul("arac", s.Tam("arac_id")) ?? throw new Hata("Sefer için araç seçin.");
        if (arac.Metin("arac_tipi") == "dorse") throw new Hata(arac.Metin("plaka") + " bir dorse; sefer için motorlu araç seçin, dorse ayrıca seçilir.");
        if (eski == null && arac.Metin("durum") is "bakimda" or "pasif")
            throw new Hata(arac.Metin("plaka") + " " + (arac.Metin("durum") == "bakimda" ? "bakımda" : "pasif") + "; sefere atanamaz.");
        if (eski == null || Degisti(s, eski, "arac_id"))
        {
            // Şoför ve dorse araçtan gelir: boşsa ya da önceki aracın varsayılanı duruyorsa yeni aracınki olur.
            var onceki = eski == null ? null : app.Bul("arac", eski.Tam("arac_id"));
            foreach (var (alan, varsayilan) in new[] { ("sofor_id", "varsayilan_sofor_id"), ("dorse_id", "varsayilan_dorse_id") })
            {
                if (s.Bos(alan) || onceki != null && s.Tam(alan) == onceki.Tam(varsayilan) && !Degisti(s, eski, alan)) s[alan] = arac[varsayilan];
            }
            s["calisma_sekli"] = arac.Metin("sahiplik") == "taseron" ? "taseron" : "ozmal";
            s["taseron_cari_id"] = arac["taseron_cari_id"];
        }
        if (!s.Bos("dorse_id") && app.Bul("arac", s.Tam("dorse_id"))?.Metin("arac_tipi") != "dorse") throw new Hata("Seçilen dorse, dorse tipinde bir araç değil.");
        if (!s.Bos("ikinci_sofor_id") && s.Tam("ikinci_sofor_id") == s.Tam("sofor_id")) throw new Hata("İkinci şoför ana şoförle aynı olamaz.");
        if (s.Bos("cikis_il") || s.Bos("varis_il")) throw new Hata("Seferin çıkış ve varış ilini seçin.");
        if (s.Bos("planlanan_baslangic")) s["planlanan_baslangic"] = ZamanMetin(Simdi);
        if (s.Ondalik("planlanan_km") <= 0 || !Degisti(s, eski, "planlanan_km") && Degisti(s, eski, "cikis_il", "varis_il"))
        {
            var km = MesafeKm(s["cikis_il"], s["varis_il"]);
            s["planlanan_km"] = km > 0 ? km : null;
        }
        if (s["bos_km"] == null && IlBilinir(arac["son_konum_il"]) && IlBilinir(s["cikis_il"])) s["bos_km"] = MesafeKm(arac["son_konum_il"], s["cikis_il"]);
        if (eski == null || Degisti(s, eski, "planlanan_km", "planlanan_baslangic", "baslangic_zamani", "ikinci_sofor_id"))
        {
            var tahmin = Surus(app, s);
            foreach (var a in new[] { "tahmini_surus_saat", "tahmini_varis", "surus_uyarisi" }) s[a] = tahmin[a];
        }
        var motorin = app.SektorAyarOndalik("guncel_motorin", 0);
        if (s.Ondalik("yakit_birim_fiyat") <= 0 && motorin > 0) s["yakit_birim_fiyat"] = motorin;

        if (d == "planlandi" && Evet(app.SektorAyar("evrak_engel", 1)) && (eski == null || Degisti(s, eski, "arac_id", "dorse_id", "sofor_id", "ikinci_sofor_id", "planlanan_baslangic")))
        {
            var adr = eski != null && app.Db.DegerTam("SELECT COUNT(*) FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' AND COALESCE(`adr`, 0) <> 0", s.Id) > 0;
            var engel = EvrakEngelleri(app, s, adr);
            if (engel.Count > 0) throw new Hata(string.Join(" ", engel));
        }
        if (eski != null && Degisti(s, eski, "arac_id", "dorse_id", "sofor_id") && d != "iptal" && SeferYukleri(app, s.Id) is { Count: > 0 } yukler)
        {
            var sorunlar = SeferUygunluk(app, s, yukler);
            if (sorunlar.Count > 0) throw new Hata(string.Join(" ", sorunlar));
        }

        // U-ETDS: bildirimden sonra araç/şoför değişirse güncelleme; yeni referans "bildirildi"; iptal bildirilmişse iptal bildirimi.
        if (eski?.Metin("uetds_durum") == "bildirildi" && Degisti(s, eski, SurucuAlanlari)) s["uetds_durum"] = "guncelleme_gerekli";
        UetdsBildirim(s, eski);
        if (d == "iptal" && ed != "iptal")
        {
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `yuk` WHERE `sefer_id` = ? AND `durum` IN ('teslim_edildi', 'faturalandi')", s.Id) > 0)
                throw new Hata(s.Metin("sefer_no") + ": teslim edilmiş yükü olan sefer iptal edilemez.");
            s["uetds_durum"] = s.Metin("uetds_durum") is "bildirildi" or "guncelleme_gerekli" ? "iptal_gerekli" : "bekliyor";
        }
        if (d == "kapandi" && ed != "kapandi")
        {
            if (ed != "tamamlandi") throw new Hata(s.Metin("sefer_no") + ": sefer tamamlanmadan kapatılamaz; teslim edilmemiş yük var.");
            if (s["bitis_km"] == null) throw new Hata(s.Metin("sefer_no") + ": bitiş km'si girilmeden sefer kapatılamaz.");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `sefer_masraf` WHERE `sefer_id` = ? AND `onay_durumu` = 'bekliyor'", s.Id) > 0)
                throw new Hata(s.Metin("sefer_no") + ": onay bekleyen masrafı olan sefer kapatılamaz; önce masrafları onaylayın ya da reddedin.");
            if (Evet(app.SektorAyar("uetds_kapanis_engeli", 1)) && s.Metin("uetds_durum") != "bildirildi")
                throw new Hata("U-ETDS bildirimi yapılmadan sefer kapatılamaz; referans numarasını girin.");
        }
    }

    /// <summary>Yeni bir U-ETDS referansı: "bildirildi", bildirim zamanı ve son süreden sonra girildiyse geç işareti.</summary>
    static void UetdsBildirim(Kayit s, Kayit? eski)
    {
        if (s.Bos("uetds_ref") || !Degisti(s, eski, "uetds_ref") || s.Metin("uetds_durum") is "iptal_gerekli" or "iptal_edildi") return;
        s["uetds_durum"] = "bildirildi";
        s["uetds_bildirim_zamani"] = ZamanMetin(Simdi);
        s["uetds_gec"] = Zaman(s["uetds_son_zaman"]) is { } son && Simdi > son ? 1 : 0;
    }

    public static void SeferSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        if (s.Metin("durum") == "iptal" && eski?.Metin("durum") != "iptal")
        {
            foreach (var y in app.Db.Satirlar("SELECT `id` FROM `yuk` WHERE `sefer_id` = ? AND `durum` IN ('planlandi', 'yuklendi')", s.Id))
                app.Db.Guncelle("yuk", new Kayit { ["sefer_id"] = null, ["durum"] = "bekliyor" }, y.Id);
        }
        SeferYenile(app, s.Id);
        foreach (var a in new[] { "arac_id", "dorse_id" })
        {
            if (eski != null && eski.Tam(a) != s.Tam(a)) AracDurumYenile(app, eski.Tam(a));
        }
    }

    public static void SeferSilOnce(Kayit s, Uygulama app)
    {
        var no = s.Metin("sefer_no");
        if (s.Metin("durum") is not ("planlandi" or "iptal")) throw new Hata(no + ": yalnız planlanan ya da iptal edilmiş sefer silinebilir.");
        if (s.Metin("uetds_durum") is "bildirildi" or "guncelleme_gerekli" or "iptal_gerekli") throw new Hata(no + ": U-ETDS'ye bildirilmiş sefer silinemez; iptal edin.");
        if (app.Db.DegerTam("SELECT (SELECT COUNT(*) FROM `teslim_kaydi` WHERE `sefer_id` = ?) + (SELECT COUNT(*) FROM `sefer_masraf` WHERE `sefer_id` = ?) + (SELECT COUNT(*) FROM `kasa_hareket` WHERE `sefer_id` = ?)", s.Id, s.Id, s.Id) > 0)
            throw new Hata(no + ": olay, masraf ya da kasa kaydı olan sefer silinemez; iptal edin.");
        foreach (var y in app.Db.Satirlar("SELECT `id`, `durum` FROM `yuk` WHERE `sefer_id` = ?", s.Id))
            app.Db.Guncelle("yuk", new Kayit { ["sefer_id"] = null, ["durum"] = y.Metin("durum") == "planlandi" ? "bekliyor" : y["durum"] }, y.Id);
    }

    /// <summary>Seferin türetilen her şeyini olay, yük ve masraf kayıtlarından yeniden hesaplar (kancasız yazar): yük durumları ve
    /// bekleme ücreti, sefer durumu, başlangıç/bitiş, U-ETDS açılışı, kâr kalemleri, yakıt denetimi, araç durumu ve konumu.</summary>
    public static void SeferYenile(Uygulama app, long seferId)
    {
        var s = app.Bul("sefer", seferId);
        if (s == null) return;
        var olaylar = app.Db.Satirlar("SELECT * FROM `teslim_kaydi` WHERE `sefer_id` = ? ORDER BY `olay_zamani`, `id`", seferId);
        var yukler = SeferYukleri(app, seferId);
        var arac = app.Bul("arac", s.Tam("arac_id"));
        var yukleme = olaylar.FirstOrDefault(o => o.Metin("olay_turu") == "yukleme");
        string d = s.Metin("durum");
        var deg = new Kayit();
        if (d is not ("iptal" or "kapandi"))
        {
            foreach (var y in yukler) YukOlaylariniYaz(app, y, olaylar, yukler.Count == 1, false);
            string yeni = yukleme == null ? "planlandi"
                : yukler.Count > 0 && yukler.All(y => y.Metin("durum") is "teslim_edildi" or "faturalandi") ? "tamamlandi" : "yolda";
            if (yukleme == null)
            {
                deg["baslangic_zamani"] = null;
                deg["baslangic_km"] = null;
                if (s.Metin("uetds_durum") is "eksik_bilgi" or "hazir")
                {
                    deg["uetds_durum"] = "bekliyor";
                    deg["uetds_son_zaman"] = null;
                }
            }
            else
            {
                if (s.Bos("baslangic_zamani")) deg["baslangic_zamani"] = yukleme["olay_zamani"];
                if (s["baslangic_km"] == null) deg["baslangic_km"] = yukleme["km_sayac"] ?? arac?["km_sayac"];
                if (yeni == "tamamlandi")
                {
                    if (s.Bos("bitis_zamani")) deg["bitis_zamani"] = olaylar.LastOrDefault(o => o.Metin("olay_turu") is "teslim" or "kismi_teslim")?["olay_zamani"];
                    var km = olaylar.Where(o => o.Metin("olay_turu") != "yukleme" && o["km_sayac"] != null).Select(o => o.Tam("km_sayac")).DefaultIfEmpty(0).Max();
                    long bas = deg.Var("baslangic_km") ? Cevir.Tam(deg["baslangic_km"]) : s.Tam("baslangic_km");
                    if (s["bitis_km"] == null && km > 0 && km >= bas) deg["bitis_km"] = km;
                }
                else if (d == "tamamlandi")
                {
                    deg["bitis_zamani"] = null;
                    deg["bitis_km"] = null;
                }
            }
            if (yeni != d) deg["durum"] = d = yeni;
            bool basladi = deg.Var("baslangic_zamani") && !Ayni(deg["baslangic_zamani"], s["baslangic_zamani"]);
            s.Birlestir(deg);
            if (basladi)
            {
                var tahmin = Surus(app, s);
                foreach (var a in new[] { "tahmini_surus_saat", "tahmini_varis", "surus_uyarisi" }) deg[a] = s[a] = tahmin[a];
            }
        }
        // U-ETDS bildirimi ilk yüklemede açılır: son süre = yükleme + ayardaki saat; eksik bilgi yoksa "bildirime hazır".
        if (yukleme != null && d != "iptal")
        {
            if (s.Bos("uetds_son_zaman") && Zaman(yukleme["olay_zamani"]) is { } t0)
                deg["uetds_son_zaman"] = s["uetds_son_zaman"] = ZamanMetin(t0.AddHours((double)app.SektorAyarOndalik("uetds_bildirim_saat", 4)));
            if (s.Metin("uetds_durum") is "" or "bekliyor" or "eksik_bilgi" or "hazir")
                deg["uetds_durum"] = UetdsEksikler(app, s, yukler).Count > 0 ? "eksik_bilgi" : "hazir";
        }
        KarHesapla(app, s, yukler, arac, deg);
        app.Db.Guncelle("sefer", deg, seferId);
        s.Birlestir(deg);
        if (d is "tamamlandi" or "kapandi")
        {
            YakitDenetimi(app, s, arac);
            AracBitis(app, s);
        }
        AracDurumYenile(app, s.Tam("arac_id"));
        AracDurumYenile(app, s.Tam("dorse_id"));
    }

    /// <summary>Yükün teslim durumu ve zamanı (olaylardan) ile bekleme ücreti. Faturalanmış yüke dokunulmaz; bekleme olayı
    /// olmayan yükte elle girilen bekleme ücreti korunur (zorla: olay silindiğinde yeniden hesaplanır).</summary>
    static void YukOlaylariniYaz(Uygulama app, Kayit y, List<Kayit> olaylar, bool tekYuk, bool zorla)
    {
        string d = y.Metin("durum");
        if (d == "faturalandi") return;
        var kendi = olaylar.Where(o => o.Tam("yuk_id") == y.Id || tekYuk && o.Bos("yuk_id")).ToList();
        var teslim = olaylar.LastOrDefault(o => o.Tam("yuk_id") == y.Id && o.Metin("olay_turu") is "teslim" or "kismi_teslim");
        bool yuklendi = olaylar.Any(o => o.Metin("olay_turu") == "yukleme" && (o.Bos("yuk_id") || o.Tam("yuk_id") == y.Id));
        var deg = new Kayit();
        string yeni = teslim != null ? "teslim_edildi" : d is "teslim_edildi" or "yuklendi" ? (yuklendi ? "yuklendi" : "planlandi") : d;
        if (yeni != d) deg["durum"] = yeni;
        if (teslim != null && !Ayni(teslim["olay_zamani"], y["teslim_zamani"])) deg["teslim_zamani"] = teslim["olay_zamani"];
        if (teslim == null && !y.Bos("teslim_zamani")) deg["teslim_zamani"] = null;
        if (zorla || kendi.Any(o => o.Metin("olay_turu") is "bekleme_basladi" or "bekleme_bitti"))
        {
            var ucret = BeklemeUcreti(app, y, kendi);
            if (!Ayni(ucret, y.Ondalik("bekleme_ucreti"))) deg["bekleme_ucreti"] = ucret;
        }
        if (!deg.Any()) return;
        app.Db.Guncelle("yuk", deg, y.Id);
        y.Birlestir(deg);
    }

    /// <summary>Başladı-bitti çiftlerinin toplam süresinden ücretsiz süre düşülür, her başlayan gün için günlük ücret
    /// (tarifede tanımlıysa tarifeninki, yoksa ayarlar).</summary>
    static decimal BeklemeUcreti(Uygulama app, Kayit y, IEnumerable<Kayit> olaylar)
    {
        decimal saat = 0;
        DateTime? bas = null;
        foreach (var o in olaylar.OrderBy(o => Zaman(o["olay_zamani"]) ?? DateTime.MinValue))
        {
            var t = Zaman(o["olay_zamani"]);
            if (o.Metin("olay_turu") == "bekleme_basladi") bas ??= t;
            else if (o.Metin("olay_turu") == "bekleme_bitti" && bas is { } b && t is { } bt)
            {
                saat += (decimal)(bt - b).TotalHours;
                bas = null;
            }
        }
        var tarife = y.Bos("navlun_tarife_id") ? null : app.Bul("navlun_tarife", y.Tam("navlun_tarife_id"));
        decimal ucretsiz = Pozitif(tarife?.Ondalik("ucretsiz_bekleme_saat") ?? 0, app.SektorAyarOndalik("ucretsiz_bekleme_saat", 24));
        decimal gunluk = Pozitif(tarife?.Ondalik("bekleme_ucreti_gunluk") ?? 0, app.SektorAyarOndalik("bekleme_ucreti_gunluk", 3000));
        return saat <= ucretsiz ? 0 : Math.Ceiling((saat - ucretsiz) / 24) * gunluk;
    }

    /// <summary>Sefer kârı: gelir − KDV'siz yakıt (fiş yoksa hedef tüketimle tahmin) − KDV'siz diğer masraflar − km × km başı sabit maliyet
    /// − şoför primi − harcırah − taşeron navlunu. Km = (gerçek km ya da planlanan) + boş km. Taşeron seferde araç giderleri firmaya ait
    /// değildir; iptal seferde yalnız gerçekleşen masraflar kalır.</summary>
    static void KarHesapla(Uygulama app, Kayit s, List<Kayit> yukler, Kayit? arac, Kayit deg)
    {
        decimal gelir = yukler.Sum(y => y.Ondalik("navlun_tutari") + y.Ondalik("ek_ucret") + y.Ondalik("bekleme_ucreti"));
        decimal? gercek = s["bitis_km"] != null && s["baslangic_km"] != null && s.Tam("bitis_km") >= s.Tam("baslangic_km") ? s.Tam("bitis_km") - s.Tam("baslangic_km") : null;
        decimal km = (gercek > 0 ? gercek.Value : s.Ondalik("planlanan_km")) + s.Ondalik("bos_km");
        bool taseron = s.Metin("calisma_sekli") == "taseron", tahminsiz = taseron || s.Metin("durum") == "iptal";
        var masraflar = app.Db.Satirlar("SELECT * FROM `sefer_masraf` WHERE `sefer_id` = ? AND COALESCE(`onay_durumu`, '') <> 'reddedildi'", s.Id);
        decimal yakit = masraflar.Where(m => m.Metin("masraf_turu") == "yakit").Sum(KdvHaric);
        decimal diger = masraflar.Where(m => m.Metin("masraf_turu") != "yakit").Sum(KdvHaric);
        bool tahmini = false;
        if (!tahminsiz && arac != null && !masraflar.Any(m => m.Metin("masraf_turu") == "yakit"))
        {
            // Motorin fiyatı pompa fiyatıdır (KDV dahil); gider KDV'siz yazılır.
            var fiyat = Pozitif(s.Ondalik("yakit_birim_fiyat"), app.SektorAyarOndalik("guncel_motorin", 0));
            yakit = Yuvarla(km * arac.Ondalik("hedef_tuketim_l100") / 100 * fiyat / (1 + Cevir.Ondalik(app.SektorAyar("kdv_orani", 20)) / 100));
            tahmini = yakit > 0;
        }
        decimal sabit = tahminsiz || arac == null ? 0 : Yuvarla(km * arac.Ondalik("km_basi_sabit_maliyet"));
        decimal prim = 0, harcirah = 0;
        if (!tahminsiz)
        {
            var bas = Zaman(s["baslangic_zamani"]) ?? Zaman(s["planlanan_baslangic"]);
            var bit = Zaman(s["bitis_zamani"]) ?? Zaman(s["tahmini_varis"]);
            decimal gun = bas is { } b && bit is { } e && e > b ? Math.Max(1, Math.Ceiling((decimal)(e - b).TotalHours / 24)) : 1;
            foreach (var alan in new[] { "sofor_id", "ikinci_sofor_id" })
            {
                if (s.Bos(alan) || app.Bul("sofor", s.Tam(alan)) is not { } so) continue;
                prim += so.Metin("prim_tipi") switch
                {
                    "sefer_basi" => so.Ondalik("prim_degeri"),
                    "km_basi" => so.Ondalik("prim_degeri") * km,
                    "navlun_yuzde" => gelir * so.Ondalik("prim_degeri") / 100,
                    _ => 0,
                };
                harcirah += so.Ondalik("gunluk_harcirah") * gun;
            }
        }
        prim = Yuvarla(prim);
        harcirah = Yuvarla(harcirah);
        decimal net = gelir - yakit - diger - sabit - prim - harcirah - (taseron ? s.Ondalik("taseron_navlun") : 0);
        deg["toplam_gelir"] = gelir;
        deg["gercek_km"] = gercek;
        deg["yakit_gideri"] = yakit;
        deg["yakit_tahmini"] = tahmini ? 1 : 0;
        deg["diger_masraf"] = diger;
        deg["sabit_maliyet_payi"] = sabit;
        deg["sofor_primi"] = prim;
        deg["harcirah"] = harcirah;
        deg["net_kar"] = net;
        deg["kar_marji"] = gelir > 0 ? Yuvarla(net / gelir * 100) : 0;
        deg["km_basi_kar"] = km > 0 ? Yuvarla(net / km) : 0;
    }

    /// <summary>Biten seferde yakıt fişlerinin litresi hedef tüketimi (gerçek km, sayaçtan) %20'den fazla aşıyorsa fişler şüpheli işaretlenir.</summary>
    static void YakitDenetimi(Uygulama app, Kayit s, Kayit? arac)
    {
        decimal km = s.Ondalik("gercek_km"), hedef = arac?.Ondalik("hedef_tuketim_l100") ?? 0;
        if (km <= 0 || hedef <= 0) return;
        var fisler = app.Db.Satirlar("SELECT * FROM `sefer_masraf` WHERE `sefer_id` = ? AND `masraf_turu` = 'yakit' AND COALESCE(`onay_durumu`, '') <> 'reddedildi'", s.Id);
        if (fisler.Sum(m => m.Ondalik("litre")) <= km * hedef / 100 * 1.2m) return;
        foreach (var m in fisler.Where(m => !Evet(m["supheli"]))) app.Db.Guncelle("sefer_masraf", new Kayit { ["supheli"] = 1 }, m.Id);
    }

    // ---------------- U-ETDS ----------------

    static bool Haneli(string s, int min, int max) => s.Length >= min && s.Length <= max && s.All(char.IsAsciiDigit);

    /// <summary>U-ETDS bildirimi için eksik ya da hatalı bilgiler: araç ve dorse plakası, şoförlerin TCKN'si, her yükün gönderici,
    /// alıcı, il/ilçe, zaman, cins, HS kodu, ağırlık ve ADR'de UN numarası.</summary>
    public static List<UetdsEksik> UetdsEksikler(Uygulama app, Kayit sefer, IReadOnlyList<Kayit> yukler)
    {
        var l = new List<UetdsEksik>();
        var (arac, dorse, _) = Tasiyan(app, sefer);
        if (arac == null || arac.Bos("plaka")) l.Add(new("sefer", sefer.Id, "Araç seçilmemiş."));
        else if (arac.Metin("arac_tipi") == "cekici" && dorse == null) l.Add(new("sefer", sefer.Id, "Dorse plakası eksik."));
        if (sefer.Bos("sofor_id")) l.Add(new("sefer", sefer.Id, "Şoför atanmamış."));
        foreach (var alan in new[] { "sofor_id", "ikinci_sofor_id" })
        {
            if (!sefer.Bos(alan) && app.Bul("sofor", sefer.Tam(alan)) is { } so && !Haneli(so.Metin("tckn"), 11, 11))
                l.Add(new("sofor", so.Id, $"Şoför TCKN eksik ya da hatalı ({so.Metin("ad_soyad")})."));
        }
        var aktif = yukler.Where(y => y.Metin("durum") != "iptal").ToList();
        if (aktif.Count == 0) l.Add(new("sefer", sefer.Id, "Sefere bağlı yük yok."));
        foreach (var y in aktif)
        {
            var eksik = new List<string>();
            void Ekle(bool tamam, string ad)
            {
                if (!tamam) eksik.Add(ad);
            }
            Ekle(!y.Bos("gonderici_unvan"), "gönderici unvanı");
            Ekle(Haneli(y.Metin("gonderici_vkn"), 10, 11), "gönderici VKN/TCKN");
            Ekle(!y.Bos("alici_unvan"), "alıcı unvanı");
            Ekle(Haneli(y.Metin("alici_vkn"), 10, 11), "alıcı VKN/TCKN");
            Ekle(IlBilinir(y["yukleme_il"]) && !y.Bos("yukleme_ilce"), "yükleme il/ilçesi");
            Ekle(IlBilinir(y["bosaltma_il"]) && !y.Bos("bosaltma_ilce"), "boşaltma il/ilçesi");
            Ekle(Zaman(y["yukleme_zamani"]) != null, "yükleme zamanı");
            Ekle(!y.Bos("yuk_cinsi"), "yük cinsi");
            Ekle(Haneli(y.Metin("hs_kodu"), 4, 12), "HS kodu");
            Ekle(y.Ondalik("agirlik_kg") > 0, "ağırlık");
            Ekle(!Evet(y["adr"]) || Haneli(y.Metin("un_no"), 4, 4), "UN numarası");
            if (eksik.Count > 0) l.Add(new("yuk", y.Id, $"{y.Metin("yuk_no")}: {string.Join(", ", eksik)} eksik."));
        }
        return l;
    }

    // ---------------- Teslim kaydı (olaylar) ----------------

    public static void OlayOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        if (eski == null && o.Bos("kayit_no")) o["kayit_no"] = YeniNo(app, "teslim_kaydi", "kayit_no", "TK", 6);
        var y = o.Bos("yuk_id") ? null : app.Bul("yuk", o.Tam("yuk_id")) ?? throw new Hata("Yük bulunamadı.");
        if (o.Bos("sefer_id") && y != null) o["sefer_id"] = y["sefer_id"];
        var s = app.Bul("sefer", o.Tam("sefer_id")) ?? throw new Hata("Olayın seferini seçin.");
        if (y != null && y.Tam("sefer_id") != s.Id) throw new Hata(y.Metin("yuk_no") + " bu sefere bağlı değil.");
        string tur = o.Metin("olay_turu"), d = s.Metin("durum");
        if (!OlayTurleri.ContainsKey(tur)) throw new Hata("Olay türünü seçin.");
        if (d is "kapandi" or "iptal") throw new Hata(s.Metin("sefer_no") + ": kapanmış ya da iptal edilmiş sefere olay girilemez.");
        if (o.Bos("olay_zamani")) o["olay_zamani"] = ZamanMetin(Simdi);
        if (o.Bos("sofor_id")) o["sofor_id"] = s["sofor_id"];
        if (o.Bos("kaynak")) o["kaynak"] = "elle";
        bool ayniOlay = eski != null && eski.Metin("olay_turu") == tur && eski.Tam("yuk_id") == o.Tam("yuk_id");
        if (tur == "yukleme" && !ayniOlay && d == "tamamlandi") throw new Hata(s.Metin("sefer_no") + ": tamamlanmış sefere yükleme girilemez.");
        if (tur is "teslim" or "kismi_teslim")
        {
            if (y == null) throw new Hata("Teslim edilen yükü seçin.");
            if (!ayniOlay && d != "yolda") throw new Hata(s.Metin("sefer_no") + ": teslim için sefer yolda olmalı; önce yükleme kaydını girin.");
            if (!ayniOlay && y.Metin("durum") is "teslim_edildi" or "faturalandi") throw new Hata(y.Metin("yuk_no") + ": bu yük zaten teslim edilmiş.");
            if (o.Bos("teslim_alan_ad") && o.Bos("imza")) throw new Hata("Teslim alan adı ya da imzası girilmeli.");
            if (o["teslim_miktar"] == null) o["teslim_miktar"] = y["agirlik_kg"];
            if (tur == "kismi_teslim") o["eksik_hasar"] = 1;
        }
        else if (tur is "bekleme_basladi" or "bekleme_bitti" && d == "planlandi")
            throw new Hata(s.Metin("sefer_no") + ": sefer henüz yola çıkmadı; önce yükleme kaydını girin.");
        if (tur != "yukleme" && o["km_sayac"] != null && s["baslangic_km"] != null && o.Tam("km_sayac") < s.Tam("baslangic_km"))
            throw new Hata("Km sayacı başlangıç km'sinden (" + Tr.SayiBicim(s["baslangic_km"], 0) + ") küçük olamaz.");
        if (tur == "bekleme_bitti" && !BeklemeAcik(app, o)) throw new Hata("Önce \"Bekleme başladı\" kaydı girilmeli.");
        // KVKK: konum izni olmayan şoförün konumu saklanmaz.
        if (!o.Bos("sofor_id") && app.Bul("sofor", o.Tam("sofor_id")) is { } so && so["kvkk_konum_onay"] != null && !Evet(so["kvkk_konum_onay"]))
        {
            o["enlem"] = null;
            o["boylam"] = null;
        }
    }

    static bool BeklemeAcik(Uygulama app, Kayit o)
    {
        var t = Zaman(o["olay_zamani"]);
        bool acik = false;
        foreach (var e in app.Db.Satirlar("SELECT * FROM `teslim_kaydi` WHERE `sefer_id` = ? AND COALESCE(`yuk_id`, 0) = ? AND `id` <> ? AND `olay_turu` IN ('bekleme_basladi', 'bekleme_bitti') ORDER BY `olay_zamani`, `id`",
                     o.Tam("sefer_id"), o.Tam("yuk_id"), o.Id))
        {
            if (Zaman(e["olay_zamani"]) <= t) acik = e.Metin("olay_turu") == "bekleme_basladi";
        }
        return acik;
    }

    public static void OlaySonra(Kayit o, Kayit? eski, Uygulama app)
    {
        long sid = o.Tam("sefer_id");
        if (o.Metin("olay_turu") == "yukleme")
        {
            foreach (var y in SeferYukleri(app, sid).Where(y => y.Metin("durum") == "planlandi" && (o.Bos("yuk_id") || y.Id == o.Tam("yuk_id"))))
                app.Db.Guncelle("yuk", new Kayit { ["durum"] = "yuklendi" }, y.Id);
        }
        SeferYenile(app, sid);
        if (eski != null && eski.Tam("sefer_id") != sid) SeferYenile(app, eski.Tam("sefer_id"));
    }

    public static void OlaySilOnce(Kayit o, Uygulama app)
    {
        var s = app.Bul("sefer", o.Tam("sefer_id"));
        if (s?.Metin("durum") == "kapandi") throw new Hata(s.Metin("sefer_no") + ": kapanmış seferin olay kaydı silinemez.");
        if (o.Metin("olay_turu") is "teslim" or "kismi_teslim" or "bekleme_basladi" or "bekleme_bitti" && !o.Bos("yuk_id")
            && app.Bul("yuk", o.Tam("yuk_id"))?.Metin("durum") == "faturalandi")
            throw new Hata("Faturalanmış yükün teslim ve bekleme kayıtları silinemez.");
    }

    /// <summary>Silinen olayın etkisi geri alınır: teslim silinirse yük yeniden yolda, son yükleme silinirse sefer planlanana döner.</summary>
    public static void OlaySilSonra(Kayit o, Uygulama app)
    {
        long sid = o.Tam("sefer_id");
        if (o.Metin("olay_turu") is "bekleme_basladi" or "bekleme_bitti")
        {
            var olaylar = app.Db.Satirlar("SELECT * FROM `teslim_kaydi` WHERE `sefer_id` = ? ORDER BY `olay_zamani`, `id`", sid);
            var yukler = SeferYukleri(app, sid);
            foreach (var y in yukler.Where(y => o.Bos("yuk_id") ? yukler.Count == 1 : y.Id == o.Tam("yuk_id")))
                YukOlaylariniYaz(app, y, olaylar, yukler.Count == 1, true);
        }
        SeferYenile(app, sid);
    }

    // ---------------- Sefer masrafı ----------------

    public static void MasrafOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        if (m.Bos("sefer_id") && m.Bos("arac_id")) throw new Hata("Masrafın seferini ya da aracını seçin.");
        if (!m.Bos("sefer_id"))
        {
            var s = app.Bul("sefer", m.Tam("sefer_id")) ?? throw new Hata("Sefer bulunamadı.");
            if (s.Metin("durum") is "kapandi" or "iptal" && (eski == null || Degisti(m, eski, "sefer_id", "tutar_kdv_dahil", "kdv_orani", "masraf_turu", "onay_durumu", "litre")))
                throw new Hata(s.Metin("sefer_no") + ": kapanmış ya da iptal edilmiş sefere masraf girilemez.");
            if (m.Bos("arac_id")) m["arac_id"] = s["arac_id"];
            if (m.Bos("sofor_id")) m["sofor_id"] = s["sofor_id"];
        }
        if (m.Bos("islem_zamani")) m["islem_zamani"] = ZamanMetin(Simdi);
        if (m.Bos("masraf_turu")) m["masraf_turu"] = "diger";
        if (m.Ondalik("tutar_kdv_dahil") <= 0) throw new Hata("Masraf tutarını girin.");
        if (m["kdv_orani"] == null) m["kdv_orani"] = Cevir.Ondalik(app.SektorAyar("kdv_orani", 20));
        if (m.Ondalik("kdv_orani") is < 0 or > 100) throw new Hata("KDV oranı 0 ile 100 arasında olmalı.");
        if (m.Bos("onay_durumu")) m["onay_durumu"] = "onaylandi";
        if (m.Bos("kaynak")) m["kaynak"] = "elle";
        if (Supheli(app, m)) m["supheli"] = 1;
    }

    /// <summary>Depodan fazla litre, litre fiyatı güncel motorinden %20'den çok sapan yakıt ya da aynı fiş no ve tutarla ikinci kayıt.</summary>
    static bool Supheli(Uygulama app, Kayit m)
    {
        decimal litre = m.Ondalik("litre"), tutar = m.Ondalik("tutar_kdv_dahil");
        if (m.Metin("masraf_turu") == "yakit" && litre > 0)
        {
            var depo = m.Bos("arac_id") ? 0 : app.Bul("arac", m.Tam("arac_id"))?.Ondalik("depo_litre") ?? 0;
            var motorin = app.SektorAyarOndalik("guncel_motorin", 0);
            if (depo > 0 && litre > depo || motorin > 0 && Math.Abs(tutar / litre - motorin) / motorin > 0.2m) return true;
        }
        return !m.Bos("fis_no") && app.Db.DegerTam("SELECT COUNT(*) FROM `sefer_masraf` WHERE `fis_no` = ? AND `tutar_kdv_dahil` = ? AND `id` <> ?", m.Metin("fis_no"), tutar, m.Id) > 0;
    }

    public static void MasrafSonra(Kayit m, Kayit? eski, Uygulama app)
    {
        foreach (var sid in new[] { m.Tam("sefer_id"), eski?.Tam("sefer_id") ?? 0 }.Where(x => x != 0).Distinct()) SeferYenile(app, sid);
    }

    public static void MasrafSilOnce(Kayit m, Uygulama app)
    {
        if (!m.Bos("sefer_id") && app.Bul("sefer", m.Tam("sefer_id")) is { } s && s.Metin("durum") == "kapandi")
            throw new Hata(s.Metin("sefer_no") + ": kapanmış seferin masrafı silinemez.");
    }

    // ---------------- Fatura ----------------

    public static void FaturaOnce(Kayit f, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        string ed = eski?.Metin("durum") ?? "";
        if (f.Bos("durum")) f["durum"] = "taslak";
        string d = f.Metin("durum"), no = f.Metin("fatura_no");
        if (d is not ("taslak" or "kesildi" or "iptal")) throw new Hata("Fatura durumu taslak, kesildi ya da iptal olmalı.");
        bool icerik = kalemler != null || Degisti(f, eski, "cari_id", "fatura_tarihi");
        if (ed == "iptal" && (d != "iptal" || icerik)) throw new Hata(no + ": iptal edilmiş fatura değiştirilemez.");
        if (ed == "kesildi" && d == "taslak") throw new Hata(no + ": kesilmiş fatura taslağa alınamaz; iptal edin.");
        if (ed == "kesildi" && icerik) throw new Hata(no + ": kesilmiş fatura değiştirilemez; iptal edin.");
        if (d == "iptal" && ed != "iptal" && FaturaTahsil(app, f.Id) > 0) throw new Hata(no + ": tahsilatı olan fatura iptal edilemez; önce tahsilatı silin.");
        var cari = app.Bul("cari", f.Tam("cari_id")) ?? throw new Hata("Faturanın carisini seçin.");
        if (f.Bos("fatura_tarihi")) f["fatura_tarihi"] = GunMetin(Saat.Bugun);
        var tarih = Zaman(f["fatura_tarihi"]) ?? throw new Hata("Fatura tarihi geçersiz.");
        if (eski == null && f.Bos("fatura_no")) f["fatura_no"] = YeniNo(app, "fatura", "fatura_no", "FT");
        if (f.Bos("entegrator_durumu")) f["entegrator_durumu"] = "bekliyor";
        if (f.Bos("tevkifat")) f["tevkifat"] = "otomatik";
        if (f.Bos("senaryo")) f["senaryo"] = "ticari";
        if (f.Bos("belge_tipi")) f["belge_tipi"] = Evet(cari["efatura_mukellefi"]) ? "e_fatura" : "e_arsiv";
        if (f.Bos("vade_tarihi") || eski != null && Degisti(f, eski, "fatura_tarihi", "cari_id")) f["vade_tarihi"] = GunMetin(tarih.AddDays(cari.Tam("vade_gun")));

        var liste = kalemler ?? (eski == null ? new List<Kayit>() : app.Kalemler("fatura", f.Id));
        if (liste.Count == 0 && d != "iptal") throw new Hata("Faturaya en az bir kalem girin.");
        decimal ara = 0, kdv = 0;
        foreach (var k in liste)
        {
            if (k["miktar"] == null) k["miktar"] = 1;
            if (k["kdv_orani"] == null) k["kdv_orani"] = Cevir.Ondalik(app.SektorAyar("kdv_orani", 20));
            k["tutar"] = Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat"));
            k["kdv_tutar"] = Yuvarla(k.Ondalik("tutar") * k.Ondalik("kdv_orani") / 100);
            ara += k.Ondalik("tutar");
            kdv += k.Ondalik("kdv_tutar");
        }
        if (d != "iptal") FaturaYukleri(app, f, liste);
        // Tevkifat (2/10): carisi tevkifatlı ve KDV dahil toplamı alt sınıra ulaşan faturada KDV'nin payı alıcıca ödenir.
        decimal toplam = ara + kdv;
        bool tevkifat = f.Metin("tevkifat") != "yok" && Evet(cari["tevkifat_uygula"]) && toplam >= app.SektorAyarOndalik("tevkifat_alt_sinir", 12000);
        long pay = tevkifat ? app.SektorAyarTam("tevkifat_pay", 2) : 0;
        decimal tevkif = Yuvarla(kdv * pay / 10), odenecek = toplam - tevkif;
        f["kdv_tutari"] = kdv;
        f["tevkifat_pay"] = pay;
        f["tevkif_edilen_kdv"] = tevkif;
        f["odenecek_tutar"] = odenecek;
        f["kalan"] = d == "iptal" ? 0 : d == "taslak" ? odenecek : odenecek - FaturaTahsil(app, f.Id);
    }

    /// <summary>Kalemlerdeki her yük: başka faturada olmamalı, aynı cariye ait, iptal edilmemiş ve teslim edilmiş olmalı.</summary>
    static void FaturaYukleri(Uygulama app, Kayit f, List<Kayit> kalemler)
    {
        foreach (var id in kalemler.Select(k => k.Tam("yuk_id")).Where(id => id != 0).Distinct())
        {
            var y = app.Bul("yuk", id) ?? throw new Hata("Fatura kalemindeki yük bulunamadı.");
            string no = y.Metin("yuk_no");
            long fid = y.Tam("fatura_id");
            if ((fid != 0 || y.Metin("durum") == "faturalandi") && fid != f.Id)
                throw new Hata($"{no}: yük zaten faturalanmış ({(fid != 0 ? app.Bul("fatura", fid)?.Metin("fatura_no") : null) ?? "başka fatura"}).");
            if (y.Tam("cari_id") != f.Tam("cari_id")) throw new Hata(no + ": yük başka bir cariye ait.");
            if (y.Metin("durum") == "iptal") throw new Hata(no + ": iptal edilmiş yük faturalanamaz.");
            if (y.Metin("durum") is not ("teslim_edildi" or "faturalandi")) throw new Hata(no + ": teslim edilmemiş yük faturalanamaz.");
        }
    }

    /// <summary>Faturadaki yükler "faturalandı" olur (taslak da kilitler); faturadan çıkan ya da iptal edilen faturanın yükleri serbest kalır.</summary>
    public static void FaturaSonra(Kayit f, Kayit? eski, Uygulama app)
    {
        bool iptal = f.Metin("durum") == "iptal";
        var idler = app.Kalemler("fatura", f.Id).Select(k => k.Tam("yuk_id")).Where(id => id != 0).ToHashSet();
        if (!iptal)
        {
            foreach (var id in idler) app.Db.Guncelle("yuk", new Kayit { ["fatura_id"] = f.Id, ["durum"] = "faturalandi" }, id);
        }
        foreach (var y in app.Db.Satirlar("SELECT `id` FROM `yuk` WHERE `fatura_id` = ?", f.Id).Where(y => iptal || !idler.Contains(y.Id)))
            app.Db.Guncelle("yuk", new Kayit { ["fatura_id"] = null, ["durum"] = "teslim_edildi" }, y.Id);
        CariFaturaYenile(app, f.Tam("cari_id"));
        if (eski != null && eski.Tam("cari_id") != f.Tam("cari_id")) CariFaturaYenile(app, eski.Tam("cari_id"));
    }

    public static void FaturaSilOnce(Kayit f, Uygulama app)
    {
        if (f.Metin("durum") == "kesildi") throw new Hata(f.Metin("fatura_no") + ": kesilmiş fatura silinemez; iptal edin.");
        if (FaturaTahsil(app, f.Id) > 0) throw new Hata(f.Metin("fatura_no") + ": tahsilatı olan fatura silinemez.");
        foreach (var y in app.Db.Satirlar("SELECT `id` FROM `yuk` WHERE `fatura_id` = ?", f.Id))
            app.Db.Guncelle("yuk", new Kayit { ["fatura_id"] = null, ["durum"] = "teslim_edildi" }, y.Id);
    }

    public static decimal FaturaTahsil(Uygulama app, long faturaId) => faturaId == 0 ? 0
        : Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `fatura_id` = ? AND `hareket_tipi` = 'tahsilat'", faturaId));

    /// <summary>Carinin faturalarında saklı kalan: taslakta ödenecek tutar, kesilmişte açık fatura listesindeki kalan (bağlı tahsilat
    /// kendi faturasından, bağsız tahsilat vadesi en eski faturadan düşülmüş), iptalde 0.</summary>
    static void CariFaturaYenile(Uygulama app, long cariId)
    {
        if (cariId == 0) return;
        var acik = CariAcikFaturalar(app, cariId).ToDictionary(a => a.Id, a => a.Kalan);
        foreach (var f in app.Db.Satirlar("SELECT `id`, `durum`, `odenecek_tutar`, `kalan` FROM `fatura` WHERE `cari_id` = ?", cariId))
        {
            decimal kalan = f.Metin("durum") switch { "iptal" => 0, "taslak" => f.Ondalik("odenecek_tutar"), _ => acik.GetValueOrDefault(f.Id) };
            if (f["kalan"] == null || !Ayni(kalan, f["kalan"])) app.Db.Guncelle("fatura", new Kayit { ["kalan"] = kalan }, f.Id);
        }
    }

    // ---------------- Kasa ----------------

    public static void KasaOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        if (h.Bos("hareket_tipi") && !h.Bos("fatura_id")) h["hareket_tipi"] = "tahsilat";
        var tip = h.Metin("hareket_tipi");
        if (!KasaTipleriListesi.Contains(tip)) throw new Hata("Hareket tipini seçin.");
        if (h.Bos("tarih")) h["tarih"] = GunMetin(Saat.Bugun);
        if (h.Ondalik("tutar") <= 0) throw new Hata("Tutarı girin.");
        if (tip == "tahsilat" && !h.Bos("fatura_id"))
        {
            var f = app.Bul("fatura", h.Tam("fatura_id")) ?? throw new Hata("Fatura bulunamadı.");
            if (f.Metin("durum") != "kesildi") throw new Hata(f.Metin("fatura_no") + ": yalnız kesilmiş faturaya tahsilat girilir.");
            if (h.Bos("cari_id")) h["cari_id"] = f["cari_id"];
            if (h.Tam("cari_id") != f.Tam("cari_id")) throw new Hata(f.Metin("fatura_no") + " başka bir cariye ait.");
            var onceki = eski != null && eski.Metin("hareket_tipi") == "tahsilat" && eski.Tam("fatura_id") == f.Id ? eski.Ondalik("tutar") : 0;
            var kalan = f.Ondalik("odenecek_tutar") - FaturaTahsil(app, f.Id) + onceki;
            if (h.Ondalik("tutar") > kalan + 0.005m) throw new Hata($"{f.Metin("fatura_no")}: tahsilat faturanın kalanını ({Tr.ParaBicim(kalan, "₺")}) aşıyor.");
        }
        if (tip is "tahsilat" or "odeme" && h.Bos("cari_id")) throw new Hata("Carisini seçin.");
        if (tip is "sofor_avans" or "sofor_iade")
        {
            if (h.Bos("sofor_id") && !h.Bos("sefer_id")) h["sofor_id"] = app.Bul("sefer", h.Tam("sefer_id"))?["sofor_id"];
            if (h.Bos("sofor_id")) throw new Hata("Avansın şoförünü seçin.");
        }
        h["giris"] = tip is "tahsilat" or "sofor_iade" ? h.Ondalik("tutar") : 0;
    }

    public static void KasaSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        var cariler = new[] { h, eski }.Where(k => k?.Metin("hareket_tipi") == "tahsilat").Select(k => k!.Tam("cari_id")).Distinct();
        foreach (var c in cariler) CariFaturaYenile(app, c);
    }

    public static void KasaSilSonra(Kayit h, Uygulama app)
    {
        if (h.Metin("hareket_tipi") == "tahsilat") CariFaturaYenile(app, h.Tam("cari_id"));
    }

    /// <summary>Alacak (+) / borç (−): kesilen faturalar − tahsilat + ödeme − taşeron navlunları − veresiye alınan masraflar.</summary>
    public static decimal CariBakiye(Uygulama app, long cariId) => Yuvarla(app.Db.DegerOndalik(
        "SELECT COALESCE((SELECT SUM(`odenecek_tutar`) FROM `fatura` WHERE `cari_id` = ? AND `durum` = 'kesildi'), 0)" +
        " - COALESCE((SELECT SUM(CASE `hareket_tipi` WHEN 'tahsilat' THEN `tutar` WHEN 'odeme' THEN -`tutar` ELSE 0 END) FROM `kasa_hareket` WHERE `cari_id` = ?), 0)" +
        " - COALESCE((SELECT SUM(`taseron_navlun`) FROM `sefer` WHERE `taseron_cari_id` = ? AND `calisma_sekli` = 'taseron' AND `durum` IN ('tamamlandi', 'kapandi')), 0)" +
        " - COALESCE((SELECT SUM(`tutar_kdv_dahil`) FROM `sefer_masraf` WHERE `tedarikci_id` = ? AND `odeme_sekli` = 'cari_veresiye' AND COALESCE(`onay_durumu`, '') <> 'reddedildi'), 0)",
        cariId, cariId, cariId, cariId));

    /// <summary>Şoförün üzerindeki avans: verilen avans − iade − şoförün nakit ödediği (reddedilmemiş) masraflar; eksi ise firma borçlu.</summary>
    public static decimal SoforAvans(Uygulama app, long soforId) => Yuvarla(app.Db.DegerOndalik(
        "SELECT COALESCE((SELECT SUM(CASE `hareket_tipi` WHEN 'sofor_avans' THEN `tutar` WHEN 'sofor_iade' THEN -`tutar` ELSE 0 END) FROM `kasa_hareket` WHERE `sofor_id` = ?), 0)" +
        " - COALESCE((SELECT SUM(`tutar_kdv_dahil`) FROM `sefer_masraf` WHERE `sofor_id` = ? AND `odeme_sekli` = 'sofor_nakit' AND COALESCE(`onay_durumu`, '') <> 'reddedildi'), 0)",
        soforId, soforId));
}
