/*
 * Plugs the freight sector into the ArayuzSektoru framework: it supplies branding and login texts,
 * and in Davranislar it registers per-table hooks on the Davranis registry, such as virtual
 * columns, defaults, save and delete handlers, detail panels, row colors, action and document
 * conditions, list filters, dashboards, reports, pages, demo data and tests. Nearly every hook
 * body delegates to Ys, YsArayuz, YsRaporlar, YsBelgeler or the page classes, so this file mostly
 * maps table and column names to that logic. EkranSenaryolari queries the current data and lazily
 * yields screen scenarios, skipping any whose source record is absent.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Arayuz;
using CY.Veri;

namespace YukSeferPro;

/// <summary>
/// Nakliye ve yük taşımacılığı sektörü: marka, kayıt davranışları, raporlar,
/// belgeler, özel sayfalar ve ekran senaryoları.
/// </summary>
public sealed class YukSeferProSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry joins a short key and a display text with a pipe, in the same form
    /// as the other entries.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "YükSefer Pro",
        AsciiAd = "YukSeferPro",
        UrunKodu = "YSP",
        Sektor = "Nakliye ve Yük Taşımacılığı",
        Slogan = "Yükten sefere, U-ETDS'den imzalı teslime, sefer kârından navlun faturasına",
        Renk = "#c2410c",
        Ikon = "kamyon",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "hedef|Yük siparişi, araç eşleştirme puanı, parsiyel ve dönüş yükü planlama",
            "sertifika|Araç, dorse ve şoför evrakı; süresi geçen evrak sefer atamasını durdurur",
            "kalkan|U-ETDS bildirim merkezi: son süre geri sayımı ve eksik bilgi denetimi",
            "telefon|Şoför ekranı: fotoğraflı-imzalı teslim (POD), olay ve masraf girişi",
            "hesap|Km başı sabit maliyetli sefer kârı ve 2/10 tevkifatlı navlun faturası",
        },
    };

    public override string GirisBasligi => "Yükten sefere, U-ETDS'den imzalı teslime, sefer kârından navlun faturasına.";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Hat Lojistik Taşımacılık Ltd. Şti.";
    public override string DemoFirmaAdi => "Hat Lojistik Taşımacılık Ltd. Şti.";

    /// <summary>
    /// Registrations are keyed by table and column name strings; the lambdas receive the record as
    /// k and the running application as app.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ---- Cari: bakiye ----
        d.Sanal("cari", "bakiye", (k, app) => Ys.Finans(app) ? (object)Ys.CariBakiye(app, k.Id) : null);
        d.DetayEk("cari", YsArayuz.CariOzeti);
        d.SatirRengi("cari", (k, app) => Ys.Evet(k["aktif"]) ? null : "gri");

        // ---- Araç ----
        d.Sanal("arac", "evrak_uyari", (k, app) => Ys.EvrakUyariSayisi(app, "arac_id", k.Id));
        d.KaydetOnce("arac", (a, eski, app, kalemler) => Ys.AracOnce(a, eski, app));

        d.DetayEk("arac", YsArayuz.AracOzeti);
        // Conditions are checked in order, so a vehicle in bakimda with two evrak warnings is red,
        // not yellow; the warning count is read from the evrak_uyari virtual column registered
        // above.
        d.SatirRengi("arac", (k, app) =>
            k.Metin("durum") == "bakimda" ? "kirmizi"
            : k.Metin("durum") == "pasif" ? "gri"
            : k.Tam("evrak_uyari") > 0 ? "sari" : null);

        // ---- Şoför: avans bakiyesi ----
        d.Sanal("sofor", "avans_bakiye", (k, app) => Ys.Finans(app) ? (object)Ys.SoforAvans(app, k.Id) : null);
        d.Sanal("sofor", "evrak_uyari", (k, app) => Ys.EvrakUyariSayisi(app, "sofor_id", k.Id));
        d.DetayEk("sofor", YsArayuz.SoforOzeti);
        // Any status other than aktif turns a driver gray before document warnings are considered.
        d.SatirRengi("sofor", (k, app) =>
            k.Metin("durum") != "aktif" ? "gri"
            : k.Tam("evrak_uyari") > 0 ? "sari" : null);

        // ---- Evrak: kalan gün ve durum ----
        d.Sanal("evrak", "kalan_gun", (k, app) => Ys.EvrakKalan(k));
        d.Sanal("evrak", "durum", (k, app) => Ys.EvrakDurum(k));
        d.KaydetOnce("evrak", (e, eski, app, kalemler) => Ys.EvrakOnce(e, eski, app));
        d.KaydetSonra("evrak", (e, eski, app, kalemler) => Ys.EvrakSonra(e, eski, app));
        // Colors follow the same status Ys.EvrakDurum gives the durum virtual column, and statuses
        // outside the three listed get no color.
        d.SatirRengi("evrak", (k, app) =>
            Ys.EvrakDurum(k) switch { "suresi_gecti" => "kirmizi", "yaklasiyor" => "sari", "pasif" => "gri", _ => null });

        // ---- Navlun tarifesi ----
        d.Varsayilan("navlun_tarife", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.Sanal("navlun_tarife", "guncel_birim_fiyat", (k, app) => Ys.TarifeGuncelFiyat(app, k));
        d.KaydetOnce("navlun_tarife", (t, eski, app, kalemler) => Ys.TarifeOnce(t, eski, app));
        d.SatirRengi("navlun_tarife", (k, app) => Ys.Evet(k["aktif"]) ? null : "gri");

        // ---- Yük ----
        d.Varsayilan("yuk", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.KaydetOnce("yuk", (y, eski, app, kalemler) => Ys.YukOnce(y, eski, app));
        d.KaydetSonra("yuk", (y, eski, app, kalemler) => Ys.YukSonra(y, eski, app));
        d.SilOnce("yuk", (y, app) => Ys.YukSilOnce(y, app));
        // After a load is deleted its trip is refreshed only when sefer_id was set, so loads never
        // assigned to a trip trigger no refresh.
        d.SilSonra("yuk", (y, app) => { if (!y.Bos("sefer_id")) Ys.SeferYenile(app, y.Tam("sefer_id")); });
        d.DetayEk("yuk", YsArayuz.YukNavlun);
        // A pending load with a non-empty risk_uyarisi is red; a pending load without one is
        // yellow; cancelled is gray.
        d.SatirRengi("yuk", (k, app) =>
            k.Metin("durum") == "iptal" ? "gri"
            : !k.Bos("risk_uyarisi") && k.Metin("durum") == "bekliyor" ? "kirmizi"
            : k.Metin("durum") == "bekliyor" ? "sari" : null);

        // ---- Sefer ----
        d.Varsayilan("sefer", "yakit_birim_fiyat", app => app.SektorAyar("guncel_motorin", 0));
        d.KaydetOnce("sefer", (s, eski, app, kalemler) => Ys.SeferOnce(s, eski, app));
        d.KaydetSonra("sefer", (s, eski, app, kalemler) => Ys.SeferSonra(s, eski, app));
        d.SilOnce("sefer", (s, app) => Ys.SeferSilOnce(s, app));
        d.DetayEk("sefer", YsArayuz.SeferKarZarar);
        // Action 0 is offered only for trips that are planlandi or yolda; action 1 only when
        // uetds_durum is one of the values in Ys.UetdsAcik.
        d.IslemKosulu("sefer", 0, (k, app) => k.Metin("durum") is "planlandi" or "yolda");
        d.IslemKosulu("sefer", 1, (k, app) => Ys.UetdsAcik.Contains(k.Metin("uetds_durum")));
        // The loss highlight needs three things: durum kapandi, negative net_kar and finance
        // access; a closed trip with net_kar -150 is yellow for a finance user and uncolored for
        // others.
        d.SatirRengi("sefer", (k, app) =>
            k.Metin("durum") == "iptal" ? "gri"
            : (k.Metin("uetds_durum") is "eksik_bilgi" or "iptal_gerekli") ? "kirmizi"
            : k.Metin("durum") == "kapandi" && k.Ondalik("net_kar") < 0 && Ys.Finans(app) ? "sari" : null);

        // ---- Teslim kaydı: POD + olay ----
        d.Sanal("teslim_kaydi", "pod", (k, app) =>
            k.Metin("olay_turu") is "teslim" or "kismi_teslim"
                ? (k.Bos("foto") || k.Bos("imza") || k["enlem"] == null ? "kismi" : "tam")
                : "yok");
        d.KaydetOnce("teslim_kaydi", (o, eski, app, kalemler) => Ys.OlayOnce(o, eski, app));
        d.KaydetSonra("teslim_kaydi", (o, eski, app, kalemler) => Ys.OlaySonra(o, eski, app));
        d.SilOnce("teslim_kaydi", (o, app) => Ys.OlaySilOnce(o, app));
        d.SilSonra("teslim_kaydi", (o, app) => Ys.OlaySilSonra(o, app));
        // Ys.SoforKosul filters the list rows, and the same filter is applied to sefer_masraf
        // below.
        d.ListeKosul("teslim_kaydi", Ys.SoforKosul);
        d.SatirRengi("teslim_kaydi", (k, app) =>
            k.Metin("olay_turu") is "hasar" or "ariza" or "kaza" || Ys.Evet(k["eksik_hasar"]) ? "kirmizi" : null);

        // ---- Sefer masrafı ----
        d.Varsayilan("sefer_masraf", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.KaydetOnce("sefer_masraf", (m, eski, app, kalemler) => Ys.MasrafOnce(m, eski, app));
        d.KaydetSonra("sefer_masraf", (m, eski, app, kalemler) => Ys.MasrafSonra(m, eski, app));
        d.SilOnce("sefer_masraf", (m, app) => Ys.MasrafSilOnce(m, app));
        d.SilSonra("sefer_masraf", (m, app) => { if (!m.Bos("sefer_id")) Ys.SeferYenile(app, m.Tam("sefer_id")); });
        d.ListeKosul("sefer_masraf", Ys.SoforKosul);
        // A suspicious expense is red whatever its approval state; otherwise pending is yellow and
        // rejected is gray.
        d.SatirRengi("sefer_masraf", (k, app) =>
            Ys.Evet(k["supheli"]) ? "kirmizi"
            : k.Metin("onay_durumu") == "bekliyor" ? "sari"
            : k.Metin("onay_durumu") == "reddedildi" ? "gri" : null);

        // ---- Fatura ----
        d.KaydetOnce("fatura", (f, eski, app, kalemler) => Ys.FaturaOnce(f, eski, app, kalemler));
        d.KaydetSonra("fatura", (f, eski, app, kalemler) => Ys.FaturaSonra(f, eski, app));
        d.SilOnce("fatura", (f, app) => Ys.FaturaSilOnce(f, app));
        d.DetayEk("fatura", YsArayuz.FaturaTahsilat);
        // The overdue test compares vade_tarihi with Tr.Bugun() as strings with CompareOrdinal, so
        // it depends on both using the same sortable text form; only an unpaid remainder past that
        // date is red.
        d.SatirRengi("fatura", (k, app) =>
            k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") == "taslak" ? "sari"
            : k.Ondalik("kalan") > 0 && !k.Bos("vade_tarihi") && string.CompareOrdinal(k.Metin("vade_tarihi"), Tr.Bugun()) < 0 ? "kirmizi" : null);

        // ---- Kasa hareketi ----
        d.KaydetOnce("kasa_hareket", (h, eski, app, kalemler) => Ys.KasaOnce(h, eski, app));
        d.KaydetSonra("kasa_hareket", (h, eski, app, kalemler) => Ys.KasaSonra(h, eski, app));
        d.SilSonra("kasa_hareket", (h, app) => Ys.KasaSilSonra(h, app));
        // Only rows with a positive giris amount are marked green; outflows keep the default
        // color.
        d.SatirRengi("kasa_hareket", (k, app) => k.Ondalik("giris") > 0 ? "yesil" : null);

        // ---- Panolar: filo + şoför ----
        d.PanoOzel(6, YsArayuz.PanoFilo);
        d.PanoOzel(8, YsArayuz.PanoSofor);

        // ---- Raporlar: güzergah kârlılığı + cari yaşlandırma ----
        d.Rapor("guzergah", YsRaporlar.Guzergah);
        d.Rapor("cari-yaslandirma", YsRaporlar.Yaslandirma);

        // ---- Belgeler ----
        d.BelgeKosulu("yol-emri", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("pod", (k, app) => k.Metin("durum") is "teslim_edildi" or "faturalandi");
        d.BelgeYaz("yol-emri", YsBelgeler.YolEmri);
        d.BelgeYaz("pod", YsBelgeler.Pod);

        // ---- Özel sayfalar ----
        d.Sayfa("planlama", PlanlamaSayfasi.Ciz);
        d.Sayfa("uetds", UetdsSayfasi.Ciz);
        d.Sayfa("sofor-ekrani", SoforEkraniSayfasi.Ciz);
        d.Sayfa("toplu-fatura", TopluFaturaSayfasi.Ciz);

        // The demo loader and the test registrations are wired last, after every hook they rely
        // on.
        d.Demo(YsDemo.Yukle);
        YsTestler.Kaydet(d);
    }

    /// <summary>
    /// Demo verisinden ekran senaryoları: bekleyen yükle ve planlı seferle
    /// planlama, yoldaki ve planlı seferin şoförüyle şoför ekranı, son bir
    /// yılın güzergah raporu.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Planlama: önce belirli carinin, yoksa herhangi bir bekleyen yük
        var Yuk = app.Listele("yuk", new Kosul
        {
            ["durum"] = "bekliyor",
            ["cari_id"] = app.Db.DegerTam(
                "SELECT `id` FROM `cari` WHERE `unvan` LIKE 'Selçuk%' LIMIT 1"),
        }, "yukleme_zamani ASC", 1).FirstOrDefault()
            ?? app.Listele("yuk", new Kosul { ["durum"] = "bekliyor" },
                "yukleme_zamani ASC", 1).FirstOrDefault();
        // The first query narrows to one customer picked by a title prefix; when it finds no
        // pending load, the fallback takes the earliest pending load of any customer by
        // yukleme_zamani.
        if (Yuk != null)
            yield return new("sayfa-planlama-yuk", "s:planlama", new { yuk = Yuk.Id });

        // The earliest-starting planned trip feeds the partial-load planning scenario.
        var seferSecimi = app.Listele("sefer", new Kosul { ["durum"] = "planlandi" },
            "planlanan_baslangic ASC", 1).FirstOrDefault();
        if (seferSecimi != null)
            yield return new("sayfa-planlama-parsiyel", "s:planlama",
                new { v = "sefer", id = seferSecimi.Id });

        // Şoför ekranı: yoldaki ve planlı seferin şoförü
        var aktifSefer = app.Db.DegerTam(
            "SELECT `sofor_id` FROM `sefer` WHERE `durum` = 'yolda' " +
            "ORDER BY `planlanan_baslangic` DESC LIMIT 1");
        // The query returns a driver id, not a trip id, and 0 is treated as no driver.
        if (aktifSefer != 0)
            yield return new("sayfa-sofor-ekrani-sofor", "s:sofor-ekrani", new { sofor = aktifSefer });

        var planliSefer = app.Db.DegerTam(
            "SELECT `sofor_id` FROM `sefer` WHERE `durum` = 'planlandi' " +
            "ORDER BY `planlanan_baslangic` ASC LIMIT 1");
        // The planned-trip scenario is skipped when its driver is the same as the on-the-road
        // driver, so the same driver screen is not yielded twice.
        if (planliSefer != 0 && planliSefer != aktifSefer)
            yield return new("sayfa-sofor-ekrani-planli", "s:sofor-ekrani", new { sofor = planliSefer });

        // Güzergah kârlılığı: son bir yıl
        yield return new("rapor-guzergah-yil", "r:guzergah",
            new { bas = Tr.TarihEkle(Tr.Bugun(), -365), bit = Tr.Bugun() });
    }
}
