/*
 * Scores motor vehicles for a waiting load, opens a trip for a chosen vehicle and assigns the load
 * to it, and formats a deadline countdown with a colour tone. It also resolves the logged-in
 * user's driver card and the row filter built from it, stores a signature image, builds a map
 * search link, and lists a customer's open invoices. Eslestir drops vehicles that SeferUygunluk,
 * EvrakEngelleri or AracMusait rule out, then adds per-criterion points rounded by PuanPayi.
 * AktifSofor feeds SoforKosul. CariAcikFaturalar spreads unlinked collections over invoices,
 * oldest due date first.
 */
using System.Globalization;
using System.IO;
using CY.Veri;

namespace YukSeferPro;

// Sayfaların iş mantığı: araç eşleştirme, sefer oluşturma, U-ETDS geri sayımı, şoför ekranı, açık faturalar.
public static partial class Ys
{
    /// <summary>
    /// Istiab is null when the carrier's weight capacity is zero. Yas is 0 when no model year is
    /// set. Nedenler holds one text line per scoring criterion.
    /// </summary>
    public sealed record AracOneri(long AracId, decimal? Istiab, int Yas, string DurumAdi, Kayit? Son, int Puan, IReadOnlyList<string> Nedenler);

    /// <summary>
    /// Tutar is the full payable amount and Kalan is what remains after collections. Gecikme is the
    /// days past the due date, and it is negative before the due date.
    /// </summary>
    public sealed record AcikFatura(long Id, string No, string Tarih, string Vade, decimal Tutar, decimal Kalan, int Gecikme);

    /// <summary>Araç bekleyen yük için motorlu araç önerileri. Bakımdaki, engelleyici evrakı geçmiş, sefer kurallarınca
    /// (SeferUygunluk: ADR, kasa, kapasite) reddedilecek araç listelenmez; kalanlar 35·kasa + 20·kapasite + 30·boş km + 15·zaman ile puanlanır.</summary>
    public static List<AracOneri> Eslestir(Uygulama app, Kayit yuk)
    {
        // A load with no loading time is scored as if it loads now. yukSaat is the estimated
        // driving time of the load's own route.
        var t = Zaman(yuk["yukleme_zamani"]) ?? Simdi;
        var yukSaat = MesafeKm(yuk["yukleme_il"], yuk["bosaltma_il"]) / OrtalamaHiz;
        var adr = Evet(yuk["adr"]);
        var gerekli = Metin(yuk["gerekli_kasa_tipi"]);
        decimal kg = yuk.Ondalik("agirlik_kg"), m3 = yuk.Ondalik("hacim_m3"), palet = yuk.Ondalik("palet_adedi");
        var sonuc = new List<AracOneri>();
        foreach (var a in app.Listele("arac", new Kosul { ["sinif"] = "motorlu", ["durum !="] = "pasif" }, "plaka ASC"))
        {
            // Capacity and body checks use the default trailer when the vehicle has one. A tractor
            // with no trailer is skipped because it cannot carry the load alone.
            var dorse = a.Bos("varsayilan_dorse_id") ? null : app.Bul("arac", a.Tam("varsayilan_dorse_id"));
            var tasiyan = dorse ?? a;
            if (a.Metin("durum") == "bakimda" || (dorse is null && a.Metin("arac_tipi") == "cekici")) continue;
            // This trip record is never saved. It exists only so the trip rules and document
            // checks can run against this vehicle, trailer and driver.
            var sefer = new Kayit { ["arac_id"] = a.Id, ["dorse_id"] = dorse?.Id, ["sofor_id"] = a["varsayilan_sofor_id"], ["planlanan_baslangic"] = ZamanMetin(t) };
            if (SeferUygunluk(app, sefer, [yuk]).Count > 0) continue;
            decimal istiab = tasiyan.Ondalik("istiab_kg"), hacim = tasiyan.Ondalik("hacim_m3"), paletKap = tasiyan.Ondalik("palet_kapasite");
            // ADR yükünde evrak SeferUygunluk'ta denetlendi; burada yalnız ADR'siz yükün evrakı.
            if (!adr && Evet(app.SektorAyar("evrak_engel", 1)) && EvrakEngelleri(app, sefer, false).Count > 0) continue;

            var nedenler = new List<string> { gerekli.Length > 0 ? KasaTipleri.GetValueOrDefault(gerekli, gerekli) + " kasa uygun (+35)." : "Kasa uygun (+35)." };
            // The fill ratio is the highest of the weight, volume and pallet ratios, and a
            // dimension with zero capacity counts as 0. Example: 12000 of 24000 kg gives 0.5 and
            // 40 of 90 m³ gives 0.44, so oran is 0.5.
            var oran = Math.Max(istiab > 0 ? kg / istiab : 0, Math.Max(hacim > 0 ? m3 / hacim : 0, paletKap > 0 ? palet / paletKap : 0));
            // The capacity score saturates at 60% fill. Example: 0.5 / 0.6 gives 0.833, worth
            // about 17 of 20 points. Any fill of 60% or more earns the full 20.
            var c = (double)Math.Min(1m, oran / 0.6m);
            nedenler.Add(istiab > 0 || hacim > 0 || paletKap > 0
                ? "Kapasite kullanımı %" + Math.Round(oran * 100).ToString(CultureInfo.InvariantCulture) + " (+" + PuanPayi(20 * c) + ")."
                : "Kapasite bilinmiyor (+0).");
            double b = 0;
            if (!IlBilinir(a["son_konum_il"])) nedenler.Add("Son konum bilinmiyor (+0).");
            else
            {
                var bos = MesafeKm(a["son_konum_il"], yuk["yukleme_il"]);
                // The empty-km score falls linearly to zero at 400 km. Example: 0 km gives 1, 200
                // km gives 0.5 (15 points), and 400 km or more gives 0.
                b = Math.Max(0, 1 - bos / 400.0);
                nedenler.Add("Boş km ~" + bos.ToString(CultureInfo.InvariantCulture) + " (+" + PuanPayi(30 * b) + ").");
            }
            // The vehicle must be free from the loading time until the end of the load's estimated
            // drive.
            var zamaninda = AracMusait(app, a, t, t.AddHours(yukSaat), Metin(yuk["yukleme_il"]));
            nedenler.Add(zamaninda ? "Zamanında müsait (+15)." : "Yükleme zamanında müsait değil (+0).");
            // Each reason line is rounded on its own, so the lines may not add up exactly to this
            // total. Example: c=0.833, b=0.5 and available give 35+16.67+15+15=81.67, which rounds
            // to 82. A listed vehicle always scores between 35 and 100.
            var puan = (int)Math.Round(35 + 20 * c + 30 * b + (zamaninda ? 15 : 0), MidpointRounding.AwayFromZero);
            var yil = a.Tam("model_yili");
            var durum = app.Goster("arac", "durum", a["durum"]);
            var son = app.Listele("sefer", new Kosul { ["arac_id"] = a.Id }, "planlanan_baslangic DESC, id DESC", 1).FirstOrDefault();
            sonuc.Add(new AracOneri(a.Id, istiab > 0 ? istiab : null, yil > 0 ? Saat.Bugun.Year - (int)yil : 0,
                a.Bos("son_konum_il") ? durum : durum + " · " + IlAd(a["son_konum_il"]), son, puan, nedenler));
        }
        // Equal scores are ordered by vehicle id, so the list order is stable.
        return sonuc.OrderByDescending(o => o.Puan).ThenBy(o => o.AracId).ToList();
    }

    static string PuanPayi(double x) => Math.Round(x, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);

    /// <summary>Araç [bas, bit] aralığında boş mu: müsait zamanı geçmiş, planlı ya da yoldaki
    /// seferi (tahmini varış + yükleme iline sürüş) bu aralıkla çakışmıyor.</summary>
    static bool AracMusait(Uygulama app, Kayit a, DateTime bas, DateTime bit, string yuklemeIl)
    {
        // A vehicle whose availability time is after the window start counts as busy, whatever its
        // trips are.
        if (Zaman(a["musait_zaman"]) is { } mz && mz > bas) return false;
        foreach (var s in app.Listele("sefer", new Kosul { ["arac_id"] = a.Id, ["durum"] = new[] { "planlandi", "yolda" } }))
        {
            var sBas = Zaman(s["baslangic_zamani"]) ?? Zaman(s["planlanan_baslangic"]) ?? Simdi;
            // A trip's busy period ends at its estimated arrival (or its start) plus the drive
            // from its destination province to this loading province.
            var sBit = (Zaman(s["tahmini_varis"]) ?? sBas).AddHours(MesafeKm(s["varis_il"], yuklemeIl) / OrtalamaHiz);
            // This is an open-interval overlap test, so a trip that ends exactly at bas does not
            // block the vehicle.
            if (sBas < bit && bas < sBit) return false;
        }
        return true;
    }

    /// <summary>Bekleyen yük için seçilen araçla sefer açar ve yükü ona atar; kayıt kuralları (şoför/dorse, evrak,
    /// kapasite, kasa, ADR) iki kayıtta da çalışır, biri reddederse ikisi de geri alınır.</summary>
    public static long PlanlaSeferOlustur(Uygulama app, long yukId, long aracId)
    {
        long sid = 0;
        app.Db.Islem(() =>
        {
            var y = app.Bul("yuk", yukId) ?? throw new Hata("Yük bulunamadı.");
            // Re-checked inside the transaction so that a load assigned since the list was shown
            // is refused.
            if (y.Metin("durum") != "bekliyor" || !y.Bos("sefer_id")) throw new Hata("Yük artık araç beklemiyor.");
            var a = app.Bul("arac", aracId) ?? throw new Hata("Araç bulunamadı.");
            if (a.Metin("arac_tipi") == "dorse") throw new Hata("Sefer için motorlu araç seçin.");
            // bos_km is the distance from the vehicle's last known province to the loading
            // province.
            sid = app.Kaydet("sefer", new Kayit
            {
                ["arac_id"] = aracId, ["cikis_il"] = y["yukleme_il"], ["varis_il"] = y["bosaltma_il"], ["durum"] = "planlandi",
                ["planlanan_baslangic"] = ZamanMetin(Zaman(y["yukleme_zamani"]) ?? Simdi),
                ["bos_km"] = MesafeKm(a["son_konum_il"], y["yukleme_il"]),
            });
            // Only sefer_id is written, on the existing load row.
            app.Kaydet("yuk", new Kayit { ["sefer_id"] = sid }, yukId);
        });
        return sid;
    }

    /// <summary>U-ETDS son süresine kalan (ya da geçen) süre ve rozet tonu: geçti kırmızı, 2 saatten az sarı.</summary>
    public static (string Metin, string Renk) KalanSure(object? sonZaman)
    {
        // A missing or unparseable deadline gives a grey badge.
        if (Zaman(sonZaman) is not { } son) return ("son süre yok", "gri");
        var d = son - Simdi;
        // The absolute value lets past and future deadlines share one format. Example: 1 day 3 h
        // 20 min gives "1 gün 3 sa", and 45 min gives "45 dk".
        var m = d.Duration();
        var sure = m.TotalDays >= 1 ? (int)m.TotalDays + " gün " + m.Hours + " sa"
            : m.TotalHours >= 1 ? (int)m.TotalHours + " sa " + m.Minutes + " dk"
            : m.Minutes + " dk";
        // The remaining time is checked strictly, so a deadline at exactly this moment gets the
        // yellow tone.
        return d < TimeSpan.Zero ? (sure + " geçti", "kirmizi") : d.TotalHours < 2 ? (sure + " kaldı", "sari") : (sure + " kaldı", "yesil");
    }

    /// <summary>Giriş yapan kullanıcıya bağlı şoför kartı (sofor.kullanici_id); yoksa null.</summary>
    public static Kayit? AktifSofor(Uygulama app)
    {
        var uid = app.Kimlik.KullaniciId;
        // A user id of 0 means no user is logged in. If several cards are linked to the user, the
        // one with the lowest id is used.
        return uid == 0 ? null : app.Listele("sofor", new Kosul { ["kullanici_id"] = uid }, "id ASC", 1).FirstOrDefault();
    }

    /// <summary>Şoför rolü yalnız kendi satırlarını görür (kartı yoksa hiçbirini); diğer rollere süzgeç yok.</summary>
    public static Kosul? SoforKosul(Uygulama app) =>
        app.Kimlik.Rol == "sofor" ? new Kosul { ["sofor_id"] = AktifSofor(app)?.Id ?? -1L } : null;

    /// <summary>Teslim imzasını (PNG) dosya deposuna "imza" klasörüne yazar, göreli yolu döner.</summary>
    public static string? ImzaKaydet(Uygulama app, byte[]? png)
    {
        if (png is null || png.Length == 0) return null;
        // The temp file gets a unique name, and the finally block deletes it even when storing
        // fails.
        var gecici = Path.Combine(Path.GetTempPath(), "imza-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(gecici, png);
        try { return app.DosyaKaydet(gecici, "imza"); }
        finally { File.Delete(gecici); }
    }

    public static string HaritaBaglantisi(string? adres, string? ilce, string? il)
    {
        // Empty parts are dropped, and the country is always appended to the query.
        var parcalar = new[] { Metin(adres), Metin(ilce), IlAd(il), "Türkiye" }.Where(p => p.Length > 0);
        return "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(string.Join(", ", parcalar));
    }

    /// <summary>Carinin kesilmiş, kalanı olan faturaları (vade sırasıyla) ve gecikme günleri. Faturaya bağlı tahsilat
    /// kendi faturasından, bağlanmamış tahsilat (ve bir faturaya fazla ödenen kısım) vadesi en eski faturadan düşülür.</summary>
    public static List<AcikFatura> CariAcikFaturalar(Uygulama app, long cariId)
    {
        // Due dates fall back to the invoice date. Ordinal ordering of yyyy-MM-dd strings is
        // chronological order.
        var faturalar = app.Listele("fatura", new Kosul { ["cari_id"] = cariId, ["durum"] = "kesildi" })
            .Select(f => (F: f, Vade: Gun(f["vade_tarihi"]) is { Length: > 0 } v ? v : Gun(f["fatura_tarihi"]),
                Kalan: f.Ondalik("odenecek_tutar") - FaturaTahsil(app, f.Id)))
            .OrderBy(x => x.Vade, StringComparer.Ordinal).ThenBy(x => Gun(x.F["fatura_tarihi"]), StringComparer.Ordinal).ThenBy(x => x.F.Id).ToList();
        // The free pool is the collections not linked to any invoice plus the overpaid part of
        // each invoice.
        var serbest = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `cari_id` = ? AND `hareket_tipi` = 'tahsilat' AND `fatura_id` IS NULL", cariId)
            + faturalar.Where(x => x.Kalan < 0).Sum(x => -x.Kalan);
        var sonuc = new List<AcikFatura>();
        foreach (var (f, vade, tutar) in faturalar)
        {
            var kalan = tutar;
            if (kalan <= 0) continue;
            // Example: a pool of 1500 against remaining balances of 1000 and 2000 clears the first
            // invoice and leaves 1500 on the second.
            var dus = Math.Min(serbest, kalan);
            kalan -= dus;
            serbest -= dus;
            if (kalan <= 0) continue;
            // Invoices with no due date or invoice date get a delay of 0.
            var gecikme = vade.Length == 0 ? 0 : (Saat.Bugun - DateTime.ParseExact(vade, "yyyy-MM-dd", CultureInfo.InvariantCulture)).Days;
            sonuc.Add(new AcikFatura(f.Id, f.Metin("fatura_no"), Gun(f["fatura_tarihi"]), Gun(f["vade_tarihi"]), f.Ondalik("odenecek_tutar"), Yuvarla(kalan), gecikme));
        }
        return sonuc;
    }
}
