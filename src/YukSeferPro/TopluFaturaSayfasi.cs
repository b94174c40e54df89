/*
 * Builds a page that lists delivered, not-yet-invoiced loads within a date range and optionally
 * for one customer, and turns the ticked loads into draft invoices. Each draft is grouped either
 * per customer or per load. The page state lives in `b.Parametreler`: the filter button writes the
 * range and customer there and calls `b.Yenile`, which redraws the page through `Ciz`. A separate
 * action exports invoices still waiting for the integrator as one table row per invoice line.
 * `TutarMetni` formats every money cell in that export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YukSeferPro;

/// <summary>
/// Entegratör akışı:
/// 1) Toplu Fatura — teslim edilmiş yüklerden dönem sonu taslak faturayı üretir (tevkifat "otomatik" olarak işaretlenir),
/// 2) Entegratör Aktarım Dosyası — kesilen (veya henüz aktarılmamış taslak) faturaları e-Fatura portalına yüklenecek
///    tabloya çıkarır.
/// e-Fatura gönderimi entegratör portalı üzerinden yapılır.
/// </summary>
public static class TopluFaturaSayfasi
{
    /// <summary>
    /// Shared invariant culture, so ids, counts and `yyyy-MM-dd` dates are written and parsed the
    /// same way whatever the user's locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Redraws the whole page from the parameters in `b` on each call; the result carries the
    /// export button as a page action in both the empty and the filled layout.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Varsayılan dönem: geçen ayın ilk günü → bugün
        var ilkGun = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-1);
        string bas = Alan.TarihCoz(Ys.Metin(b.Al("bas"))) ?? Ys.GunMetin(ilkGun);
        string bit = Alan.TarihCoz(Ys.Metin(b.Al("bit"))) ?? Tr.Bugun();
        // Dates are `yyyy-MM-dd` strings, so an ordinal comparison orders them chronologically; a
        // reversed range is swapped rather than rejected.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        string cariSecim = Ys.Metin(b.Al("cari"));
        // A non-numeric or missing selection gives 0, which means no customer filter.
        long cariId = Cevir.SayisalMi(cariSecim) ? Cevir.Tam(cariSecim) : 0;
        bool yetkili = app.Kimlik.Izin("fatura", "yaz");

        // A null `fatura_id` limits the list to delivered loads that no invoice has claimed yet.
        var kosul = new Kosul { ["durum"] = "teslim_edildi", ["fatura_id"] = null };
        if (cariId != 0) kosul["cari_id"] = cariId;
        var yukler = new List<Kayit>();
        foreach (var y in app.Listele("yuk", kosul, "cari_id ASC, teslim_zamani ASC"))
        {
            string teslim = Ys.Metin(y["teslim_zamani"]);
            // Falls back to the loading time when no delivery time is stored.
            string gun = Ys.Gun(teslim.Length > 0 ? teslim : Ys.Metin(y["yukleme_zamani"]));
            // A load whose day cannot be determined is kept rather than silently dropped.
            // Otherwise both bounds are inclusive.
            if (gun.Length == 0 || (string.CompareOrdinal(gun, bas) >= 0 && string.CompareOrdinal(gun, bit) <= 0)) yukler.Add(y);
        }

        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv)); basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv)); bitGirdi.Width = 150;
        var musteri = Ui.Secim(null, app.Listele("cari", new() { ["tur"] = "musteri", ["aktif"] = 1 }, "unvan ASC").Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan"))), cariId != 0 ? cariId.ToString(Inv) : null, "Tüm müşteriler", arama: false);
        musteri.Width = 280;
        var filtre = Ui.Buton("Listele", "ikincil", "filtre", () =>
        {
            // Parameters are cleared first so that a previously chosen customer disappears when
            // "all customers" is picked; only a nonzero selection is written back.
            b.Parametreler.Clear(); b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            if (Cevir.Tam(musteri.SeciliDeger) != 0) b.Parametreler["cari"] = musteri.SeciliDeger;
            b.Yenile();
        });
        var sol = Ui.Yazi("Teslim tarihi", ikincil: false, boyut: 13, yariKalin: true); sol.VerticalAlignment = VerticalAlignment.Center;
        var ara = Ui.Yazi("–", ikincil: true, boyut: 13); ara.VerticalAlignment = VerticalAlignment.Center;
        var sira = new System.Windows.Controls.WrapPanel();
        foreach (var x in new UIElement[] { sol, basGirdi, ara, bitGirdi, musteri, filtre })
        { if (x is System.Windows.FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4); sira.Children.Add(x); }

        var sayfa = Ui.Dikey(16, Ui.Kart(sira));
        var aktarimBtn = Ui.Buton("Entegratör aktarım dosyası", "hayalet", "indir", () => EntegratorAktarimi(app),
            "Entegratöre aktarılmamış taslak ve kesilmiş faturalar (Excel / CSV)");

        if (yukler.Count == 0)
        {
            sayfa.Children.Add(Ui.Kart(Ui.Bos("Bu dönemde teslim edilmiş, faturalanmamış yük yok.", "belge")));
            return new SayfaIcerigi(sayfa) { Aksiyonlar = { aktarimBtn } };
        }

        var secimler = new List<System.Windows.Controls.CheckBox>();
        decimal toplam = 0; int kanitEksik = 0;
        var satirlar = new List<object[]>();
        foreach (var y in yukler)
        {
            // Takes only the newest full or partial delivery event of the load, by highest id.
            var olay = app.Db.Satir("SELECT `foto`, `imza`, `enlem` FROM `teslim_kaydi` WHERE `yuk_id` = ? AND `olay_turu` IN ('teslim','kismi_teslim') ORDER BY `id` DESC LIMIT 1", y.Id);
            // No event gives a red badge, photo plus signature gives green, and signature only or
            // anything less gives yellow. Only loads with no event at all count toward
            // `kanitEksik`.
            var rozet = olay == null ? Ui.Rozet("Teslim kaydı yok", "kirmizi") : (!olay.Bos("foto") && !olay.Bos("imza") ? Ui.Rozet("Fotoğraf + imza", "yesil") : Ui.Rozet(!olay.Bos("imza") ? "İmzalı" : "Kısmi kanıt", "sari"));
            if (olay == null) kanitEksik++;
            long yid = y.Id;
            var pod = Ui.Yatay(6, rozet);
            if (olay != null) pod.Children.Add(Ui.Baglanti("POD", () => Gezgin.Yazdir("yuk", yid, "pod")));
            // The row total is freight plus waiting fee plus extra fee. For example, 1000 + 150 +
            // 50 = 1200, which is also added to the page total.
            decimal tutar = y.Ondalik("navlun_tutari") + y.Ondalik("bekleme_ucreti") + y.Ondalik("ek_ucret");
            toplam += tutar;
            // The checkbox `Tag` carries the load id that the create action reads back. Every row
            // starts ticked.
            var cb = new System.Windows.Controls.CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = yid, IsEnabled = yetkili };
            secimler.Add(cb);
            satirlar.Add(new object[] { cb, Ui.Baglanti(y.Metin("yuk_no"), () => Gezgin.Ac("yuk", yid)), app.GorunumAdi("cari", y.Tam("cari_id")), Ys.Guzergah(y, "yukleme_il", "bosaltma_il"), Tr.TarihSaatBicim(y["teslim_zamani"]), pod, Tr.ParaBicim(y["navlun_tutari"], "₺"), Tr.ParaBicim(y.Ondalik("bekleme_ucreti") + y.Ondalik("ek_ucret"), "₺"), Ui.Kalin(Tr.ParaBicim(tutar, "₺")) });
        }
        sayfa.Children.Add(Ui.DengeliIzgara(new UIElement[] { Ui.Istatistik("Faturalanmamış yük", yukler.Count.ToString(Inv), "kutu", "turuncu"), Ui.Istatistik("Müşteri", yukler.Select(y => y.Tam("cari_id")).Distinct().Count().ToString(Inv), "kullanicilar", "mor"),
            Ui.Istatistik("Toplam (KDV hariç)", Tr.ParaBicim(toplam, "₺"), "para", "yesil"), Ui.Istatistik("Teslim kanıtı eksik", kanitEksik.ToString(Inv), "uyari", kanitEksik != 0 ? "kirmizi" : "gri") }, 4, 16, 200));

        var tablo = Ui.Tablo(new[] { new TabloSutunu("", false, "34"), new TabloSutunu("Yük"), new TabloSutunu("Müşteri", false, "1.5*", 150), new TabloSutunu("Güzergâh", false, "1.2*", 130), new TabloSutunu("Teslim"), new TabloSutunu("Kanıt"), new TabloSutunu("Navlun", Sigdir: true), new TabloSutunu("Bekleme + ek", Sigdir: true), new TabloSutunu("Toplam", Sigdir: true) },
            satirlar, new object[] { null, null, null, null, null, null, null, Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(toplam, "₺")) }, acilis: null);
        var tarih = Ui.Tarih("Fatura tarihi", Saat.Bugun);
        var mod = Ui.Secim("Gruplama", new[] { new SecimOgesi("cari", "Müşteri başına tek fatura"), new SecimOgesi("yuk", "Her yük için ayrı fatura") }, "cari", arama: false);
        var olustur = Ui.Buton("Seçili yüklerden taslak fatura oluştur", "ana", "onay", () =>
        {
            if (!yetkili) return;
            // The checkbox `Tag` holds the load id set when the row was built.
            var secili = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToHashSet();
            bool yukMod = mod.SeciliDeger == "yuk";
            string fTarih = tarih.Deger?.ToString("yyyy-MM-dd", Inv) ?? Tr.Bugun();
            // The prefixes keep customer keys and load keys apart. For example, three ticked loads
            // of customer 7 form one group "c7" in customer mode, and three groups "y…" in
            // per-load mode.
            var gruplar = yukler.Where(y => secili.Contains(y.Id)).GroupBy(y => yukMod ? "y" + y.Id.ToString(Inv) : "c" + y.Tam("cari_id").ToString(Inv)).Select(g => g.ToList()).ToList();
            // Nothing ticked means no invoice is written, so the user is warned and the action
            // stops.
            if (gruplar.Count == 0) { app.Bildir("uyari", "Faturalanacak en az bir yük seçin."); return; }
            int olusan = 0;
            // All groups are saved inside one `app.Db.Islem` call wrapped by `YsArayuz.Dene`. When
            // `Dene` reports failure, the method returns before announcing anything.
            if (!YsArayuz.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var grup in gruplar)
                {
                    var kalemler = new List<Kayit>(); var irsaliyeler = new List<string>();
                    foreach (var y in grup)
                    {
                        string guz = Ys.Guzergah(y, "yukleme_il", "bosaltma_il");
                        // A load without its own VAT rate uses the sector setting, which defaults
                        // to 20. The same rate applies to all lines of that load.
                        decimal oran = Cevir.Ondalik(y["kdv_orani"] ?? app.SektorAyar("kdv_orani", 20));
                        // Each load always yields a freight line. Waiting and extra-fee lines are
                        // added only for amounts above zero.
                        kalemler.Add(new Kayit { ["yuk_id"] = y.Id, ["kalem_turu"] = "navlun", ["aciklama"] = guz + " navlun bedeli (" + y.Metin("yuk_no") + (!y.Bos("irsaliye_no") ? ", irsaliye " + y.Metin("irsaliye_no") : string.Empty) + ")", ["miktar"] = 1, ["birim"] = "sefer", ["birim_fiyat"] = y.Ondalik("navlun_tutari"), ["kdv_orani"] = oran });
                        if (y.Ondalik("bekleme_ucreti") > 0) kalemler.Add(new Kayit { ["yuk_id"] = y.Id, ["kalem_turu"] = "bekleme", ["aciklama"] = "Araç bekleme ücreti (" + y.Metin("yuk_no") + ")", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = y.Ondalik("bekleme_ucreti"), ["kdv_orani"] = oran });
                        if (y.Ondalik("ek_ucret") > 0) kalemler.Add(new Kayit { ["yuk_id"] = y.Id, ["kalem_turu"] = "hamaliye", ["aciklama"] = "Hamaliye / ek hizmet (" + y.Metin("yuk_no") + ")", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = y.Ondalik("ek_ucret"), ["kdv_orani"] = oran });
                        if (!y.Bos("irsaliye_no")) irsaliyeler.Add(y.Metin("irsaliye_no"));
                    }
                    // The customer comes from the first load of the group. In customer mode every
                    // load in the group shares it; in per-load mode the group has one load.
                    app.Kaydet("fatura", new Kayit { ["cari_id"] = grup[0].Tam("cari_id"), ["fatura_tarihi"] = fTarih, ["durum"] = "taslak", ["tevkifat"] = "otomatik",
                        ["aciklama"] = "Dönem sonu navlun faturası · " + grup.Count.ToString(Inv) + " yük" + (irsaliyeler.Count > 0 ? " · irsaliyeler: " + string.Join(", ", irsaliyeler) : string.Empty) }, null, kalemler: kalemler);
                    olusan++;
                }
            })))
                return; // Hata zaten gösterildi; başarı mesajıyla maskelenmesin.
            // Announces changes to both tables, since creating invoices affects how loads are
            // listed too.
            KayitIslemleri.Duyur("fatura"); KayitIslemleri.Duyur("yuk");
            app.Bildir("basari", olusan.ToString(Inv) + " taslak navlun faturası oluşturuldu. Kontrol edip \"Kesildi\" yapın; entegratör aktarım dosyasını bu ekrandan indirin.");
            Gezgin.Liste("fatura", new { durum = "taslak" });
        });
        // Checked again inside the handler, so a missing write permission blocks creation even if
        // the button were enabled.
        olustur.IsEnabled = yetkili;
        var islem = Ui.Form((tarih, AlanGenisligi.Ceyrek), (mod, AlanGenisligi.Ceyrek));
        sayfa.Children.Add(Ui.Kart(Ui.Dikey(14, Ui.GenisTablo(tablo), islem), "Teslim edilmiş, faturalanmamış yükler", olustur));
        // The withholding share shown is read from the sector setting, default 2, and displayed as
        // "2/10".
        sayfa.Children.Add(Ui.Ipucu("KDV kalem bazında, tevkifat fatura kaydında hesaplanır: müşteri kartında \"KDV tevkifatı uygulanır\" işaretli ve KDV dahil tutar alt sınırı aşıyorsa " + app.SektorAyarTam("tevkifat_pay", 2).ToString(Inv) + "/10 tevkifat uygulanır. Vade = fatura tarihi + müşterinin vade günü. e-Fatura gönderimi entegratör portalından yapılır; dönen fatura no ve ETTN fatura kaydına yazılır."));
        return new SayfaIcerigi(sayfa) { Aksiyonlar = { aktarimBtn } };
    }

    /// <summary>Kesilmiş/taslak faturaların e-Fatura portal yüklemesi için tablo hâli (Excel / CSV).</summary>
    public static void EntegratorAktarimi(Uygulama app)
    {
        // The withholding code comes from the sector setting with its given default. It is written
        // only when the invoice has a positive withholding share.
        string tevkifatKodu = app.SektorAyarMetin("tevkifat_kodu", "624");
        var basliklar = new[] { "Fatura no", "Fatura tarihi", "Belge tipi", "Senaryo", "Vade", "Alıcı VKN/TCKN", "Alıcı ünvan", "Vergi dairesi", "Adres", "İlçe", "İl", "E-posta", "Kalem açıklama", "Miktar", "Birim", "Birim fiyat", "KDV %", "KDV tutarı", "Satır tutarı", "Tevkifat kodu", "Tevkifat oranı", "Tevkif edilen KDV", "Ödenecek tutar", "İrsaliye no" };
        var satirlar = new List<IReadOnlyList<object>>();
        // Selects draft or issued invoices whose integrator status is still "bekliyor", oldest
        // date first, with id breaking ties.
        foreach (var f in app.Listele("fatura", new() { ["durum"] = new[] { "taslak", "kesildi" }, ["entegrator_durumu"] = "bekliyor" }, "fatura_tarihi ASC, id ASC"))
        {
            var cari = app.Bul("cari", f.Tam("cari_id"));
            long pay = f.Tam("tevkifat_pay");
            // Each invoice line becomes one export row. Invoice and buyer fields repeat on every
            // row of the same invoice.
            foreach (var k in app.Kalemler("fatura", f.Id))
            {
                // The delivery note number is taken from the linked load; lines without a load
                // leave it empty.
                var yuk = !k.Bos("yuk_id") ? app.Bul("yuk", k.Tam("yuk_id")) : null;
                satirlar.Add(new object[] { f.Metin("fatura_no"), Tr.TarihBicim(f["fatura_tarihi"]), app.Goster("fatura", "belge_tipi", f["belge_tipi"]), app.Goster("fatura", "senaryo", f["senaryo"]), Tr.TarihBicim(f["vade_tarihi"]), cari?.Metin("vkn_tckn") ?? string.Empty, cari?.Metin("unvan") ?? string.Empty,
                    cari?.Metin("vergi_dairesi") ?? string.Empty, cari?.Metin("adres") ?? string.Empty, cari?.Metin("ilce") ?? string.Empty, Ys.IlAd(cari?["il"]), cari?.Metin("eposta") ?? string.Empty, k.Metin("aciklama"), TutarMetni(k["miktar"]), app.Goster("fatura_kalem", "birim", k["birim"]), TutarMetni(k["birim_fiyat"]), Tr.SayiKisa(k["kdv_orani"]), TutarMetni(k["kdv_tutar"]), TutarMetni(k["tutar"]),
                    pay > 0 ? tevkifatKodu : string.Empty, pay > 0 ? pay.ToString(Inv) + "/10" : string.Empty, TutarMetni(f["tevkif_edilen_kdv"]), TutarMetni(f["odenecek_tutar"]), yuk?.Metin("irsaliye_no") ?? string.Empty });
            }
        }
        // With no rows, no file is produced and the user only gets an info message.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Entegratöre aktarılmayı bekleyen fatura yok."); return; }
        DisaAktar.Tablo(app, "efatura-aktarim-" + Tr.Bugun(), "e-Fatura aktarım", basliklar, satirlar);
    }

    /// <summary>
    /// Rounds with `Ys.Yuvarla`, then always prints two decimals with a Turkish decimal comma and
    /// no grouping. For example, 1234.5 becomes "1234,50".
    /// </summary>
    internal static string TutarMetni(object x) => Ys.Yuvarla(Cevir.Ondalik(x)).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
}
