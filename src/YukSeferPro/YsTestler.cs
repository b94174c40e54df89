/*
 * Registers end-to-end behaviour tests with a Davranis runner. Each test builds its own customer,
 * driver, trailer and tractor through Kur, saves records with app.Kaydet, reads them back with
 * app.Bul and checks the derived fields with app.Dogrula. Expected amounts are worked out from
 * sector settings read at run time, so the checks hold whatever those settings are. Rejected saves
 * are caught by HataMesaji and checked by a word in their message. The tests cover freight
 * tariffs, document expiry, load assignment limits, trip profit and closing, invoice withholding,
 * and waiting charges.
 */
using System.Globalization;
using CY.Veri;

namespace YukSeferPro;

/// <summary>Uçtan uca davranış testleri — sefer yönetimi ve fatura iş akışları.</summary>
public static class YsTestler
{
    /// <summary>
    /// Invariant culture, so decimals in failure messages always print with a dot whatever the
    /// machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Her testin kendi bağımsız verisi.</summary>
    sealed record Kurulum(long Cari, long Sofor, long Dorse, long Arac);

    /// <summary>
    /// Creates four linked records and returns their ids: a customer, a driver, a trailer, and a
    /// tractor whose default trailer and driver are the two just made. tevkifat sets the customer's
    /// withholding flag. kasa and kg set the trailer's body type and capacity, which default to
    /// tenteli and 10000 kg. The assignment test depends on these defaults.
    /// </summary>
    static Kurulum Kur(Uygulama app, int tevkifat = 0, string kasa = "tenteli", decimal kg = 10000)
    {
        // seri comes from the current vehicle count, so names and plates differ between tests.
        // Each call adds two vehicles, so 4 rows give seri 1008 and plates 1009/1010, and the next
        // call (6 rows) gives 1012 with plates 1013/1014, with no overlap.
        long seri = 1000 + app.Db.DegerTam("SELECT COUNT(*) FROM `arac`") * 2;
        long cari = app.Kaydet("cari", new Kayit
        {
            ["unvan"] = "Test Müşteri " + seri, ["tur"] = "musteri", ["tevkifat_uygula"] = tevkifat, ["vade_gun"] = 30, ["aktif"] = 1,
        });
        long sofor = app.Kaydet("sofor", new Kayit
        {
            ["ad_soyad"] = "Test Şoför " + seri, ["prim_tipi"] = "sefer_basi", ["prim_degeri"] = 750, ["gunluk_harcirah"] = 600, ["durum"] = "aktif", ["src_turleri"] = "src4",
        });
        long dorse = app.Kaydet("arac", new Kayit
        {
            ["plaka"] = "58 TS " + (seri + 1), ["arac_tipi"] = "dorse", ["kasa_tipi"] = kasa, ["istiab_kg"] = kg, ["hacim_m3"] = 80,
            ["sahiplik"] = "ozmal", ["durum"] = "musait",
        });
        // The tractor carries the default trailer and driver ids; the trip test later expects a
        // new trip to pick both up from here.
        long arac = app.Kaydet("arac", new Kayit
        {
            ["plaka"] = "58 TS " + (seri + 2), ["arac_tipi"] = "cekici", ["kasa_tipi"] = "kasasiz", ["sahiplik"] = "ozmal",
            ["hedef_tuketim_l100"] = 30, ["km_sayac"] = 100000, ["yillik_sabit_gider"] = 600000, ["yillik_hedef_km"] = 120000,
            ["varsayilan_dorse_id"] = dorse, ["varsayilan_sofor_id"] = sofor, ["durum"] = "musait", ["son_konum_il"] = "sivas",
        });
        return new Kurulum(cari, sofor, dorse, arac);
    }

    /// <summary>Testlerde kullanılan en küçük yük verisi; verilen ek alanlarla birleştirilir.</summary>
    static Kayit YukVerisi(Kurulum f, Kayit ek = null) => new Kayit
    {
        ["cari_id"] = f.Cari, ["yukleme_il"] = "sivas", ["yukleme_ilce"] = "Merkez", ["bosaltma_il"] = "tokat", ["bosaltma_ilce"] = "Merkez",
        ["yukleme_zamani"] = Tr.Simdi(), ["yuk_cinsi"] = "Test yükü", ["agirlik_kg"] = 5000,
    }.Birlestir(ek);

    /// <summary>
    /// Runs the action and returns null if it completes, or the message of a thrown Hata;
    /// exceptions of any other type are not caught and fail the test.
    /// </summary>
    static string HataMesaji(Action fn)
    {
        try
        {
            fn();
            return null;
        }
        catch (Hata ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Turns a field value into text for failure messages.
    /// </summary>
    static string M(object x) => Cevir.Metin(x);

    /// <summary>
    /// Each d.Test call registers one named test; its lambda receives the app instance the test
    /// works on.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // ---------------- Navlun motoru ----------------
        d.Test("Navlun tarifeden hesaplanır: ton başı, asgari navlun ve motorin endeksi", app =>
        {
            var f = Kur(app);
            // The expected unit price depends on the current diesel setting, so it is read here
            // rather than fixed.
            decimal motorin = app.SektorAyarOndalik("guncel_motorin");
            long t = app.Kaydet("navlun_tarife", new Kayit
            {
                ["cari_id"] = f.Cari, ["cikis_il"] = "sivas", ["varis_il"] = "tokat",
                ["fiyat_tipi"] = "ton_basi", ["birim_fiyat"] = 1000, ["min_navlun"] = 15000,
                ["yakit_endeksli"] = 1, ["baz_motorin_fiyati"] = 50, ["yakit_payi_yuzde"] = 30, ["aktif"] = 1,
            });
            // Worked example: with diesel at 60, 1000 × (1 + 0.30 × 10 / 50) = 1060, divided by 10
            // is 106, rounded and multiplied back to 1060. Dividing by 10 and multiplying back
            // rounds to tens. Math.Max keeps the price from going negative. A diesel value of zero
            // or less falls back to the base 1000.
            decimal beklenen = motorin > 0 ? Math.Max(0m, Ys.Yuvarla(1000m * (1 + 0.30m * (motorin - 50) / 50) / 10) * 10) : 1000m;

            // 24000 kg is 24 tons. The load names no tariff, so the customer-specific one must be
            // picked automatically.
            var y = app.Bul("yuk", app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 24000 })));
            app.Dogrula(y.Tam("navlun_tarife_id") == t, "Müşteriye özel tarife otomatik seçilmeli");
            app.Dogrula(Math.Abs(y.Ondalik("navlun_tutari") - 24 * beklenen) < 0.01m, $"Navlun 24 ton × {beklenen.ToString(Inv)} olmalı, bulunan: {M(y["navlun_tutari"])}");

            var y2 = app.Bul("yuk", app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 8000 })));
            // 8 tons × 1060 = 8480, which is below 15000, so the minimum freight is expected.
            // Math.Max keeps the check right if diesel pushes 8 × price above the minimum.
            app.Dogrula(Math.Abs(y2.Ondalik("navlun_tutari") - Math.Max(15000m, 8 * beklenen)) < 0.01m, "Asgari navlun uygulanmalı, bulunan: " + M(y2["navlun_tutari"]));

            // Elle geçilen navlun korunur, hesaplanan ayrıca saklanır.
            var y3 = app.Bul("yuk", app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 24000, ["navlun_tutari"] = 20000 })));
            // An entered navlun_tutari must stay unchanged, while the tariff result is still
            // written to hesaplanan_navlun.
            app.Dogrula(y3.Ondalik("navlun_tutari") == 20000m && Math.Abs(y3.Ondalik("hesaplanan_navlun") - 24 * beklenen) < 0.01m,
                "Elle girilen navlun korunmalı, hesaplanan ayrıca görünmeli");
        });

        // ---------------- Evrak uyarısı + sefere otomatik bağlama ----------------
        d.Test("Süresi geçmiş muayene sefer atamasını engeller, yenilenen evrak engeli kaldırır", app =>
        {
            var f = Kur(app);
            long evrak = app.Kaydet("evrak", new Kayit
            {
                ["ait_oldugu"] = "arac", ["arac_id"] = f.Arac, ["evrak_turu"] = "arac_muayene",
                ["bitis_tarihi"] = Ys.GunMetin(Saat.Bugun.AddDays(-1)), ["aktif"] = 1,
            });
            // A local builder, so the blocked attempt and the later successful save use identical
            // trip data.
            Kayit SeferVerisi() => new Kayit
            {
                ["arac_id"] = f.Arac, ["cikis_il"] = "sivas", ["varis_il"] = "tokat", ["planlanan_baslangic"] = Tr.Simdi(),
            };
            // The block is checked only when the evrak_engel setting is on (default 1); otherwise
            // the renewal part still runs.
            if (Ys.Evet(app.SektorAyar("evrak_engel", 1)))
            {
                string hata = HataMesaji(() => app.Kaydet("sefer", SeferVerisi()));
                app.Dogrula(hata != null && hata.Contains("muayene"), "Süresi geçmiş muayeneyle sefer engellenmeli: " + hata);
            }

            // Yenilenen evrak engeli kaldırır, eski kayıt pasif olmalı.
            app.Kaydet("evrak", new Kayit
            {
                ["ait_oldugu"] = "arac", ["arac_id"] = f.Arac, ["evrak_turu"] = "arac_muayene",
                ["bitis_tarihi"] = Ys.GunMetin(Saat.Bugun.AddDays(365)), ["aktif"] = 1,
            });
            // Saving a newer document of the same type for the same vehicle must set the expired
            // one's aktif to 0.
            app.Dogrula(app.Bul("evrak", evrak).Tam("aktif") == 0, "Yenilenen evrak eski kaydı pasif yapmalı");
            long s = app.Kaydet("sefer", SeferVerisi());
            var sef = app.Bul("sefer", s);
            app.Dogrula(sef.Tam("dorse_id") == f.Dorse && sef.Tam("sofor_id") == f.Sofor, "Aracın bağlı dorsesi ve varsayılan şoförü gelmeli");
            // Sivas–Tokat is not given a distance, so planned km must be estimated above 50 and an
            // arrival time filled in.
            app.Dogrula(sef.Ondalik("planlanan_km") > 50 && !sef.Bos("tahmini_varis"), "Planlanan km il merkezlerinden tahmin edilmeli ve tahmini varış hesaplanmalı");
        });

        // ---------------- Yük atama kuralları ----------------
        d.Test("Sefere yük eklenirken kapasite, kasa tipi ve ADR denetlenir", app =>
        {
            var f = Kur(app);
            // Starts tomorrow, so the trip is still only planned when loads are attached.
            long s = app.Kaydet("sefer", new Kayit { ["arac_id"] = f.Arac, ["cikis_il"] = "sivas", ["varis_il"] = "tokat", ["planlanan_baslangic"] = Ys.ZamanMetin(Ys.Simdi.AddDays(1)) });
            // 6000 kg on the 10000 kg trailer from Kur leaves 4000 kg free.
            long y = app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 6000, ["navlun_tutari"] = 5000, ["sefer_id"] = s }));
            app.Dogrula(app.Bul("yuk", y).Metin("durum") == "planlandi", "Sefere atanan yük \"Planlandı\" olmalı");

            // 6000 + 5000 = 11000 kg exceeds the 10000 kg capacity, so the save must fail.
            string kap = HataMesaji(() => app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 5000, ["sefer_id"] = s })));
            app.Dogrula(kap != null && kap.Contains("kapasite"), "Kapasiteyi aşan parsiyel yük reddedilmeli: " + kap);

            // The trailer is tenteli by default, so a load that needs frigo must be refused.
            string frigo = HataMesaji(() => app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 1000, ["gerekli_kasa_tipi"] = "frigo", ["sefer_id"] = s })));
            app.Dogrula(frigo != null && frigo.Contains("Frigo"), "Frigo gerektiren yük tenteli dorseye atanmamalı: " + frigo);

            // The vehicles were created without any ADR fields, so a hazardous load must be
            // refused.
            string adr = HataMesaji(() => app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 1000, ["adr"] = 1, ["un_no"] = "1824", ["sefer_id"] = s })));
            app.Dogrula(adr != null && adr.Contains("ADR"), "ADR yükü ADR uygun olmayan araca atanmamalı: " + adr);

            Kayit se = app.Bul("sefer", s);
            // Only the first load was accepted, so trip revenue must equal its 5000.
            app.Dogrula(Math.Abs(se.Ondalik("toplam_gelir") - 5000) < 0.01m, "Sefer geliri atanan yükün navlunu olmalı, bulunan: " + M(se["toplam_gelir"]));
        });

        // ---------------- Sefer kârı ----------------
        d.Test("Sefer kârı (yakıt, sabit maliyet payı, prim, harcırah) ve kapanış kuralları", app =>
        {
            var f = Kur(app);
            // Yesterday's date, so every event in this test lies in the past.
            string gun = Ys.GunMetin(Saat.Bugun.AddDays(-1));
            long s = app.Kaydet("sefer", new Kayit { ["arac_id"] = f.Arac, ["cikis_il"] = "sivas", ["varis_il"] = "tokat", ["planlanan_baslangic"] = gun + " 07:00:00", ["bos_km"] = 0 });
            long y = app.Kaydet("yuk", YukVerisi(f, new Kayit { ["agirlik_kg"] = 8000, ["navlun_tutari"] = 20000, ["yukleme_zamani"] = gun + " 07:30:00", ["sefer_id"] = s }));
            // The loading event's odometer matches the tractor's km_sayac from Kur and becomes the
            // trip's start km.
            app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = s, ["olay_turu"] = "yukleme", ["olay_zamani"] = gun + " 08:00:00", ["km_sayac"] = 100000 });

            Kayit se = app.Bul("sefer", s);
            app.Dogrula(se.Metin("durum") == "yolda" && se.Tam("baslangic_km") == 100000, "Yükleme kaydı seferi yola çıkarmalı ve başlangıç km yazmalı");
            // Either U-ETDS state is accepted; what matters is that a deadline is set.
            app.Dogrula(se.Metin("uetds_durum") is "eksik_bilgi" or "hazir" && !se.Bos("uetds_son_zaman"), "Yüklemede U-ETDS bildirimi ve son süre açılmalı");
            app.Dogrula(app.Bul("arac", f.Arac).Metin("durum") == "seferde", "Araç seferde görünmeli");

            app.Kaydet("sefer_masraf", new Kayit
            {
                ["sefer_id"] = s, ["islem_zamani"] = gun + " 12:00:00", ["masraf_turu"] = "yakit", ["litre"] = 110,
                ["tutar_kdv_dahil"] = 6000, ["kdv_orani"] = 20, ["odeme_sekli"] = "yakit_karti",
            });

            // A delivery with no receiver name is rejected with a message containing "Teslim
            // alan".
            string eksik = HataMesaji(() => app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = s, ["yuk_id"] = y, ["olay_turu"] = "teslim", ["olay_zamani"] = gun + " 16:00:00" }));
            app.Dogrula(eksik != null && eksik.Contains("Teslim alan"), "Teslim alan adı / imzası olmadan teslim reddedilmeli: " + eksik);

            // Odometer 100400 means a 400 km trip. This is the only load, so its delivery should
            // complete the trip.
            app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = s, ["yuk_id"] = y, ["olay_turu"] = "teslim", ["olay_zamani"] = gun + " 16:00:00", ["km_sayac"] = 100400, ["teslim_alan_ad"] = "Ayşe Demir" });
            se = app.Bul("sefer", s);
            app.Dogrula(se.Metin("durum") == "tamamlandi" && app.Bul("yuk", y).Metin("durum") == "teslim_edildi", "Tüm yükler teslim edilince sefer tamamlanmalı");
            // 11650 is a fixed expected net profit on 20000 revenue; the cost parts are put into
            // the message to show which part differs.
            app.Dogrula(Math.Abs(se.Ondalik("net_kar") - 11650) < 0.01m,
                $"Net kâr 11.650 olmalı, bulunan: {M(se["net_kar"])} (yakıt {M(se["yakit_gideri"])}, sabit {M(se["sabit_maliyet_payi"])}, prim {M(se["sofor_primi"])}, harcırah {M(se["harcirah"])})");

            // The closing block is checked only when the uetds_kapanis_engeli setting is on.
            if (Ys.Evet(app.SektorAyar("uetds_kapanis_engeli", 1)))
            {
                string kapat = HataMesaji(() => app.Kaydet("sefer", new Kayit { ["durum"] = "kapandi" }, s));
                app.Dogrula(kapat != null && kapat.Contains("U-ETDS"), "U-ETDS bildirimi yapılmamış sefer kapanmamalı: " + kapat);
            }
            // Giving the U-ETDS reference in the same save as the closing status must be enough to
            // close the trip.
            app.Kaydet("sefer", new Kayit { ["uetds_ref"] = "987654321", ["durum"] = "kapandi" }, s);
            se = app.Bul("sefer", s);
            Kayit arac = app.Bul("arac", f.Arac);
            app.Dogrula(se.Metin("durum") == "kapandi" && se.Metin("uetds_durum") == "bildirildi", "Referans girilince sefer kapanmalı ve bildirim \"Bildirildi\" olmalı");
            // Closing copies the delivery odometer (100400) and the destination city (tokat) back
            // to the tractor and frees it.
            app.Dogrula(arac.Tam("km_sayac") == 100400 && arac.Metin("durum") == "musait" && arac.Metin("son_konum_il") == "tokat",
                "Kapanışta aracın km sayacı, durumu ve son konumu güncellenmeli");
        });

        // ---------------- Fatura: KDV, tevkifat ve vade ----------------
        d.Test("Navlun faturasında 2/10 tevkifat, vade ve faturalanan yük kilidi", app =>
        {
            // The customer is marked for withholding, so the invoice must apply it.
            var f = Kur(app, tevkifat: 1);
            long yid = app.Kaydet("yuk", YukVerisi(f, new Kayit { ["navlun_tutari"] = 20000, ["durum"] = "teslim_edildi" }));
            // A local builder, so both invoices carry an identical line for the same load.
            List<Kayit> Kalemler() => new()
            {
                new Kayit { ["yuk_id"] = yid, ["kalem_turu"] = "navlun", ["aciklama"] = "Sivas → Tokat navlun", ["miktar"] = 1, ["birim"] = "sefer", ["birim_fiyat"] = 20000, ["kdv_orani"] = 20 },
            };
            long fid = app.Kaydet("fatura", new Kayit { ["cari_id"] = f.Cari, ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "taslak" }, null, Kalemler());
            var fat = app.Bul("fatura", fid);

            decimal pay = app.SektorAyarOndalik("tevkifat_pay", 2);
            decimal alt = app.SektorAyarOndalik("tevkifat_alt_sinir", 12000);
            // Worked example: a 20000 line at 20% VAT gives 4000 VAT and 24000 total. With share
            // 2, 4000 × 2 / 10 = 800 is withheld and 23200 is payable. If the total is below the
            // threshold (default 12000), nothing is withheld.
            decimal tevkifat = 24000 >= alt ? 4000 * pay / 10 : 0;
            app.Dogrula(Math.Abs(fat.Ondalik("kdv_tutari") - 4000) < 0.01m && Math.Abs(fat.Ondalik("tevkif_edilen_kdv") - tevkifat) < 0.01m
                        && Math.Abs(fat.Ondalik("odenecek_tutar") - (24000 - tevkifat)) < 0.01m,
                $"KDV 4.000, tevkifat {tevkifat.ToString(Inv)}, ödenecek {(24000 - tevkifat).ToString(Inv)} olmalı; bulunan {M(fat["kdv_tutari"])} / {M(fat["tevkif_edilen_kdv"])} / {M(fat["odenecek_tutar"])}");
            // The due date is the invoice date plus the customer's 30-day vade_gun from Kur.
            app.Dogrula(fat.Metin("vade_tarihi") == Ys.GunMetin(Saat.Bugun.AddDays(30)), "Vade fatura tarihi + 30 gün olmalı, bulunan: " + fat.Metin("vade_tarihi"));

            Kayit yuk = app.Bul("yuk", yid);
            app.Dogrula(yuk.Metin("durum") == "faturalandi" && yuk.Tam("fatura_id") == fid, "Faturaya eklenen yük \"Faturalandı\" olmalı");
            // The load is already linked to the first invoice, so a second invoice with the same
            // line must be refused.
            string cift = HataMesaji(() => app.Kaydet("fatura", new Kayit { ["cari_id"] = f.Cari, ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "taslak" }, null, Kalemler()));
            app.Dogrula(cift != null && cift.Contains("zaten faturalanmış"), "Aynı yük ikinci kez faturalanmamalı: " + cift);
            // Deleting the draft must clear the load's fatura_id and return it to delivered.
            app.Sil("fatura", fid);
            yuk = app.Bul("yuk", yid);
            app.Dogrula(yuk.Metin("durum") == "teslim_edildi" && yuk.Bos("fatura_id"), "Taslak fatura silinince yük yeniden faturalanabilir olmalı");
        });

        // ---------------- Bekleme ücreti ----------------
        d.Test("Bekleme ücreti ücretsiz süreyi aşan her başlayan gün için yüke eklenir", app =>
        {
            var f = Kur(app);
            // Three days back, so the waiting period ends before today.
            string eski = Ys.GunMetin(Saat.Bugun.AddDays(-3));
            long s = app.Kaydet("sefer", new Kayit { ["arac_id"] = f.Arac, ["cikis_il"] = "sivas", ["varis_il"] = "tokat", ["planlanan_baslangic"] = eski + " 06:00:00" });
            long y = app.Kaydet("yuk", YukVerisi(f, new Kayit { ["navlun_tutari"] = 10000, ["yukleme_zamani"] = eski + " 06:30:00", ["sefer_id"] = s }));
            app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = s, ["olay_turu"] = "yukleme", ["olay_zamani"] = eski + " 07:00:00", ["km_sayac"] = 100000 });
            // Boşaltmada 30 saat bekletme.
            app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = s, ["yuk_id"] = y, ["olay_turu"] = "bekleme_basladi", ["olay_zamani"] = eski + " 14:00:00" });
            // Waiting runs from day D 14:00 to D+1 20:00, which is 30 hours.
            app.Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = s, ["yuk_id"] = y, ["olay_turu"] = "bekleme_bitti", ["olay_zamani"] = Tr.TarihEkle(eski, 1, "day") + " 20:00:00" });

            decimal ucretsiz = app.SektorAyarOndalik("ucretsiz_bekleme_saat", 24);
            decimal gunluk = app.SektorAyarOndalik("bekleme_ucreti_gunluk", 3000);
            // Worked example: 30 − 24 = 6 hours, 6 / 24 = 0.25, rounded up to 1 day, × 3000 =
            // 3000. If the free time is 30 hours or more, Math.Max makes the charge 0.
            decimal ucret = Math.Ceiling(Math.Max(0, 30 - ucretsiz) / 24) * gunluk;
            Kayit yuk = app.Bul("yuk", y);
            app.Dogrula(Math.Abs(yuk.Ondalik("bekleme_ucreti") - ucret) < 0.01m, $"30 saat beklemede ücret {ucret.ToString(Inv)} olmalı, bulunan: {M(yuk["bekleme_ucreti"])}");
            Kayit se = app.Bul("sefer", s);
            // The waiting charge must also add to the trip revenue on top of the 10000 freight.
            app.Dogrula(Math.Abs(se.Ondalik("toplam_gelir") - (10000 + ucret)) < 0.01m, "Bekleme ücreti sefer gelirine eklenmeli, bulunan: " + M(se["toplam_gelir"]));
        });
    }
}
