/*
 * Builds the WPF summary sections shown on the record-detail screens and dashboards of a
 * freight-trip program. The detail methods take a record plus the Uygulama instance and read
 * stored fields, counts, sums and a few direct SQL queries through it. They turn the results into
 * statistic cards, definition lists, tables and action buttons, which are usually wrapped in a
 * titled section. The two dashboard methods take only the Uygulama and return a panel, a warning
 * or null. Clickable cards and buttons copy ids into locals so their lambdas navigate later
 * through Gezgin. The only shared state is the invariant-culture field used when turning counts
 * into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YukSeferPro {
    // Ekranlarda paylaşılan YS'e özel arayüz parçaları: pano, kayıt özetleri, kâr-zarar ve tahsilat.
    public static class YsArayuz {
        // Kayıt-sonrası katman: işlemi çalıştırır, sonucu gösterir ve ilgili ekranlara haber verir.
        public static bool Dene(Uygulama app, System.Action islem) => KayitIslemleri.Dene(app, islem);

        // Birkaç yerde tekrarlanan küçük görsel dokunuşlar.
        public static TextBlock Zarar(string metin, bool kalin = false) { var t = Ui.Yazi(metin, false, 12.8, kalin, false); t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush"); return t; }
        /// <summary>
        /// With no brush name, it passes true to Ui.Yazi and keeps that default colour. With a
        /// brush name, it passes false and binds Foreground to that resource by reference, so the
        /// colour follows resource changes.
        /// </summary>
        public static TextBlock Kucuk(string metin, string firca = null) { var t = Ui.Yazi(metin, firca == null, 11.5, false, true); if (firca != null) t.SetResourceReference(TextBlock.ForegroundProperty, firca); return t; }
        /// <summary>
        /// Falls back to the raw key for the label and to "gri" for the colour. For example, a key
        /// "x" missing from both maps gives a grey badge reading "x".
        /// </summary>
        public static Border DurumRozeti(IReadOnlyDictionary<string, string> adlar, IReadOnlyDictionary<string, string> renkler, string anahtar) =>
            Ui.Rozet(adlar.TryGetValue(anahtar, out string a) ? a : anahtar, renkler.TryGetValue(anahtar, out string r) ? r : "gri");
        /// <summary>
        /// A null status yields a plain dash string instead of a badge, which is why the return
        /// type is object.
        /// </summary>
        public static object Surec(string durum) => durum == null ? "—" : DurumRozeti(Ys.SeferDurum, Ys.SeferRenk, durum);

        // Cari detayı: alacağımız/borcumuz, vadesi geçen (açık faturalardan), risk limiti.
        public static object CariOzeti(Kayit k, Uygulama app) {
            // When Ys.Finans(app) is false, the whole section is omitted by returning null.
            if (!Ys.Finans(app)) return null;
            var faturalar = Ys.CariAcikFaturalar(app, k.Id);
            // Only invoices with a positive Gecikme count. For example, remaining amounts of 1000
            // (Gecikme 5) and 500 (Gecikme 0) give 1000.
            decimal gecikmis = faturalar.Where(f => f.Gecikme > 0).Sum(f => f.Kalan);
            decimal bakiye = Ys.CariBakiye(app, k.Id);
            decimal limit = k.Ondalik("risk_limiti");
            // The sign picks the label and the card shows the absolute value. A balance of -2500
            // shows "Borcumuz" with 2500 in green. A zero balance shows "Alacağımız", also green,
            // because orange needs a value above zero.
            var kartlar = new List<UIElement> { Ui.Istatistik(bakiye >= 0 ? "Alacağımız" : "Borcumuz", Math.Abs(bakiye).ParaBicim("₺"), "para",
                bakiye > 0 ? "turuncu" : "yesil", limit > 0 ? "Risk limiti: " + limit.ParaBicim("₺") : null) };
            kartlar.Add(Ui.Istatistik("Vadesi geçen", gecikmis.ParaBicim("₺"), "uyari", gecikmis > 0 ? "kirmizi" : "gri", faturalar.Count.ToString(Inv) + " açık fatura"));
            // Only subcontractor accounts get this card. It counts trips naming this account as
            // taseron_cari_id, excluding cancelled ones.
            if (k.Metin("tur") == "taseron") kartlar.Add(Ui.Istatistik("Taşeron sefer", app.Say("sefer",
                new Kosul { ["taseron_cari_id"] = k.Id, ["durum !="] = "iptal" }).ToString(Inv), "kamyon", "mor"));
            return Ui.Bolum("Cari özet", Ui.Izgara(kartlar, 2, 10, 0));
        }

        // Araç detayı: km başı sabit maliyet yalnız motorlu araçta; süresi geçen/geçecek evrak.
        public static object AracOzeti(Kayit k, Uygulama app) {
            // The odometer is formatted with zero decimals.
            var kartlar = new List<UIElement> { Ui.Istatistik("Km sayacı", k["km_sayac"].SayiBicim(0) + " km", "harita", "mavi") };
            if (k.Metin("sinif") == "motorlu")
                kartlar.Add(Ui.Istatistik("Km başı sabit maliyet", k["km_basi_sabit_maliyet"].ParaBicim("₺"), "hesap", "turuncu"));
            long uyari = Ys.EvrakUyariSayisi(app, "arac_id", k.Id);
            // Copying the id into a local lets the click lambda capture a plain long rather than
            // the record.
            long aracId = k.Id;
            kartlar.Add(Ui.Istatistik("Evrak uyarısı", uyari.ToString(Inv), "sertifika", uyari > 0 ? "kirmizi" : "yesil", "30 gün içinde biten / geçmiş",
                () => Gezgin.Liste("evrak", new { arac_id = aracId })));
            if (Ys.Finans(app) && k.Metin("sinif") == "motorlu") {   // bu yıl net kâr yalnız motorlu araçta
                // The lower bound is January 1 of the current year from Saat.Simdi. A closed trip
                // counts by its planned start, so one planned before that date is excluded.
                string basYil = Saat.Simdi.Year.ToString(Inv) + "-01-01 00:00:00";
                var kosul = new Kosul { ["arac_id"] = k.Id, ["durum"] = "kapandi", ["planlanan_baslangic >="] = basYil };
                // The sum and the subtitle count use the same condition object, so the "kapanan
                // sefer" figure matches the trips behind the profit.
                kartlar.Add(Ui.Istatistik("Bu yıl net kâr", app.Topla("sefer", "net_kar", kosul).ParaBicim("₺"), "para", "yesil", app.Say("sefer", kosul).ToString(Inv) + " kapanan sefer"));
            }
            return Ui.Bolum("Araç özeti", Ui.Izgara(kartlar, 2, 10, 0));
        }

        // Şoför detayı: bitmek üzere evrak; finans yetkisiyle şoförde avans ve bu ay prim + harcırah.
        public static object SoforOzeti(Kayit k, Uygulama app) {
            long soforId = k.Id;
            long uyari = Ys.EvrakUyariSayisi(app, "sofor_id", k.Id);
            var kartlar = new List<UIElement> { Ui.Istatistik("Evrak uyarısı", uyari.ToString(Inv), "sertifika", uyari > 0 ? "kirmizi" : "yesil", "30 gün içinde biten / geçmiş",
                () => Gezgin.Liste("evrak", new { sofor_id = soforId })) };
            if (Ys.Finans(app)) {
                // A zero advance is treated as an advance held by the driver (orange). Only a
                // negative value switches to the company-owes label in green.
                decimal avans = Ys.SoforAvans(app, k.Id);
                kartlar.Add(Ui.Istatistik(avans >= 0 ? "Şoförde avans" : "Firmanın şoföre borcu", Math.Abs(avans).ParaBicim("₺"), "cuzdan", avans >= 0 ? "turuncu" : "yesil"));
                string basAy = Tr.AyBasi() + " 00:00:00";
                // Both statuses are matched through an array value. Only sofor_id is filtered,
                // whereas PanoSofor also matches ikinci_sofor_id.
                var kosul = new Kosul { ["sofor_id"] = k.Id, ["durum"] = new[] { "tamamlandi", "kapandi" }, ["planlanan_baslangic >="] = basAy };   // "Bu ay" = seferin ANA şoförü
                // Two separate sums over the same condition are added before formatting.
                kartlar.Add(Ui.Istatistik("Bu ay prim + harcırah", (app.Topla("sefer", "sofor_primi", kosul) + app.Topla("sefer", "harcirah", kosul)).ParaBicim("₺"), "para", "mavi"));
            }
            var yigin = Ui.Dikey(10, Ui.Izgara(kartlar.ToArray(), 2, 10, 0));
            // The shortcut to the driver screen appears only for users allowed the "operasyon"
            // role.
            if (app.Kimlik.RolIzinli(new[] { "operasyon" }))
                yigin.Children.Add(Ui.Yatay(8, Ui.Buton("Şoför ekranında aç", "ikincil", "telefon", () => Gezgin.Sayfa("sofor-ekrani", new { sofor = soforId }))));
            return Ui.Bolum("Şoför özeti", yigin);
        }

        // Yük navlun özeti: tarife + güncel fiyat + hesaplanan navlun + ek ücret + bekleme
        // + teslim kanıtı.
        public static object YukNavlun(Kayit y, Uygulama app) {
            // The tariff is looked up only when the record has a navlun_tarife_id; otherwise the
            // manual-entry notice is shown.
            var tarife = !y.Bos("navlun_tarife_id") ? app.Bul("navlun_tarife", y.Tam("navlun_tarife_id")) : null;
            var satirlar = new List<(string Etiket, object Deger)>();
            if (tarife != null) {
                satirlar.Add(("Tarife", tarife.Metin("ad") + " · " + app.Goster("navlun_tarife", "fiyat_tipi", tarife["fiyat_tipi"])));
                string guncel = Ys.TarifeGuncelFiyat(app, tarife).ParaBicim("₺");
                // Fuel-indexed tariffs get a second line comparing the tariff's base diesel price
                // with the "guncel_motorin" sector setting. That setting defaults to 0 when
                // absent.
                satirlar.Add(("Güncel birim fiyat", Ys.Evet(tarife["yakit_endeksli"])
                    ? Ui.IkiSatir(guncel, "motorine endeksli, baz " + tarife["baz_motorin_fiyati"].ParaBicim("₺") + " → güncel " + app.SektorAyar("guncel_motorin", 0).ParaBicim("₺"))
                    : guncel));
                string hesap = y["hesaplanan_navlun"].ParaBicim("₺");
                // The minimum-freight note is added only when min_navlun is above zero.
                satirlar.Add(("Hesaplanan navlun", tarife.Ondalik("min_navlun") > 0 ? Ui.IkiSatir(hesap, "asgari " + tarife["min_navlun"].ParaBicim("₺")) : hesap));
            } else satirlar.Add(("Tarife", Ui.Yazi("Uyan tarife yok — navlun elle girildi.", true, 13, false, true)));
            // The total is summed here from three fields rather than read from a stored total. For
            // example, 20000 + 1500 + 500 gives 22000.
            decimal toplam = y.Ondalik("navlun_tutari") + y.Ondalik("ek_ucret") + y.Ondalik("bekleme_ucreti");
            satirlar.Add(("Toplam gelir", Ui.IkiSatir(toplam.ParaBicim("₺"), "navlun + ek ücret + bekleme", true)));
            // Only the newest full or partial delivery record by id is used.
            var kanit = app.Db.Satir("SELECT `foto`, `imza`, `enlem` FROM `teslim_kaydi` WHERE `yuk_id` = ? AND `olay_turu` IN ('teslim','kismi_teslim') ORDER BY `id` DESC LIMIT 1", y.Id);
            if (kanit != null) {
                // Photo and signature use the emptiness check, while location only requires enlem
                // to be non-null.
                bool foto = !kanit.Bos("foto"), imza = !kanit.Bos("imza"), konum = kanit["enlem"] != null;
                var rozetler = new WrapPanel();
                // Each badge gets right and bottom margins so that wrapped rows stay spaced.
                foreach (var r in new[] { Ui.Rozet(foto ? "Fotoğraf var" : "Fotoğraf yok", foto ? "yesil" : "gri"),
                    Ui.Rozet(imza ? "İmza var" : "İmza yok", imza ? "yesil" : "gri"), Ui.Rozet(konum ? "Konumlu" : "Konumsuz", konum ? "yesil" : "gri") })
                { r.Margin = new Thickness(0, 0, 6, 4); rozetler.Children.Add(r); }
                satirlar.Add(("Teslim kanıtı", rozetler));
            }
            var yigin = Ui.Dikey(10);
            if (!y.Bos("risk_uyarisi")) yigin.Children.Add(Ui.Uyari(y.Metin("risk_uyarisi"), "uyari"));
            yigin.Children.Add(Ui.TanimListesi(satirlar.ToArray()));
            // The planning shortcut appears only for loads still in "bekliyor" status and for
            // users with the "operasyon" role.
            if (y.Metin("durum") == "bekliyor" && app.Kimlik.RolIzinli(new[] { "operasyon" })) {
                long yukId = y.Id;
                yigin.Children.Add(Ui.Yatay(8, Ui.Buton("Araç eşleştir / sefere ata", "ana", "hedef", () => Gezgin.Sayfa("planlama", new { yuk = yukId }))));
            }
            return Ui.Bolum("Navlun ve teslim", yigin);
        }

        // Sefer kâr-zarar dökümü: gelir − giderler = net kâr/zarar.
        public static object SeferKarZarar(Kayit s, Uygulama app) {
            var yigin = Ui.Dikey(10);
            if (!s.Bos("surus_uyarisi")) yigin.Children.Add(Ui.Uyari(s.Metin("surus_uyarisi"), "uyari"));
            // The U-ETDS warning appears only when the status is in Ys.UetdsAcik.
            if (Ys.UetdsAcik.Contains(s.Metin("uetds_durum"))) {
                var (metin, renk) = Ys.KalanSure(s["uetds_son_zaman"]);
                // If the status has no display name, uetdsAd stays null and concatenates as empty
                // text.
                Ys.UetdsDurum.TryGetValue(s.Metin("uetds_durum"), out string uetdsAd);
                // A red remaining-time colour raises the warning to "hata" severity; any other
                // colour stays "uyari".
                yigin.Children.Add(Ui.Uyari("U-ETDS: " + uetdsAd + " · son süre " + Tr.TarihSaatBicim(s["uetds_son_zaman"]) + " (" + metin + ")",
                    renk == "kirmizi" ? "hata" : "uyari"));
            }
            if (Ys.Finans(app)) {
                // Expenses are stored negated so the breakdown can style them by sign. The footer
                // net comes from the stored net_kar, not from summing these rows.
                var kalemler = new List<(string Ad, decimal Tutar)> {
                    ("Navlun geliri (navlun + ek ücret + bekleme)", s.Ondalik("toplam_gelir")),
                    ("Yakıt" + (Ys.Evet(s["yakit_tahmini"]) ? " (fiş yok — hedef tüketimle tahmini)" : string.Empty), -s.Ondalik("yakit_gideri")),
                    ("Diğer masraflar (otoyol, köprü, yemek…)", -s.Ondalik("diger_masraf")),
                    ("Sabit maliyet payı (km × km başı sabit maliyet)", -s.Ondalik("sabit_maliyet_payi")),
                    ("Şoför primi", -s.Ondalik("sofor_primi")),
                    ("Harcırah", -s.Ondalik("harcirah"))
                };
                // The subcontractor payout row is added only for trips worked as "taseron".
                if (s.Metin("calisma_sekli") == "taseron") kalemler.Add(("Taşeron navlunu", -s.Ondalik("taseron_navlun")));
                decimal net = s.Ondalik("net_kar");
                // The same label heads both the card and the table footer, so subcontracted trips
                // read as commission profit.
                string netAdi = s.Metin("calisma_sekli") == "taseron" ? "Komisyon kârı" : "Net kâr";
                // Trips still "planlandi" or "yolda" mark the net figure as an estimate.
                yigin.Children.Add(Ui.Izgara(new UIElement[] {
                    Ui.Istatistik(netAdi, net.ParaBicim("₺"), "para", net >= 0 ? "yesil" : "kirmizi",
                        s.Metin("durum") is "planlandi" or "yolda" ? "Tahmini (sefer sürüyor)" : null),
                    Ui.Istatistik("Kâr marjı", s["kar_marji"].SayiBicim(1) + " %", "yuzde", "mavi"),
                    Ui.Istatistik("Km başı kâr", s["km_basi_kar"].ParaBicim("₺"), "harita", "mor", "Dolu + boş km")
                }, 2, 10, 0));
                // Negative amounts render through Zarar in the danger colour; zero or positive
                // amounts stay plain text.
                var dokum = kalemler.Select(r => new object[] { r.Ad, r.Tutar < 0 ? (UIElement)Zarar(r.Tutar.ParaBicim("₺")) : r.Tutar.ParaBicim("₺") }).ToList();
                yigin.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Kalem", false, "*"), new TabloSutunu("Tutar", true) }, dokum, new object[] { Ui.Kalin(netAdi), Ui.Kalin(net.ParaBicim("₺")) }));
            } else yigin.Children.Add(Ui.TanimListesi(("Navlun geliri", s["toplam_gelir"].ParaBicim("₺"))));
            return Ui.Bolum("Sefer kâr-zarar dökümü", yigin);
        }

        // Kesilmiş faturanın tahsilat özeti: ödenecek / tahsil edilen / kalan + "Tahsilat gir".
        public static object FaturaTahsilat(Kayit f, Uygulama app) {
            // The collected amount is payable minus remaining, and only for issued invoices. For
            // example, 10000 payable with 4000 remaining gives 6000; any other status shows 0.
            decimal tahsil = f.Metin("durum") == "kesildi" ? f.Ondalik("odenecek_tutar") - f.Ondalik("kalan") : 0m;
            // The withholding share is read as an integer over ten. For example, 2 displays as
            // "2/10".
            long tevkifat = f.Tam("tevkifat_pay");
            // The due date is compared with Tr.Bugun() as text ordinally, so it orders like
            // calendar dates only when both strings share a year-first format.
            bool vadeGecmis = f.Ondalik("kalan") > 0 && !f.Bos("vade_tarihi") && string.CompareOrdinal(f.Metin("vade_tarihi"), Tr.Bugun()) < 0;
            var ozet = new UIElement[] {
                Ui.Istatistik("Ödenecek", f["odenecek_tutar"].ParaBicim("₺"), "para", "mavi",
                    tevkifat > 0 ? "Tevkifat " + tevkifat.ToString(Inv) + "/10: " + f["tevkif_edilen_kdv"].ParaBicim("₺") : "Tevkifat yok"),
                Ui.Istatistik("Tahsil edilen", tahsil.ParaBicim("₺"), "cuzdan", "yesil", "Faturaya bağlı: " + Ys.FaturaTahsil(app, f.Id).ParaBicim("₺")),
                Ui.Istatistik("Kalan", f["kalan"].ParaBicim("₺"), "uyari", vadeGecmis ? "kirmizi" : "gri", f.Bos("vade_tarihi") ? null : "Vade " + f["vade_tarihi"].TarihBicim())
            };
            var yigin = Ui.Dikey(10, Ui.Izgara(ozet, 2, 10, 0));
            // The button requires an issued invoice, a positive remaining amount and write
            // permission on kasa_hareket.
            if (f.Metin("durum") == "kesildi" && f.Ondalik("kalan") > 0 && app.Kimlik.Izin("kasa_hareket", "yaz")) {
                // These values are captured at render time, so the prefilled amount is the
                // remaining balance when the section was built.
                long cari = f.Tam("cari_id"); long faturaId = f.Id; decimal kalan = f.Ondalik("kalan");
                // The invoice change is announced only when YeniKayit returns a value.
                yigin.Children.Add(Ui.Yatay(8, Ui.Buton("Tahsilat gir", "basari", "para",
                    () => { if (Gezgin.YeniKayit("kasa_hareket", new { hareket_tipi = "tahsilat", cari_id = cari, fatura_id = faturaId, tutar = kalan }).HasValue) KayitIslemleri.Duyur("fatura", faturaId); })));
            }
            return Ui.Bolum("Tahsilat durumu", yigin);
        }

        // Filo durumu: müsait / seferde / bakımda motorlu araç sayıları + yoldaki seferler ve son teslim olayları.
        public static object PanoFilo(Uygulama app) {
            var kartlar = new List<UIElement>();
            // Each tuple yields one card counting motorized vehicles in that status. The click
            // filter passes only durum, not sinif.
            foreach (var (durum, baslik, renk, ikon) in new[] { ("musait", "Müsait araç", "yesil", "onay"), ("seferde", "Seferde", "mavi", "kamyon"),
                ("bakimda", "Bakımda", "kirmizi", "alet") })
                kartlar.Add(Ui.Istatistik(baslik, app.Say("arac", new Kosul { ["sinif"] = "motorlu", ["durum"] = durum }).ToString(Inv), ikon, renk, null,
                    () => Gezgin.Liste("arac", new { durum })));
            // At most eight on-road trips are listed, earliest planned start first.
            var seferler = app.Listele("sefer", new Kosul { ["durum"] = "yolda" }, "planlanan_baslangic ASC", 8);
            var yigin = Ui.Dikey(14, Ui.Izgara(kartlar, 3, 12, 160));
            // With no trips, the panel returns early with the cards and an empty-state notice.
            if (seferler.Count == 0) { yigin.Children.Add(Ui.Bos("Şu anda yolda sefer yok.", "kamyon")); return yigin; }
            var satirlar = seferler.Select(s => {
                // One query runs per listed trip, taking the latest event by time with id as the
                // tie-breaker.
                var son = app.Db.Satir("SELECT `olay_turu`, `olay_zamani` FROM `teslim_kaydi` WHERE `sefer_id` = ? ORDER BY `olay_zamani` DESC, `id` DESC LIMIT 1", s.Id);
                long sid = s.Id;
                // Unknown event codes fall back to the raw code text.
                return new object[] { Ui.Baglanti(s.Metin("sefer_no"), () => Gezgin.Ac("sefer", sid)), app.GorunumAdi("arac", s.Tam("arac_id")),
                    app.GorunumAdi("sofor", s.Tam("sofor_id")), Ys.Guzergah(s, "cikis_il", "varis_il"),
                    s["tahmini_varis"].TarihSaatBicim(), son == null ? Ui.Yazi("—", true, 13, false, true) : (Ys.OlayTurleri.TryGetValue(son.Metin("olay_turu"), out string oa) ? oa : son.Metin("olay_turu")) + " · " + son["olay_zamani"].TarihSaatBicim() };
            }).ToList();
            // The row-click index maps straight into seferler because satirlar was built from it
            // in the same order.
            yigin.Children.Add(Ui.Tablo(
                new[] { new TabloSutunu("Sefer"), new TabloSutunu("Araç"), new TabloSutunu("Şoför", false, "*"), new TabloSutunu("Güzergâh", false, "1.3*"), new TabloSutunu("Tahmini varış"), new TabloSutunu("Son olay", false, "1.3*") },
                satirlar, null, i => Gezgin.Ac("sefer", seferler[i].Id), "Kayıt bulunamadı.", true, null, true));
            return yigin;
        }

        // Şoför ana ekranı: kullanıcıya bağlı şoför kartının açık seferleri ve avans durumu; kart yoksa şoför rolüne uyarı.
        public static object PanoSofor(Uygulama app) {
            var kart = Ys.AktifSofor(app);
            // Without a linked driver card, only the "sofor" role sees a warning; other roles get
            // null and no section.
            if (kart == null) return app.Kimlik.Rol == "sofor" ? Ui.Uyari("Kullanıcınız bir şoför kartına bağlı değil. Ofisten şoför kartınıza kullanıcı hesabınızın eklenmesini isteyin.", "uyari") : null;
            long sofor = kart.Id;
            // Trips match the user as main or second driver, and the query is capped at five. The
            // "Açık seferim" count therefore never exceeds 5.
            var seferler = app.Db.Satirlar("SELECT * FROM `sefer` WHERE (`sofor_id` = ? OR `ikinci_sofor_id` = ?) AND `durum` IN ('planlandi','yolda') ORDER BY `planlanan_baslangic` ASC LIMIT 5", sofor, sofor);
            decimal avans = Ys.SoforAvans(app, kart.Id);
            var yigin = Ui.Dikey(14, Ui.Izgara(new UIElement[] {
                Ui.Istatistik("Açık seferim", seferler.Count.ToString(Inv), "kamyon", "mavi"),
                Ui.Istatistik(avans >= 0 ? "Üzerimdeki avans" : "Firmanın bana borcu", Math.Abs(avans).ParaBicim("₺"), "cuzdan", avans >= 0 ? "turuncu" : "yesil")
            }, 2, 12, 0));
            if (seferler.Count > 0) {
                yigin.Children.Add(Ui.Tablo(
                    new[] { new TabloSutunu("Sefer"), new TabloSutunu("Güzergâh", false, "*"), new TabloSutunu("Başlangıç"), new TabloSutunu("Durum") },
                    seferler.Select(s => new object[] { s.Metin("sefer_no"), Ys.Guzergah(s, "cikis_il", "varis_il"), s["planlanan_baslangic"].TarihSaatBicim(), DurumRozeti(Ys.SeferDurum, Ys.SeferRenk, s.Metin("durum")) })));
            } else yigin.Children.Add(Ui.Bos("Atanmış açık seferiniz yok.", "kamyon"));
            // The driver screen opens without a parameter, unlike the detail button that passes
            // the driver id.
            yigin.Children.Add(Ui.Yatay(8, Ui.Buton("Şoför ekranını aç", "ana", "telefon", () => Gezgin.Sayfa("sofor-ekrani", null))));
            return yigin;
        }

        /// <summary>
        /// Counts are converted to text with this culture so their digits do not depend on the
        /// current user culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
