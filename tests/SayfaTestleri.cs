/*
 * Drives the pages' work without a screen. Each test opens a fresh application from Ortam, either
 * filled with demo data or empty, and calls app.Kaydet, Ys helpers, page export methods and raw Db
 * queries the way the buttons would, then checks what was stored. Saves through Kaydet apply the
 * save rules that change related records, such as the load and trip statuses. Db.Guncelle is used
 * where a page writes a value raw. Export tests read the written file through the path given in
 * the latest success notification, and the small helpers at the top keep lookups by plate, title
 * prefix or trip short.
 */
using CY.Veri;
using Xunit;

namespace YukSeferPro.Tests;

// Sayfaların ekran dışı yolu: düğmelerin yaptığı app.Kaydet / Ys çağrıları ve veri sorguları.
public class SayfaTestleri
{
    /// <summary>
    /// Single fails the test unless exactly one vehicle has this plate.
    /// </summary>
    static long AracId(Uygulama app, string plaka) => app.Listele("arac", new Kosul { ["plaka"] = plaka }).Single().Id;
    /// <summary>
    /// Matches on the start of the title; Single requires exactly one such customer, so the
    /// prefixes used must be unique in the data.
    /// </summary>
    static long CariId(Uygulama app, string unvanBasi) => app.Listele("cari").Single(c => c.Metin("unvan").StartsWith(unvanBasi)).Id;
    static string Durum(Uygulama app, long seferId, string alan = "uetds_durum") => app.Bul("sefer", seferId)!.Metin(alan);
    /// <summary>
    /// Exports report a "basari" notification whose message is read as the written file's path.
    /// </summary>
    static string SonDosya(Uygulama app) => app.Bildirimler.Last(b => b.Tur == "basari").Mesaj;
    static List<Kayit> Yukleri(Uygulama app, long seferId) => app.Listele("yuk", new Kosul { ["sefer_id"] = seferId });

    [Fact]
    public void Planlama_oneri_sefer_olusturma_ve_parsiyel_ekleme()
    {
        var app = Ortam.Demo();
        // The demo data holds exactly one waiting partial load; Single fails otherwise.
        var yuk = app.Listele("yuk", new Kosul { ["durum"] = "bekliyor", ["parsiyel"] = 1 }).Single();
        var oneriler = Ys.Eslestir(app, yuk);
        // Suggestions must already come sorted by score, highest first.
        Assert.Equal(oneriler.Select(o => o.Puan).OrderDescending(), oneriler.Select(o => o.Puan));
        var plakalar = oneriler.Select(o => app.Bul("arac", o.AracId)!.Metin("plaka")).ToList();
        Assert.DoesNotContain("16 AHL 108", plakalar); // muayenesi geçmiş
        Assert.DoesNotContain("16 AHL 105", plakalar); // 5 500 kg < 9 800 kg
        Assert.Contains("16 AHL 104", plakalar);

        var a4 = AracId(app, "16 AHL 104");
        // Creates a planned trip for the vehicle, copies the load's route onto it and links the
        // load; a second call fails because the load no longer waits.
        var sid = Ys.PlanlaSeferOlustur(app, yuk.Id, a4);
        var sefer = app.Bul("sefer", sid)!;
        Assert.Equal((a4, "planlandi", "bursa", "ankara"), (sefer.Tam("arac_id"), sefer.Metin("durum"), sefer.Metin("cikis_il"), sefer.Metin("varis_il")));
        Assert.Equal(sid, app.Bul("yuk", yuk.Id)!.Tam("sefer_id"));
        Assert.Contains("beklemiyor", Assert.Throws<Hata>(() => Ys.PlanlaSeferOlustur(app, yuk.Id, a4)).Message);

        // Parsiyel: frigo yük tenteli sefere eklenemez; red iletisi SeferUygunluk'un nedenlerini taşır.
        var frigo = app.Listele("yuk", new Kosul { ["durum"] = "bekliyor", ["gerekli_kasa_tipi"] = "frigo" }).First();
        // The reasons are taken before the save so the rejection message can be checked to contain
        // each of them.
        var nedenler = Ys.SeferUygunluk(app, sefer, Yukleri(app, sid).Append(frigo).ToList());
        var hata = Assert.Throws<Hata>(() => app.Kaydet("yuk", new Kayit { ["sefer_id"] = sid }, frigo.Id)).Message;
        Assert.Contains("Frigo", hata);
        Assert.All(nedenler, n => Assert.Contains(n, hata));
        Assert.True(app.Bul("yuk", frigo.Id)!.Bos("sefer_id"));
        // A 500 kg load on the same route and time fits the tented trip, so attaching it gives the
        // trip two loads.
        var kucuk = app.Kaydet("yuk", new Kayit { ["cari_id"] = yuk["cari_id"], ["yukleme_il"] = "bursa", ["bosaltma_il"] = "ankara", ["yukleme_zamani"] = yuk["yukleme_zamani"], ["agirlik_kg"] = 500 });
        app.Kaydet("yuk", new Kayit { ["sefer_id"] = sid }, kucuk);
        Assert.Equal(2, Yukleri(app, sid).Count);
    }

    [Fact]
    public void Uetds_bekleyenler_eksikler_bildirim_guncelleme_iptal_ve_tablo()
    {
        var app = Ortam.Demo();
        // Open UETDS statuses with the earliest deadline first; the demo has two such trips.
        var bekleyen = app.Listele("sefer", new Kosul { ["uetds_durum"] = Ys.UetdsAcik }, "uetds_son_zaman ASC");
        Assert.Equal(2, bekleyen.Count);
        var eksikli = bekleyen.Single(s => s.Metin("uetds_durum") == "eksik_bilgi").Id;
        var hazir = bekleyen.Single(s => s.Metin("uetds_durum") == "hazir").Id;
        // The incomplete trip's deadline already shows red and the ready trip's shows yellow.
        Assert.Equal(("kirmizi", "sari"), (Ys.KalanSure(Durum(app, eksikli, "uetds_son_zaman")).Renk, Ys.KalanSure(Durum(app, hazir, "uetds_son_zaman")).Renk));

        var yuk = Yukleri(app, eksikli).Single();
        // The missing data is reported against the load record, not the trip.
        Assert.Contains(Ys.UetdsEksikler(app, app.Bul("sefer", eksikli)!, Yukleri(app, eksikli)), e => e.Varlik == "yuk" && e.Id == yuk.Id);

        UetdsSayfasi.Aktar(app);
        var csv = File.ReadAllText(SonDosya(app));
        Assert.Contains(Durum(app, hazir, "sefer_no"), csv);

        // "düzelt" yük kaydında, ardından "Tümünü yeniden doğrula"
        app.Kaydet("yuk", new Kayit { ["alici_vkn"] = "1234567890", ["hs_kodu"] = "9403" }, yuk.Id);
        app.Db.Islem(() =>
        {
            // Only non-cancelled trips in a status that can be revalidated are recalculated.
            foreach (var s in app.Listele("sefer", new Kosul { ["durum !="] = "iptal", ["uetds_durum"] = new[] { "eksik_bilgi", "hazir", "guncelleme_gerekli", "bekliyor" } }))
                Ys.SeferYenile(app, s.Id);
        });
        Assert.Equal("hazir", Durum(app, eksikli));

        // Saving a reference number marks a trip reported; uetds_gec becomes 1 only for the trip
        // whose deadline had shown red.
        app.Kaydet("sefer", new Kayit { ["uetds_ref"] = "U-1" }, eksikli);
        app.Kaydet("sefer", new Kayit { ["uetds_ref"] = "U-2" }, hazir);
        Assert.Equal(("bildirildi", "bildirildi"), (Durum(app, eksikli), Durum(app, hazir)));
        Assert.Equal(("1", "0"), (Durum(app, eksikli, "uetds_gec"), Durum(app, hazir, "uetds_gec")));

        // Bildirimden sonra ikinci şoför: güncelleme gerekir; sayfadan kaydedilen aynı ref kapatır, şoför değiştiren kayıt kapatmaz.
        var ikinci = app.Listele("sofor").First(s => s.Id != app.Bul("sefer", hazir)!.Tam("sofor_id")).Id;
        // Adding a second driver after reporting asks for an update.
        app.Kaydet("sefer", new Kayit { ["ikinci_sofor_id"] = ikinci }, hazir);
        Assert.Equal("guncelleme_gerekli", Durum(app, hazir));
        // The same ref saved together with a driver change does not close the update.
        app.Kaydet("sefer", new Kayit { ["ikinci_sofor_id"] = null, ["uetds_ref"] = "U-2" }, hazir);
        Assert.Equal("guncelleme_gerekli", Durum(app, hazir));
        // Clearing the report time with a raw write lets the next ref save close the update and
        // stamp a new report time.
        app.Db.Guncelle("sefer", new Kayit { ["uetds_bildirim_zamani"] = null }, hazir);
        app.Kaydet("sefer", new Kayit { ["uetds_ref"] = "U-2" }, hazir);
        Assert.Equal(("bildirildi", false), (Durum(app, hazir), app.Bul("sefer", hazir)!.Bos("uetds_bildirim_zamani")));

        // Bildirilmiş sefer iptal: iptal bildirimi istenir; sayfanın düğmesi iptal_edildi yazar.
        app.Kaydet("sefer", new Kayit { ["durum"] = "iptal" }, hazir);
        // Cancelling a reported trip asks for a cancellation notice, which still counts among the
        // open statuses.
        Assert.Equal("iptal_gerekli", Durum(app, hazir));
        Assert.Contains(hazir, app.Listele("sefer", new Kosul { ["uetds_durum"] = Ys.UetdsAcik }).Select(s => s.Id));
        // The page's button writes iptal_edildi directly, which empties the open list.
        app.Db.Guncelle("sefer", new Kayit { ["uetds_durum"] = "iptal_edildi" }, hazir);
        Assert.Empty(app.Listele("sefer", new Kosul { ["uetds_durum"] = Ys.UetdsAcik }));

        // İlk yükleme bildirim kaydını açar; bildirilmemiş sefer iptalinde iptal bildirimi gerekmez.
        var planli = app.Listele("sefer", new Kosul { ["durum"] = "planlandi" });
        var balikesir = planli.Single(s => s.Metin("varis_il") == "balikesir").Id;
        var ankara = planli.Single(s => s.Metin("varis_il") == "ankara").Id;
        var zaman = Tr.Simdi();
        // The first loading event on a planned trip opens its UETDS record, with a deadline after
        // the event time.
        app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = balikesir, ["olay_turu"] = "yukleme", ["olay_zamani"] = zaman });
        Assert.Contains(Durum(app, balikesir), new[] { "eksik_bilgi", "hazir" });
        Assert.True(Ys.Zaman(app.Bul("sefer", balikesir)!["uetds_son_zaman"]) > Ys.Zaman(zaman));
        // Cancelling a trip that was never reported needs no cancellation notice, so the trip
        // stays bekliyor.
        app.Kaydet("sefer", new Kayit { ["durum"] = "iptal" }, ankara);
        Assert.Equal("bekliyor", Durum(app, ankara));
    }

    [Fact]
    public void Sofor_ekrani_kendi_kayitlari_masraf_teslim_imza_bitis_ve_avans()
    {
        var app = Ortam.Demo();
        Assert.True(app.Kimlik.Giris("sofor@demo.local", "Demo1234"));
        var ben = Ys.AktifSofor(app)!;
        Assert.Equal("Ramazan Yıldırım", ben.Metin("ad_soyad"));
        var kosul = Ys.SoforKosul(app)!;
        var olaylar = app.Listele("teslim_kaydi", kosul);
        Assert.NotEmpty(olaylar);
        Assert.All(olaylar.Concat(app.Listele("sefer_masraf", kosul)), k => Assert.Equal(ben.Id, k.Tam("sofor_id")));
        Assert.Equal(6360m, Ys.SoforAvans(app, ben.Id));

        // The driver screen's open-trip query: planned or on the road, or completed without an end
        // km. The demo driver must have exactly one such trip.
        var acik = "SELECT * FROM `sefer` WHERE (`sofor_id` = ? OR `ikinci_sofor_id` = ?) AND (`durum` IN ('planlandi','yolda') OR (`durum` = 'tamamlandi' AND `bitis_km` IS NULL))";
        var sid = Assert.Single(app.Db.Satirlar(acik, ben.Id, ben.Id)).Id;
        Assert.Equal("yolda", Durum(app, sid, "durum"));

        // A driver's own entry is saved as pending approval; other roles would save it approved.
        app.Kaydet("sefer_masraf", new Kayit
        {
            ["sefer_id"] = sid, ["sofor_id"] = ben.Id, ["islem_zamani"] = Tr.Simdi(), ["masraf_turu"] = "park", ["tutar_kdv_dahil"] = 150m,
            ["odeme_sekli"] = "sofor_nakit", ["depo_doldu"] = 0, ["kaynak"] = "sofor_ekrani", ["onay_durumu"] = app.Kimlik.Rol == "sofor" ? "bekliyor" : "onaylandi",
        });
        Assert.Equal("bekliyor", app.Db.Satir("SELECT * FROM `sefer_masraf` WHERE `sofor_id` = ? ORDER BY `id` DESC LIMIT 1", ben.Id)!.Metin("onay_durumu"));
        // The pending 150 cash expense already counts against the advance: 6360 − 150 = 6210.
        Assert.Equal(6210m, Ys.SoforAvans(app, ben.Id));

        var yuk = Yukleri(app, sid).Single();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 1, 2, 3];
        // The signature bytes are stored as a file whose name DosyaYolu resolves back to the same
        // bytes; no image gives null.
        var imza = Ys.ImzaKaydet(app, png);
        Assert.Equal(png, File.ReadAllBytes(app.DosyaYolu(imza!)!));
        Assert.Null(Ys.ImzaKaydet(app, null));
        // Delivering the full weight of the trip's only load marks the load delivered and
        // completes the trip.
        app.Kaydet("teslim_kaydi", new Kayit
        {
            ["sefer_id"] = sid, ["yuk_id"] = yuk.Id, ["sofor_id"] = ben.Id, ["olay_turu"] = "teslim", ["olay_zamani"] = Tr.Simdi(),
            ["teslim_alan_ad"] = null, ["teslim_miktar"] = yuk.Ondalik("agirlik_kg"), ["eksik_hasar"] = 0, ["imza"] = imza, ["kaynak"] = "sofor_ekrani",
        });
        Assert.Equal(("teslim_edildi", "tamamlandi"), (app.Bul("yuk", yuk.Id)!.Metin("durum"), Durum(app, sid, "durum")));

        // "Bitiş km kaydet": ham yazım + SeferYenile; sefer açık listeden düşer.
        var bitis = app.Bul("sefer", sid)!.Tam("baslangic_km") + 160;
        // The end km is written raw and SeferYenile then recalculates; once bitis_km is set, the
        // trip drops out of the open query.
        app.Db.Guncelle("sefer", new Kayit { ["bitis_km"] = bitis }, sid);
        Ys.SeferYenile(app, sid);
        Assert.Equal(bitis, app.Bul("sefer", sid)!.Tam("bitis_km"));
        Assert.Empty(app.Db.Satirlar(acik, ben.Id, ben.Id));

        // The map link is a Google Maps search for street, district, province name and country,
        // URL-escaped as one value.
        Assert.Equal("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString("OSB 3. Cad., Osmangazi, " + Ys.IlAd("bursa") + ", Türkiye"),
            Ys.HaritaBaglantisi("OSB 3. Cad.", "Osmangazi", "bursa"));
        app.Kimlik.Cikis();
        Assert.Null(Ys.SoforKosul(app));
    }

    /// <summary>
    /// false groups by customer and true by load; the four uninvoiced delivered demo loads belong
    /// to three customers.
    /// </summary>
    [Theory]
    [InlineData(false, 3)]
    [InlineData(true, 4)]
    public void Toplu_fatura_taslaklari_ve_entegrator_dosyasi(bool yukMod, int beklenen)
    {
        var app = Ortam.Demo();
        var yukler = app.Listele("yuk", new Kosul { ["durum"] = "teslim_edildi", ["fatura_id"] = null }, "cari_id ASC, teslim_zamani ASC");
        var toplam = yukler.Sum(y => y.Ondalik("navlun_tutari") + y.Ondalik("bekleme_ucreti") + y.Ondalik("ek_ucret"));
        var idler = new List<long>();
        app.Db.Islem(() =>
        {
            foreach (var grup in yukler.GroupBy(y => yukMod ? "y" + y.Id : "c" + y.Tam("cari_id")).Select(g => g.ToList()))
            {
                var kalemler = new List<Kayit>();
                foreach (var y in grup)
                {
                    // The load's own VAT rate wins; otherwise the sector setting is used,
                    // defaulting to 20.
                    var oran = Cevir.Ondalik(y["kdv_orani"] ?? app.SektorAyar("kdv_orani", 20));
                    foreach (var (tur, alan, birim) in new[] { ("navlun", "navlun_tutari", "sefer"), ("bekleme", "bekleme_ucreti", "adet"), ("hamaliye", "ek_ucret", "adet") })
                        if (tur == "navlun" || y.Ondalik(alan) > 0)
                            kalemler.Add(new Kayit { ["yuk_id"] = y.Id, ["kalem_turu"] = tur, ["aciklama"] = tur + " " + y.Metin("yuk_no"), ["miktar"] = 1, ["birim"] = birim, ["birim_fiyat"] = y.Ondalik(alan), ["kdv_orani"] = oran });
                }
                // Saving with lines fills the invoice totals and marks its loads faturalandi.
                idler.Add(app.Kaydet("fatura", new Kayit { ["cari_id"] = grup[0].Tam("cari_id"), ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "taslak", ["tevkifat"] = "otomatik" }, null, kalemler: kalemler));
            }
        });
        Assert.Equal(4, yukler.Count);
        Assert.Equal(beklenen, idler.Count);
        var faturalar = idler.Select(id => app.Bul("fatura", id)!).ToList();
        Assert.All(faturalar, f => Assert.Equal(("taslak", "bekliyor"), (f.Metin("durum"), f.Metin("entegrator_durumu"))));
        Assert.Contains(idler.SelectMany(id => app.Kalemler("fatura", id)), k => k.Metin("kalem_turu") == "bekleme");
        // Hepsinin müşterisi tevkifatlı ve her fatura alt sınırın üstünde: ödenecek = tutar × 1,2 − KDV × 2/10.
        Assert.Equal(toplam * 1.16m, faturalar.Sum(f => f.Ondalik("odenecek_tutar")));
        Assert.All(yukler, y => Assert.Equal("faturalandi", app.Bul("yuk", y.Id)!.Metin("durum")));

        TopluFaturaSayfasi.EntegratorAktarimi(app);
        var csv = File.ReadAllText(SonDosya(app));
        Assert.Contains("624", csv);
        Assert.All(faturalar, f => Assert.Contains(f.Metin("fatura_no"), csv));
    }

    [Fact]
    public void Raporlar_yaslandirma_bakiye_ve_fatura_tahsili()
    {
        var app = Ortam.Demo();
        // Aging buckets are not yet due, 1–30, 31–60, 61–90 and over 90 days late; 73 days falls
        // in bucket 4.
        static int Kova(int gun) => gun <= 0 ? 1 : gun <= 30 ? 2 : gun <= 60 ? 3 : gun <= 90 ? 4 : 5; // YsRaporlar.Yaslandirma
        long gemlik = CariId(app, "Gemlik"), korfez = CariId(app, "Körfez");
        var g = Assert.Single(Ys.CariAcikFaturalar(app, gemlik));
        Assert.Equal((73, 4, g.Tutar), (g.Gecikme, Kova(g.Gecikme), g.Kalan));
        Assert.Equal(g.Kalan, Ys.CariBakiye(app, gemlik));
        var k = Assert.Single(Ys.CariAcikFaturalar(app, korfez));
        Assert.Equal((42, 3), (k.Gecikme, Kova(k.Gecikme)));
        // 30000 has been collected on Körfez's invoice, so that amount is off its remaining
        // balance.
        Assert.Equal((30000m, k.Tutar - 30000m), (Ys.FaturaTahsil(app, k.Id), k.Kalan));
        var e = Assert.Single(Ys.CariAcikFaturalar(app, CariId(app, "Ege")));
        Assert.Equal((-2, 1), (e.Gecikme, Kova(e.Gecikme)));
        Assert.Empty(Ys.CariAcikFaturalar(app, CariId(app, "Uludağ"))); // ödenmiş + taslak

        // A collection with no invoice link still lowers the open invoice and the balance by 5000.
        app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["hareket_tipi"] = "tahsilat", ["hesap"] = "banka", ["cari_id"] = gemlik, ["tutar"] = 5000m, ["odeme_araci"] = "havale_eft" });
        Assert.Equal(g.Kalan - 5000m, Ys.CariAcikFaturalar(app, gemlik).Single().Kalan);
        Assert.Equal(g.Kalan - 5000m, Ys.CariBakiye(app, gemlik));
    }

    [Fact]
    public void Panolar_ve_ozetlerin_dayandigi_rakamlar()
    {
        var app = Ortam.Demo();
        long Say(string durum) => app.Say("arac", new Kosul { ["sinif"] = "motorlu", ["durum"] = durum });
        Assert.Equal((4L, 3L, 1L), (Say("musait"), Say("seferde"), Say("bakimda")));
        Assert.Equal(3, app.Listele("sefer", new Kosul { ["durum"] = "yolda" }).Count);
        Assert.True(Ys.EvrakUyariSayisi(app, "arac_id", AracId(app, "16 AHL 108")) > 0);
        Assert.Equal(0L, Ys.EvrakUyariSayisi(app, "arac_id", AracId(app, "16 AHL 105")));
        Assert.True(Ys.EvrakUyariSayisi(app, "sofor_id", app.Listele("sofor").Single(s => s.Metin("ad_soyad") == "Serkan Polat").Id) > 0);
        // For every issued invoice, the collected amount equals payable minus remaining.
        foreach (var f in app.Listele("fatura", new Kosul { ["durum"] = "kesildi" }))
            Assert.Equal(f.Ondalik("odenecek_tutar") - f.Ondalik("kalan"), Ys.FaturaTahsil(app, f.Id));
        Assert.Null(Ys.AktifSofor(app)); // giriş yokken şoför panosu boş
    }

    [Fact]
    public void Eslestir_puan_bilesenleri_eleme_ve_geri_alinan_sefer()
    {
        var app = Ortam.Yeni();
        // Tomorrow at 08:00 is the load time every candidate is judged against.
        var yarin = Saat.Bugun.AddDays(1).AddHours(8);
        // Builds a three-year-old tractor at the given province with its own default tented 10 000
        // kg trailer and driver; the overrides are merged into the trailer or the tractor.
        long Arac(string plaka, string il, Kayit? dorseEk = null, Kayit? aracEk = null)
        {
            var dorse = app.Kaydet("arac", new Kayit { ["plaka"] = plaka + " D", ["arac_tipi"] = "dorse", ["kasa_tipi"] = "tenteli", ["istiab_kg"] = 10000, ["hacim_m3"] = 80 }.Birlestir(dorseEk));
            var sofor = app.Kaydet("sofor", new Kayit { ["ad_soyad"] = "Şoför " + plaka, ["durum"] = "aktif" });
            return app.Kaydet("arac", new Kayit { ["plaka"] = plaka, ["arac_tipi"] = "cekici", ["varsayilan_dorse_id"] = dorse, ["varsayilan_sofor_id"] = sofor,
                ["son_konum_il"] = il, ["model_yili"] = Saat.Bugun.Year - 3 }.Birlestir(aracEk));
        }
        var tam = Arac("58 A 1", "sivas");
        var uzak = Arac("58 A 2", "tokat");
        var frigo = Arac("58 A 3", "sivas", new Kayit { ["kasa_tipi"] = "frigo" });
        var kucuk = Arac("58 A 4", "sivas", new Kayit { ["istiab_kg"] = 5000 });
        var muayene = Arac("58 A 5", "sivas");
        // An inspection that ended yesterday rules this vehicle out.
        app.Kaydet("evrak", new Kayit { ["ait_oldugu"] = "arac", ["arac_id"] = muayene, ["evrak_turu"] = "arac_muayene", ["bitis_tarihi"] = Ys.GunMetin(Saat.Bugun.AddDays(-1)), ["aktif"] = 1 });
        Arac("58 A 6", "sivas", aracEk: new Kayit { ["durum"] = "bakimda" });
        var mesgul = Arac("58 A 7", "sivas");
        // This vehicle already has a trip starting an hour before the load time; it is still
        // suggested, but with 85.
        app.Kaydet("sefer", new Kayit { ["arac_id"] = mesgul, ["cikis_il"] = "sivas", ["varis_il"] = "tokat", ["planlanan_baslangic"] = Ys.ZamanMetin(yarin.AddHours(-1)) });

        Kayit Yuk(Kayit? ek = null) => new Kayit { ["yukleme_il"] = "sivas", ["bosaltma_il"] = "tokat", ["yukleme_zamani"] = Ys.ZamanMetin(yarin), ["agirlik_kg"] = 6000 }.Birlestir(ek);
        var oneriler = Ys.Eslestir(app, Yuk());
        // kucuk (5000 kg < 6000), muayene and the vehicle in maintenance are filtered out; tam and
        // frigo tie at 100 ahead of uzak.
        Assert.Equal([tam, frigo, uzak, mesgul], oneriler.Select(o => o.AracId)); // bakımdaki önerilmez
        // uzak must run empty from tokat to sivas: 70 points plus the empty-km share 30 × (1 −
        // km/400), rounded half away from zero.
        var uzakPuan = (int)Math.Round(70 + 30 * (1 - Ys.MesafeKm("tokat", "sivas") / 400.0), MidpointRounding.AwayFromZero);
        Assert.Equal([100, 100, uzakPuan, 85], oneriler.Select(o => o.Puan));
        // 35 + 20 + 30 + 15 = 100; 6000 of 10 000 kg is 60 %.
        Assert.Equal(["Kasa uygun (+35).", "Kapasite kullanımı %60 (+20).", "Boş km ~0 (+30).", "Zamanında müsait (+15)."], oneriler[0].Nedenler);
        Assert.Equal((10000m, 3), (oneriler[0].Istiab, oneriler[0].Yas));
        Assert.Equal(90, Ys.Eslestir(app, Yuk(new Kayit { ["agirlik_kg"] = 3000 })).Single(o => o.AracId == tam).Puan); // %30 doluluk: 20 × 0,5
        Assert.Equal([frigo], Ys.Eslestir(app, Yuk(new Kayit { ["gerekli_kasa_tipi"] = "frigo" })).Select(o => o.AracId));
        var gebze = Arac("58 A 9", "Gebze"); // il değil: konum bilinmiyor
        Assert.Equal((70, "Son konum bilinmiyor (+0)."), Ys.Eslestir(app, Yuk()).Where(o => o.AracId == gebze).Select(o => (o.Puan, o.Nedenler[2])).Single());
        Arac("58 A 8", "sivas", new Kayit { ["adr_uygun"] = 1 }); // ADR dorse, şoförün SRC5'i ya da sertifikası yok
        Assert.Empty(Ys.Eslestir(app, Yuk(new Kayit { ["adr"] = 1 })));

        // Reddedilen atama yeni seferi de geri alır.
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Test Müşteri", ["tur"] = "musteri" });
        var yuk = app.Kaydet("yuk", Yuk(new Kayit { ["cari_id"] = cari }));
        var seferSayisi = app.Say("sefer", new Kosul());
        // The capacity and inspection rejections both roll back the trip created along the way,
        // and the load stays waiting.
        Assert.Contains("kapasite", Assert.Throws<Hata>(() => Ys.PlanlaSeferOlustur(app, yuk, kucuk)).Message);
        Assert.Contains("muayene", Assert.Throws<Hata>(() => Ys.PlanlaSeferOlustur(app, yuk, muayene)).Message);
        Assert.Equal(seferSayisi, app.Say("sefer", new Kosul()));
        Assert.Equal("bekliyor", app.Bul("yuk", yuk)!.Metin("durum"));
    }

    [Fact]
    public void Yaslandirma_kovalari_ve_bagsiz_tahsilatin_en_eski_faturadan_dusulmesi()
    {
        var app = Ortam.Yeni();
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Yaşlandırma A.Ş.", ["tur"] = "musteri", ["vade_gun"] = 30 });
        // Each invoice has one net line of 1000 at 20 % VAT, so 1200 is payable; it is dated
        // gunOnce days back, so with a 30-day term the delay is gunOnce − 30.
        long Fatura(int gunOnce)
        {
            var y = app.Kaydet("yuk", new Kayit { ["cari_id"] = cari, ["yukleme_il"] = "sivas", ["bosaltma_il"] = "tokat", ["agirlik_kg"] = 1000, ["navlun_tutari"] = 1000, ["durum"] = "teslim_edildi" });
            return app.Kaydet("fatura", new Kayit { ["cari_id"] = cari, ["fatura_tarihi"] = Ys.GunMetin(Saat.Bugun.AddDays(-gunOnce)), ["durum"] = "kesildi" }, null,
                kalemler: [new Kayit { ["yuk_id"] = y, ["miktar"] = 1, ["birim_fiyat"] = 1000, ["kdv_orani"] = 20 }]);
        }
        void Tahsilat(decimal tutar) => app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["hareket_tipi"] = "tahsilat", ["hesap"] = "banka", ["cari_id"] = cari, ["tutar"] = tutar });
        var yeni = Fatura(10);
        var orta = Fatura(75);
        var eski = Fatura(130);
        Tahsilat(1000m);
        // The unlinked 1000 goes to the oldest invoice first: 1200 − 1000 = 200. The delays are
        // 130 − 30 = 100, 75 − 30 = 45 and 10 − 30 = −20.
        Assert.Equal([(eski, 100, 200m), (orta, 45, 1200m), (yeni, -20, 1200m)], Ys.CariAcikFaturalar(app, cari).Select(f => (f.Id, f.Gecikme, f.Kalan)));
        // 1400 clears the 200 left on the oldest invoice and the 1200 on the middle one, leaving
        // only the newest at 1200.
        Tahsilat(1400m);
        Assert.Equal([yeni], Ys.CariAcikFaturalar(app, cari).Select(f => f.Id));
        Assert.Equal(1200m, Ys.CariBakiye(app, cari));
    }

    [Fact]
    public void KalanSure_esikleri()
    {
        // The extra 30 seconds keeps the time that passes during the test from lowering the minute
        // shown.
        string Z(double saat) => Ys.ZamanMetin(Ys.Simdi.AddHours(saat).AddSeconds(30));
        // No deadline shows grey; two hours or more left is green, 1.5 hours is yellow, and a
        // passed deadline is red.
        Assert.Equal(("son süre yok", "gri"), Ys.KalanSure(null));
        Assert.Equal(("1 gün 2 sa kaldı", "yesil"), Ys.KalanSure(Z(26)));
        Assert.Equal(("2 sa 0 dk kaldı", "yesil"), Ys.KalanSure(Z(2)));
        Assert.Equal(("1 sa 30 dk kaldı", "sari"), Ys.KalanSure(Z(1.5)));
        // −3.16 h is 3 h 9.6 min; with the 30 s added it is 3 h 9 min 6 s, shown as 3 sa 9 dk.
        Assert.Equal(("3 sa 9 dk geçti", "kirmizi"), Ys.KalanSure(Z(-3.16)));
    }
}
