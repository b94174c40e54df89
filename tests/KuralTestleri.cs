/*
 * Tests the sector's record rules at three levels. Each test registered in Davranis.Testler runs
 * as its own theory case. Demo_firma_sonuclari checks the totals of the seeded demo firm against
 * numbers worked out by hand. The remaining facts each build a small fixture with Kur and push one
 * table's rules through Kaydet and Sil. Kurulum holds the app with one customer, one vehicle and
 * one driver, and its helpers save minimal rows so that each test sets only the fields it checks.
 * A broken rule surfaces as a Hata, and the fixture's Hata helper returns its message so the test
 * can match a key phrase.
 */
using CY.Veri;
using Xunit;

namespace YukSeferPro.Tests;

/// <summary>Kayıt kuralları: sektörün kendi testleri, demo firmanın sonuçları ve sektör testlerinin değmediği kurallar.</summary>
public class KuralTestleri
{
    /// <summary>
    /// The app built here is used only to read the test names; every theory case then builds its
    /// own fresh app, so records from one sector test never reach another.
    /// </summary>
    public static TheoryData<string> SektorTestleri()
    {
        var d = new TheoryData<string>();
        foreach (var (ad, _) in Ortam.Yeni().Davranis.Testler) d.Add(ad);
        return d;
    }

    [Theory]
    [MemberData(nameof(SektorTestleri))]
    public void Sektor_testi(string ad)
    {
        var app = Ortam.Yeni();
        // Single throws if no registered test, or more than one, has this name.
        app.Davranis.Testler.Single(t => t.Ad == ad).Govde(app);
    }

    [Fact]
    public void Demo_firma_sonuclari()
    {
        var app = Ortam.Demo();
        // Customers are found by title prefix; Single fails if the prefix matches none or several.
        long Cari(string bas) => app.Listele("cari").Single(c => c.Metin("unvan").StartsWith(bas)).Id;
        long Arac(string plaka) => app.Listele("arac", new Kosul { ["plaka"] = plaka }).Single().Id;
        Kayit Sefer(string plaka, string varis, string durum) =>
            app.Listele("sefer", new Kosul { ["arac_id"] = Arac(plaka), ["varis_il"] = varis, ["durum"] = durum }).Single();
        Kayit Fatura(string cari, string durum = "kesildi") => app.Listele("fatura", new Kosul { ["cari_id"] = Cari(cari), ["durum"] = durum }).Single();
        // Expected values use the same Ys.Yuvarla rounding as the rules, so they match to the
        // cent.
        decimal Y(decimal x) => Ys.Yuvarla(x);

        // Kapanan seferlerin kârı: kalemlerin toplamı; elle hesaplanan örnekler.
        var kapanan = app.Listele("sefer", new Kosul { ["durum"] = "kapandi" });
        Assert.Equal(11, kapanan.Count);
        // Net profit is revenue minus fuel, other costs, fixed-cost share, bonus and allowance;
        // the subcontractor freight is subtracted only when calisma_sekli is taseron.
        Assert.All(kapanan, s => Assert.Equal(s.Ondalik("toplam_gelir") - s.Ondalik("yakit_gideri") - s.Ondalik("diger_masraf") - s.Ondalik("sabit_maliyet_payi")
            - s.Ondalik("sofor_primi") - s.Ondalik("harcirah") - (s.Metin("calisma_sekli") == "taseron" ? s.Ondalik("taseron_navlun") : 0), s.Ondalik("net_kar")));
        Assert.All(kapanan, s => Assert.Equal("bildirildi", s.Metin("uetds_durum")));
        // G2: Uludağ sefer başı 16 500; otoyol 2 180 (%20) + yemek 420 (%10) KDV'siz; Ramazan 750 prim, 4,5 saat → 1 gün × 600.
        var g2 = Sefer("16 AHL 101", "istanbul", "kapandi");
        var yakit = app.Listele("sefer_masraf", new Kosul { ["sefer_id"] = g2.Id, ["masraf_turu"] = "yakit" }).Single().Ondalik("tutar_kdv_dahil");
        // Other costs are counted without VAT: 2 180 / 1,2 + 420 / 1,1 = 1 816,67 + 381,82 = 2
        // 198,49.
        Assert.Equal((16500m, 2198.49m, 750m, 600m), (g2.Ondalik("toplam_gelir"), g2.Ondalik("diger_masraf"), g2.Ondalik("sofor_primi"), g2.Ondalik("harcirah")));
        // With 20% VAT, the VAT part of a VAT-inclusive amount is one sixth of it, so the fuel
        // cost is the receipt without VAT; the fixed-cost share is real km times 8,2143, rounded.
        Assert.Equal((yakit - Y(yakit / 6), Y(g2.Ondalik("gercek_km") * 8.2143m)), (g2.Ondalik("yakit_gideri"), g2.Ondalik("sabit_maliyet_payi")));
        // G5 (ADR): navlunun %4'ü prim, 24,5 saat → 2 gün × 650 harcırah; U-ETDS 8 saat sonra bildirildi: geç.
        var g5 = Sefer("16 AHL 103", "mersin", "kapandi");
        // 46 000 × 4% = 1 840 bonus; 24,5 hours count as 2 days, 2 × 650 = 1 300.
        Assert.Equal((46000m, 1840m, 1300m, 1L), (g5.Ondalik("toplam_gelir"), g5.Ondalik("sofor_primi"), g5.Ondalik("harcirah"), g5.Tam("uetds_gec")));
        // G5 is the only late report in the demo.
        Assert.Single(app.Listele("sefer", new Kosul { ["uetds_gec"] = 1 }));

        // Taşeron sefer: genel km tarifesi 385 km × 46 = 17 710; firmaya kalan 17 710 − 12 500.
        var g8 = Sefer("34 HOZ 107", "ankara", "kapandi");
        // The margin is net over revenue: 5 210 / 17 710 ≈ 29,42%. No fuel or fixed cost is
        // charged on a subcontracted trip.
        Assert.Equal(("taseron", Cari("Öztürk"), 17710m, 0m, 0m, 5210m, 29.42m), (g8.Metin("calisma_sekli"), g8.Tam("taseron_cari_id"), g8.Ondalik("toplam_gelir"),
            g8.Ondalik("yakit_gideri"), g8.Ondalik("sabit_maliyet_payi"), g8.Ondalik("net_kar"), g8.Ondalik("kar_marji")));
        Assert.Equal(0m, Ys.CariBakiye(app, Cari("Öztürk"))); // 12 500 navlun borcu, 12 500 ödendi

        // 30 saat bekleme: Ege tarifesi 24 saat ücretsiz, başlayan gün 4 000; reddedilen 1 650 otel gideri sayılmaz.
        var g13 = Sefer("16 AHL 102", "bursa", "tamamlandi");
        var y13 = app.Listele("yuk", new Kosul { ["sefer_id"] = g13.Id }).Single();
        // The 6 hours past the free 24 start one new day, so the waiting fee is 4 000, and trip
        // revenue includes it. Other costs are 1 420 / 1,2 = 1 183,33.
        Assert.Equal((4000m, 25000m, Y(1420m / 1.2m)), (y13.Ondalik("bekleme_ucreti"), g13.Ondalik("toplam_gelir"), g13.Ondalik("diger_masraf")));

        // Hasarlı kısmi teslim: %90 teslim, sefer yine tamamlanıp kapandı; yakıt tüketimi hedefin %30 üstü: fiş şüpheli.
        var kismi = app.Listele("teslim_kaydi", new Kosul { ["olay_turu"] = "kismi_teslim" }).Single();
        var y10 = app.Bul("yuk", kismi.Tam("yuk_id"))!;
        Assert.Equal((1L, 16650m, "faturalandi", "kapandi"), (kismi.Tam("eksik_hasar"), kismi.Ondalik("teslim_miktar"), y10.Metin("durum"), app.Bul("sefer", kismi.Tam("sefer_id"))!.Metin("durum")));
        // The demo has exactly one suspicious receipt, and it belongs to the trip with the partial
        // delivery.
        var supheli = app.Listele("sefer_masraf", new Kosul { ["supheli"] = 1 }).Single();
        Assert.Equal((kismi.Tam("sefer_id"), "yakit"), (supheli.Tam("sefer_id"), supheli.Metin("masraf_turu")));

        // Faturalar: KDV %20, 2/10 tevkifat; kalan tahsilatları izler.
        var korfez = Fatura("Körfez");
        // The remaining amount is payable minus collected: 53 360 − 30 000 = 23 360.
        Assert.Equal((53360m, 30000m, 23360m), (korfez.Ondalik("odenecek_tutar"), Ys.FaturaTahsil(app, korfez.Id), korfez.Ondalik("kalan")));
        var gemlik = Fatura("Gemlik"); // 26 ton × 820 = 21 320
        // 21 320 × 20% = 4 264 VAT; 2/10 of it, 852,8, is withheld, so payable is 21 320 + 4 264 −
        // 852,8 = 24 731,2.
        Assert.Equal((852.8m, 24731.2m, 24731.2m), (gemlik.Ondalik("tevkif_edilen_kdv"), gemlik.Ondalik("odenecek_tutar"), gemlik.Ondalik("kalan")));
        var inegol = Fatura("İnegöl"); // tevkifatsız cari: (22 000 asgari + 1 500 hamaliye) × 1,2, çekle ödendi
        Assert.Equal((0L, 28200m, 0m), (inegol.Tam("tevkifat_pay"), inegol.Ondalik("odenecek_tutar"), inegol.Ondalik("kalan")));
        var taslak = Fatura("Uludağ", "taslak"); // 4 560 < 12 000: tevkifat yok
        Assert.Equal((0m, 4560m, 4560m), (taslak.Ondalik("tevkif_edilen_kdv"), taslak.Ondalik("odenecek_tutar"), taslak.Ondalik("kalan")));
        // Uludağ's issued invoice, as opposed to its draft, is fully paid.
        Assert.Equal(0m, Fatura("Uludağ").Ondalik("kalan"));

        // Bakımdaki araç, veresiye servis ve yakıt borçları; iptal edilen seferin yükü havuza döndü.
        var a8 = app.Bul("arac", Arac("16 AHL 108"))!;
        Assert.Equal(("bakimda", "izmir"), (a8.Metin("durum"), a8.Metin("son_konum_il")));
        Assert.True(Ys.EvrakUyariSayisi(app, "arac_id", a8.Id) > 0);
        // Unpaid supplier debts give negative customer balances.
        Assert.Equal((-18500m, -11760m), (Ys.CariBakiye(app, Cari("Bursa Ağır")), Ys.CariBakiye(app, Cari("Nilüfer Petrol"))));
        var iptal = app.Listele("sefer", new Kosul { ["durum"] = "iptal" }).Single();
        Assert.Equal(("bekliyor", 0m), (iptal.Metin("uetds_durum"), iptal.Ondalik("net_kar")));
        // The load of the cancelled trip is back in the pool: waiting, with no trip set.
        Assert.Contains(app.Listele("yuk", new Kosul { ["durum"] = "bekliyor", ["sefer_id"] = null }), y => y.Ondalik("navlun_tutari") == 17500m);
    }

    // ---------------- kurallar, tablo tablo ----------------

    sealed record Kurulum(Uygulama App, long Cari, long Arac, long Sofor)
    {
        /// <summary>
        /// Each load runs from sivas to tokat with 1 000 kg; the freight defaults to 10 000, and
        /// the trip and status stay empty unless given.
        /// </summary>
        public long Yuk(decimal navlun = 10000, long? sefer = null, string? durum = null, long? cari = null) => App.Kaydet("yuk", new Kayit
        {
            ["cari_id"] = cari ?? Cari, ["yukleme_il"] = "sivas", ["bosaltma_il"] = "tokat", ["yukleme_zamani"] = Tr.Simdi(), ["agirlik_kg"] = 1000,
            ["navlun_tutari"] = navlun, ["sefer_id"] = sefer, ["durum"] = durum,
        });
        public long Sefer() => App.Kaydet("sefer", new Kayit { ["arac_id"] = Arac, ["cikis_il"] = "sivas", ["varis_il"] = "tokat", ["planlanan_baslangic"] = Tr.Simdi() });
        /// <summary>
        /// zaman defaults to the current time; km and the load are optional because not every event
        /// type needs them.
        /// </summary>
        public long Olay(long sefer, string tur, long? yuk = null, long? km = null, string? zaman = null) => App.Kaydet("teslim_kaydi", new Kayit
        {
            ["sefer_id"] = sefer, ["yuk_id"] = yuk, ["olay_turu"] = tur, ["km_sayac"] = km, ["teslim_alan_ad"] = "Alıcı", ["olay_zamani"] = zaman ?? Tr.Simdi(),
        });
        public long Masraf(long sefer, string tur, decimal tutar, decimal kdv, string? onay = null, decimal? litre = null, string odeme = "firma_karti") => App.Kaydet("sefer_masraf", new Kayit
        {
            ["sefer_id"] = sefer, ["masraf_turu"] = tur, ["tutar_kdv_dahil"] = tutar, ["kdv_orani"] = kdv, ["onay_durumu"] = onay, ["litre"] = litre, ["odeme_sekli"] = odeme,
        });
        /// <summary>
        /// Saves the invoice header together with one freight line for the given load.
        /// </summary>
        public long Fatura(long yuk, decimal fiyat, string durum = "taslak", string? tevkifat = null, long? cari = null) => App.Kaydet("fatura",
            new Kayit { ["cari_id"] = cari ?? Cari, ["durum"] = durum, ["tevkifat"] = tevkifat }, null,
            [new Kayit { ["yuk_id"] = yuk, ["kalem_turu"] = "navlun", ["birim_fiyat"] = fiyat }]);
        public Kayit Bul(string tablo, long id) => App.Bul(tablo, id)!;
        /// <summary>
        /// Fails the test unless the action throws a Hata; it returns the message so callers can
        /// match a phrase.
        /// </summary>
        public string Hata(Action islem) => Assert.Throws<Hata>(islem).Message;
    }

    /// <summary>
    /// The customer's withholding flag is a parameter because the Kasa test needs an invoice that
    /// has no withholding.
    /// </summary>
    static Kurulum Kur(int tevkifat = 1)
    {
        var app = Ortam.Yeni();
        long cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Kural A.Ş.", ["tur"] = "musteri", ["vade_gun"] = 15, ["tevkifat_uygula"] = tevkifat, ["aktif"] = 1 });
        long sofor = app.Kaydet("sofor", new Kayit { ["ad_soyad"] = "Kural Şoför", ["durum"] = "aktif", ["prim_tipi"] = "yok" });
        long arac = app.Kaydet("arac", new Kayit
        {
            ["plaka"] = "58 KR 1", ["arac_tipi"] = "kamyonet", ["kasa_tipi"] = "kapali_kasa", ["istiab_kg"] = 5000, ["depo_litre"] = 80, ["hedef_tuketim_l100"] = 10,
            ["km_sayac"] = 1000, ["varsayilan_sofor_id"] = sofor, ["son_konum_il"] = "sivas",
        });
        return new Kurulum(app, cari, arac, sofor);
    }

    [Fact]
    public void Yuk_silme_iptal_ve_fatura_kilidi()
    {
        var k = Kur();
        // A load with no trip can be deleted.
        k.App.Sil("yuk", k.Yuk());
        long s = k.Sefer(), y1 = k.Yuk(6000, s), y2 = k.Yuk(4000, s);
        Assert.Equal(10000m, k.Bul("sefer", s).Ondalik("toplam_gelir"));
        // Cancelling y2 detaches it from the trip, so revenue falls from 6 000 + 4 000 to 6 000.
        k.App.Kaydet("yuk", new Kayit { ["durum"] = "iptal" }, y2);
        Assert.True(k.Bul("yuk", y2).Bos("sefer_id"));
        Assert.Equal(6000m, k.Bul("sefer", s).Ondalik("toplam_gelir"));
        // The loading event moves y1 to yuklendi, after which it can neither be deleted nor
        // cancelled.
        k.Olay(s, "yukleme", km: 1000);
        Assert.Equal("yuklendi", k.Bul("yuk", y1).Metin("durum"));
        Assert.Contains("silinemez", k.Hata(() => k.App.Sil("yuk", y1)));
        Assert.Contains("iptal edilemez", k.Hata(() => k.App.Kaydet("yuk", new Kayit { ["durum"] = "iptal" }, y1)));

        long yf = k.Yuk(5000, durum: "teslim_edildi");
        k.Fatura(yf, 5000);
        // Once the load is invoiced, its freight is locked and it can't be deleted.
        Assert.Contains("faturalanmış", k.Hata(() => k.App.Kaydet("yuk", new Kayit { ["navlun_tutari"] = 6000 }, yf)));
        Assert.Contains("silinemez", k.Hata(() => k.App.Sil("yuk", yf)));
    }

    [Fact]
    public void Sefer_silme_durum_iptal_ve_kapanis()
    {
        var k = Kur();
        long s1 = k.Sefer(), y1 = k.Yuk(sefer: s1);
        // Status can't be set to yolda directly; only cancellation or closing can be chosen by
        // hand.
        Assert.Contains("iptal ya da kapanış", k.Hata(() => k.App.Kaydet("sefer", new Kayit { ["durum"] = "yolda" }, s1)));
        // Deleting a trip that has not started returns its loads to the pool.
        k.App.Sil("sefer", s1);
        Assert.Equal(("bekliyor", true), (k.Bul("yuk", y1).Metin("durum"), k.Bul("yuk", y1).Bos("sefer_id")));

        long s = k.Sefer(), y = k.Yuk(sefer: s);
        k.Olay(s, "yukleme", km: 1000);
        Assert.Contains("silinebilir", k.Hata(() => k.App.Sil("sefer", s)));
        k.Olay(s, "teslim", y, km: 1120);
        Assert.Contains("iptal edilemez", k.Hata(() => k.App.Kaydet("sefer", new Kayit { ["durum"] = "iptal" }, s)));
        long m = k.Masraf(s, "park", 120, 20, "bekliyor");
        // Closing is refused while an expense still waits for approval; it succeeds once that
        // expense is approved.
        Assert.Contains("onay bekleyen", k.Hata(() => k.App.Kaydet("sefer", new Kayit { ["uetds_ref"] = "R-1", ["durum"] = "kapandi" }, s)));
        k.App.Kaydet("sefer_masraf", new Kayit { ["onay_durumu"] = "onaylandi" }, m);
        k.App.Kaydet("sefer", new Kayit { ["uetds_ref"] = "R-1", ["durum"] = "kapandi" }, s);
        // Real km is delivery km minus loading km, 1 120 − 1 000 = 120, and the vehicle's odometer
        // takes the delivery value.
        Assert.Equal((120L, 1120L), (k.Bul("sefer", s).Tam("gercek_km"), k.Bul("arac", k.Arac).Tam("km_sayac")));
        // A closed trip locks its own fields and its expenses: editing, deleting an expense and
        // adding one are all refused.
        Assert.Contains("kapanmış", k.Hata(() => k.App.Kaydet("sefer", new Kayit { ["planlanan_km"] = 500 }, s)));
        Assert.Contains("silinemez", k.Hata(() => k.App.Sil("sefer_masraf", m)));
        Assert.Contains("kapanmış", k.Hata(() => k.Masraf(s, "park", 50, 20)));
    }

    [Fact]
    public void Olay_silme_geri_alir_ve_bekleme_sirasi()
    {
        var k = Kur();
        long s = k.Sefer(), y = k.Yuk(sefer: s);
        long yukleme = k.Olay(s, "yukleme", km: 1000);
        // An end of waiting is refused when no start of waiting was recorded.
        Assert.Contains("Bekleme başladı", k.Hata(() => k.Olay(s, "bekleme_bitti", y)));
        var bas = DateTime.Now.AddHours(-40);
        k.Olay(s, "bekleme_basladi", y, zaman: Ys.ZamanMetin(bas));
        long bitti = k.Olay(s, "bekleme_bitti", y, zaman: Ys.ZamanMetin(bas.AddHours(26)));
        // This pins the fee for a 26-hour wait at the fixture's customer.
        Assert.Equal(3000m, k.Bul("yuk", y).Ondalik("bekleme_ucreti"));
        // Deleting the end event sets the waiting fee back to 0.
        k.App.Sil("teslim_kaydi", bitti);
        Assert.Equal(0m, k.Bul("yuk", y).Ondalik("bekleme_ucreti"));

        long teslim = k.Olay(s, "teslim", y, km: 1090);
        Assert.Equal(("tamamlandi", 1090L, "musait"), (k.Bul("sefer", s).Metin("durum"), k.Bul("sefer", s).Tam("bitis_km"), k.Bul("arac", k.Arac).Metin("durum")));
        // Each deleted event rolls back its effects: after the delivery the trip is back on the
        // road, bitis_km is cleared, the load is loaded again and the vehicle is on a trip.
        k.App.Sil("teslim_kaydi", teslim);
        Assert.Equal(("yolda", true, "yuklendi", "seferde"), (k.Bul("sefer", s).Metin("durum"), k.Bul("sefer", s)["bitis_km"] == null, k.Bul("yuk", y).Metin("durum"), k.Bul("arac", k.Arac).Metin("durum")));
        // Deleting the loading event returns the trip to planned, clears the U-ETDS deadline and
        // sets the load back to planned.
        k.App.Sil("teslim_kaydi", yukleme);
        var sefer = k.Bul("sefer", s);
        Assert.Equal(("planlandi", "bekliyor", true, "planlandi"), (sefer.Metin("durum"), sefer.Metin("uetds_durum"), sefer.Bos("uetds_son_zaman"), k.Bul("yuk", y).Metin("durum")));
    }

    [Fact]
    public void Ilk_yukleme_duzeltilince_baslangic_uetds_son_suresi_ve_gercek_km_izler()
    {
        var k = Kur();
        long s = k.Sefer(), y = k.Yuk(sefer: s);
        var bas = Saat.Simdi.AddHours(-3);
        long yukleme = k.Olay(s, "yukleme", km: 1050, zaman: Ys.ZamanMetin(bas));
        k.Olay(s, "teslim", y, km: 1300);
        // Correcting the first loading to km 1 100 and one hour later moves the start time, moves
        // the U-ETDS deadline to four hours after it, and makes real km 1 300 − 1 100 = 200.
        k.App.Kaydet("teslim_kaydi", new Kayit { ["km_sayac"] = 1100, ["olay_zamani"] = Ys.ZamanMetin(bas.AddHours(1)) }, yukleme);
        var sefer = k.Bul("sefer", s);
        Assert.Equal((1100L, Ys.ZamanMetin(bas.AddHours(1)), Ys.ZamanMetin(bas.AddHours(5)), 200m),
            (sefer.Tam("baslangic_km"), sefer.Metin("baslangic_zamani"), sefer.Metin("uetds_son_zaman"), sefer.Ondalik("gercek_km")));
    }

    [Fact]
    public void Adr_yuku_sefere_eklenirken_sertifika_ve_adr_evraki_gecerli_olmali()
    {
        var k = Kur();
        k.App.Kaydet("arac", new Kayit { ["adr_uygun"] = 1 }, k.Arac);
        long s = k.Sefer(), y = k.Yuk();
        void Evrak(string ait, string tur, int gun) => k.App.Kaydet("evrak", new Kayit
        {
            ["ait_oldugu"] = ait, [ait + "_id"] = ait == "arac" ? k.Arac : k.Sofor, ["evrak_turu"] = tur, ["bitis_tarihi"] = Ys.GunMetin(Saat.Bugun.AddDays(gun)),
        });
        void Ekle() => k.App.Kaydet("yuk", new Kayit { ["adr"] = 1, ["sefer_id"] = s }, y);
        // A driver certificate that expired yesterday blocks the ADR load, and so does an expired
        // vehicle approval; only with both valid for 365 days is the load accepted.
        Evrak("sofor", "adr_sertifikasi", -1);
        Assert.Contains("SRC5 belgesi ya da ADR sertifikası yok", k.Hata(Ekle));
        Evrak("sofor", "adr_sertifikasi", 365);
        Evrak("arac", "adr_uygunluk", -1);
        Assert.Contains("ADR uygunluk belgesi süresi", k.Hata(Ekle));
        Evrak("arac", "adr_uygunluk", 365);
        Ekle();
        Assert.Equal(s, k.Bul("yuk", y).Tam("sefer_id"));
    }

    [Fact]
    public void Adiyla_yazilan_il_anahtarla_saklanir_ve_tarifesini_bulur()
    {
        var k = Kur();
        k.App.Kaydet("navlun_tarife", new Kayit { ["cikis_il"] = "istanbul", ["varis_il"] = "bursa", ["fiyat_tipi"] = "sefer_basi", ["birim_fiyat"] = 9000 });
        var y = k.Bul("yuk", k.App.Kaydet("yuk", new Kayit { ["cari_id"] = k.Cari, ["yukleme_il"] = "İstanbul", ["bosaltma_il"] = "Bursa", ["agirlik_kg"] = 1000 }));
        // The province is saved by its lowercase key, whose plate code is 34, and the flat
        // per-trip tariff of 9 000 becomes the freight.
        Assert.Equal(("istanbul", "bursa", 9000m, "34"), (y.Metin("yukleme_il"), y.Metin("bosaltma_il"), y.Ondalik("navlun_tutari"), Ys.Iller[y.Metin("yukleme_il")].Kod));
    }

    [Fact]
    public void Masraf_kdv_onay_supheli_ve_yakit_tahmini()
    {
        var k = Kur();
        k.App.AyarYaz("guncel_motorin", 48);
        long s = k.Sefer();
        var sefer = k.Bul("sefer", s); // fiş yok: km × 10 l/100 km × 48 ₺ (KDV'siz 40 ₺)
        // With no fuel receipt the cost is an estimate: planned km × 10 / 100 × 40 = km × 4, with
        // 48 / 1,2 = 40 as the price without VAT.
        Assert.Equal((1L, Ys.Yuvarla(sefer.Ondalik("planlanan_km") * 4m)), (sefer.Tam("yakit_tahmini"), sefer.Ondalik("yakit_gideri")));
        k.Olay(s, "yukleme", km: 1000);
        k.Masraf(s, "yemek_konaklama", 1100, 10);
        k.Masraf(s, "otoyol_kopru", 240, 20, "bekliyor");
        k.Masraf(s, "yemek_konaklama", 500, 10, "reddedildi");
        // 1 100 / 1,1 = 1 000 plus the pending 240 / 1,2 = 200 gives 1 200; the rejected 500 is
        // left out.
        Assert.Equal(1200m, k.Bul("sefer", s).Ondalik("diger_masraf"));
        long fis = k.Masraf(s, "yakit", 4800, 20, litre: 100);
        // The real receipt replaces the estimate: 4 800 / 1,2 = 4 000. This 100-litre receipt is
        // flagged, while the 50-litre one below is not.
        Assert.Equal((1L, 4000m, 0L), (k.Bul("sefer_masraf", fis).Tam("supheli"), k.Bul("sefer", s).Ondalik("yakit_gideri"), k.Bul("sefer", s).Tam("yakit_tahmini")));
        Assert.Equal(0L, k.Bul("sefer_masraf", k.Masraf(s, "yakit", 2400, 20, litre: 50)).Tam("supheli"));
        // The expense takes its vehicle and driver from the trip.
        Assert.Equal((k.Arac, k.Sofor), (k.Bul("sefer_masraf", fis).Tam("arac_id"), k.Bul("sefer_masraf", fis).Tam("sofor_id")));
    }

    [Fact]
    public void Fatura_tevkifat_alt_sinir_ve_durumlar()
    {
        var k = Kur();
        var f = k.Bul("fatura", k.Fatura(k.Yuk(durum: "teslim_edildi"), 5000)); // 6 000 < 12 000
        // 5 000 + 1 000 VAT = 6 000 is below 12 000, so nothing is withheld; with tevkifat "yok"
        // 20 000 gives the full 24 000.
        Assert.Equal((1000m, 0L, 0m, 6000m), (f.Ondalik("kdv_tutari"), f.Tam("tevkifat_pay"), f.Ondalik("tevkif_edilen_kdv"), f.Ondalik("odenecek_tutar")));
        Assert.Equal(24000m, k.Bul("fatura", k.Fatura(k.Yuk(durum: "teslim_edildi"), 20000, tevkifat: "yok")).Ondalik("odenecek_tutar"));
        Assert.Contains("teslim edilmemiş", k.Hata(() => k.Fatura(k.Yuk(), 1000)));

        long y = k.Yuk(durum: "teslim_edildi"), fid = k.Fatura(y, 20000, "kesildi");
        // 20 000 + 4 000 VAT − 800 withheld (2/10) = 23 200.
        Assert.Equal((23200m, 23200m), (k.Bul("fatura", fid).Ondalik("odenecek_tutar"), k.Bul("fatura", fid).Ondalik("kalan")));
        Assert.Contains("silinemez", k.Hata(() => k.App.Sil("fatura", fid)));
        Assert.Contains("taslağa", k.Hata(() => k.App.Kaydet("fatura", new Kayit { ["durum"] = "taslak" }, fid)));
        // Cancelling an issued invoice frees its load, which is again delivered and has no
        // invoice, and sets the remaining amount to 0.
        k.App.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, fid);
        Assert.Equal(("teslim_edildi", true, 0m), (k.Bul("yuk", y).Metin("durum"), k.Bul("yuk", y).Bos("fatura_id"), k.Bul("fatura", fid).Ondalik("kalan")));
    }

    [Fact]
    public void Kasa_tahsilat_ve_sofor_avansi()
    {
        var k = Kur(tevkifat: 0);
        long fid = k.Fatura(k.Yuk(durum: "teslim_edildi"), 10000, "kesildi");
        long Tahsilat(decimal tutar, long fatura) => k.App.Kaydet("kasa_hareket", new Kayit { ["hareket_tipi"] = "tahsilat", ["fatura_id"] = fatura, ["tutar"] = tutar, ["hesap"] = "banka" });
        long t = Tahsilat(5000, fid);
        // The collection takes its customer from the invoice; 12 000 − 5 000 leaves 7 000.
        Assert.Equal((7000m, 5000m, k.Cari), (k.Bul("fatura", fid).Ondalik("kalan"), k.Bul("kasa_hareket", t).Ondalik("giris"), k.Bul("kasa_hareket", t).Tam("cari_id")));
        // 8 000 would exceed the 7 000 still open; collecting against a draft invoice is refused.
        Assert.Contains("aşıyor", k.Hata(() => Tahsilat(8000, fid)));
        Assert.Contains("kesilmiş", k.Hata(() => Tahsilat(100, k.Fatura(k.Yuk(durum: "teslim_edildi"), 1000))));
        Assert.Contains("iptal edilemez", k.Hata(() => k.App.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, fid)));
        Assert.Equal(7000m, Ys.CariBakiye(k.App, k.Cari));
        // Deleting the collection restores the full 12 000.
        k.App.Sil("kasa_hareket", t);
        Assert.Equal(12000m, k.Bul("fatura", fid).Ondalik("kalan"));

        long s = k.Sefer();
        k.App.Kaydet("kasa_hareket", new Kayit { ["hareket_tipi"] = "sofor_avans", ["sefer_id"] = s, ["tutar"] = 3000, ["hesap"] = "kasa" });
        long iade = k.App.Kaydet("kasa_hareket", new Kayit { ["hareket_tipi"] = "sofor_iade", ["sofor_id"] = k.Sofor, ["tutar"] = 500, ["hesap"] = "kasa" });
        k.Olay(s, "yukleme", km: 1000);
        k.Masraf(s, "yemek_konaklama", 600, 10, odeme: "sofor_nakit");
        k.Masraf(s, "park", 100, 20, "reddedildi", odeme: "sofor_nakit");
        // 3 000 advance − 500 returned − 600 paid in cash = 1 900; the rejected 100 is not
        // deducted.
        Assert.Equal((1900m, 500m), (Ys.SoforAvans(k.App, k.Sofor), k.Bul("kasa_hareket", iade).Ondalik("giris")));
    }
}
