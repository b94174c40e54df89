/*
 * Builds two report pages: profit and loss by route over a chosen date range, and aging of open
 * customer receivables by days overdue. The route report calls Aralik to read the page's
 * "bas"/"bit" parameters and build a filter card. That card's button writes new dates back into
 * the page parameters and refreshes the page, so each refresh re-runs the report with the chosen
 * range. Trips are summed per origin/destination into GuzergahGrubu accumulators, then sorted by
 * net profit into table rows with a totals footer. The aging report puts each customer's open
 * invoice remainders into six buckets and also adds them to grand totals.
 */
namespace YukSeferPro;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

/// <summary>Yük/Sefer Pro — raporlar. Güzergâh bazlı kâr/zarar ve müşteri alacaklarının vade yaşlandırması.</summary>
public static class YsRaporlar
{
    /// <summary>
    /// Invariant culture keeps the "yyyy-MM-dd" parsing and formatting independent of the user's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Missing or unreadable parameters fall back to 180 days before today and today. Swapping
    /// reversed bounds by ordinal comparison works because both strings are in yyyy-MM-dd form,
    /// which the ParseExact calls below also require.
    /// </summary>
    private static (string bas, string bit, UIElement filtre) Aralik(SayfaBaglami b)
    {
        string bas = Alan.TarihCoz(Ys.Metin(b.Al("bas"))) ?? Ys.GunMetin(Saat.Bugun.AddDays(-180));
        string bit = Alan.TarihCoz(Ys.Metin(b.Al("bit"))) ?? Tr.Bugun();
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        TarihAlani basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basGirdi.Width = 150;
        TarihAlani bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitGirdi.Width = 150;
        // Copies captured by the button's lambda, so a cleared date picker (null Deger) falls back
        // to the range currently shown.
        string varsayilanBas = bas, varsayilanBit = bit;
        Button gosterBtn = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? varsayilanBas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? varsayilanBit;
            b.Yenile();
        });
        TextBlock donem = Ui.Yazi("Dönem", false, 13, true);
        donem.VerticalAlignment = VerticalAlignment.Center;
        TextBlock ara = Ui.Yazi("–", true);
        ara.VerticalAlignment = VerticalAlignment.Center;
        WrapPanel satir = new();
        foreach (UIElement x in new UIElement[] { donem, basGirdi, ara, bitGirdi, gosterBtn })
        {
            if (x is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
            satir.Children.Add(x);
        }
        return (bas, bit, Ui.Kart(satir));
    }

    /// <summary>Güzergâh bazlı kâr/zarar — net kâra göre, km ve ton başı gelir dâhil.</summary>
    public static object Guzergah(Uygulama app, SayfaBaglami b)
    {
        var tanim = Aralik(b);
        Dictionary<string, GuzergahGrubu> gruplar = [];
        // Tamamlanmış / kapanmış seferlerin kâr-zarar kırılımı — iptaller hariç
        List<string> sira = [];
        // Only trips with status "tamamlandi" or "kapandi" are listed. The 00:00:00 and 23:59:59
        // suffixes make both end days count in full.
        foreach (Kayit r in app.Listele("sefer", new Kosul
        {
            ["durum"] = new[] { "tamamlandi", "kapandi" },
            ["planlanan_baslangic >="] = tanim.bas + " 00:00:00", ["planlanan_baslangic <="] = tanim.bit + " 23:59:59"
        }))
        {
            string anahtar = r.Metin("cikis_il") + "|" + r.Metin("varis_il");
            if (!gruplar.TryGetValue(anahtar, out GuzergahGrubu? g))
            {
                g = new GuzergahGrubu { Ad = Ys.Guzergah(r) };
                gruplar[anahtar] = g;
                sira.Add(anahtar);
            }
            g.Sefer++;
            g.Gelir += r.Ondalik("toplam_gelir");
            g.Net += r.Ondalik("net_kar");
            // Actual km is used when it is nonzero, otherwise planned km, and empty km is always
            // added. Example: actual 0, planned 500, empty 40 gives 540.
            g.Km += (r.Ondalik("gercek_km") != 0 ? r.Ondalik("gercek_km") : r.Ondalik("planlanan_km")) + r.Ondalik("bos_km");
            // Runs one query per trip. It sums the kg of that trip's loads that are not cancelled
            // and converts to tonnes, so 24000 kg adds 24.
            g.Ton += app.Db.DegerOndalik("SELECT COALESCE(SUM(`agirlik_kg`),0) FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal'", r.Id) / 1000m;
        }
        string aralikEtiket = Tr.TarihBicim(tanim.bas) + " – " + Tr.TarihBicim(tanim.bit);
        // Returns early with an empty-state card. Every group that does exist has at least one
        // trip, so the divisions by g.Sefer below never see zero.
        if (gruplar.Count == 0) return Ui.Dikey(16, tanim.filtre, Ui.Kart(Ui.Bos("Bu dönemde tamamlanmış sefer yok.", "harita"), aralikEtiket));
        List<GuzergahGrubu> sirali = [.. sira.Select(x => gruplar[x]).OrderByDescending(g => g.Net)];
        int toplamSefer = 0;
        decimal toplamGelir = 0, toplamNet = 0;
        List<object[]> satirlar = [];
        foreach (GuzergahGrubu g in sirali)
        {
            toplamSefer += g.Sefer;
            toplamGelir += g.Gelir;
            toplamNet += g.Net;
            // Example: Gelir 30000, Net 6000 over 3 trips gives an average freight of 10000, an
            // average cost of 8000 and a 20.0 % margin. The per-km and per-tonne cells show a dash
            // when their divisor is zero.
            satirlar.Add(new object[]
            {
                g.Ad,
                g.Sefer.ToString(Inv),
                Tr.ParaBicim(g.Gelir / g.Sefer, "₺"),
                Tr.ParaBicim((g.Gelir - g.Net) / g.Sefer, "₺"),
                g.Net < 0 ? YsArayuz.Zarar(Tr.ParaBicim(g.Net, "₺")) : Ui.Kalin(Tr.ParaBicim(g.Net, "₺")),
                g.Gelir > 0 ? Tr.SayiBicim(g.Net / g.Gelir * 100, 1) + " %" : "—",
                g.Km > 0 ? Tr.ParaBicim(g.Gelir / g.Km, "₺") : "—",
                g.Ton > 0 ? Tr.ParaBicim(g.Gelir / g.Ton, "₺") : "—"
            });
        }
        // The footer leaves the average and per-unit columns null. Its margin comes from total net
        // over total revenue, not from an average of the route margins.
        TabloGorunumu tablo = Ui.Tablo(
            [
                new TabloSutunu(Metin: "Güzergâh", Sigdir: false, Genislik: "1.6*", MinGenislik: 160),
                new TabloSutunu("Sefer", Sigdir: true),
                new TabloSutunu("Ort. navlun", Sigdir: true),
                new TabloSutunu("Ort. maliyet", Sigdir: true),
                new TabloSutunu("Net kâr", Sigdir: true),
                new TabloSutunu("Marj", Sigdir: true),
                new TabloSutunu("Km başı gelir", Sigdir: true),
                new TabloSutunu("Ton başı gelir", Sigdir: true)
            ],
            satirlar,
            alt: [Ui.Kalin("Toplam"), Ui.Kalin(toplamSefer.ToString(Inv)), null, null, Ui.Kalin(Tr.ParaBicim(toplamNet, "₺")),
                toplamGelir > 0 ? Tr.SayiBicim(toplamNet / toplamGelir * 100, 1) + " %" : "—", null, null]);
        return Ui.Dikey(16, tanim.filtre,
            Ui.Kart(Ui.GenisTablo(tablo, 900), aralikEtiket),
            Ui.Ipucu("Maliyet = navlun − net kâr (yakıt, masraflar, km başı sabit maliyet payı, prim, harcırah ve taşeron navlunu dahil). Km başı gelir dolu + boş km üzerinden hesaplanır."));
    }

    /// <summary>Açık müşteri alacakları — vade gecikmesine göre gruplama; faturaya bağlanmamış tahsilatlar en eski faturadan düşülür.</summary>
    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        List<object[]> satirlar = [];
        List<long> cariler = [];
        // Index 0 holds the total, 1 not yet due, and 2 to 5 the 1–30, 31–60, 61–90 and 90+ day
        // ranges. The same layout is used for each customer's kova.
        decimal[] toplamlar = new decimal[6];
        foreach (Kayit cari in app.Listele("cari", new Kosul { ["tur"] = "musteri" }, "unvan ASC"))
        {
            List<Ys.AcikFatura> acik = Ys.CariAcikFaturalar(app, cari.Id);
            // Customers without open invoices get no row and no entry in cariler.
            if (acik.Count == 0) continue;
            decimal[] kova = new decimal[6]; // toplam · vadesi gelmemiş · 1–30 · 31–60 · 61–90 · 90+
            foreach (Ys.AcikFatura f in acik)
            {
                int gun = f.Gecikme;
                // Upper bounds are inclusive. A delay of 0 or less goes to slot 1, 30 goes to slot
                // 2, 45 to slot 3 and 91 to slot 5.
                int sinif = gun <= 0 ? 1 : gun <= 30 ? 2 : gun <= 60 ? 3 : gun <= 90 ? 4 : 5;
                kova[sinif] += f.Kalan;
                kova[0] += f.Kalan;
            }
            for (int i = 0; i < 6; i++) toplamlar[i] += kova[i];
            // A limit of zero or less shows a dash. Otherwise the badge depends on CariBakiye
            // compared with the limit, not on the aged total in kova[0].
            decimal limit = cari.Ondalik("risk_limiti");
            decimal kullanilan = Ys.CariBakiye(app, cari.Id);
            long cid = cari.Id;
            // Kept in step with satirlar, so the table's row-click index i opens the same customer
            // as that row's link.
            cariler.Add(cid);
            satirlar.Add(
            [
                Ui.Baglanti(cari.Metin("unvan"), () => Gezgin.Ac("cari", cid)),
                Ui.Kalin(Tr.ParaBicim(kova[0], "₺")),
                TutarHucresi(kova[1]),
                TutarHucresi(kova[2]),
                TutarHucresi(kova[3]),
                TutarHucresi(kova[4], kirmizi: true),
                TutarHucresi(kova[5], kirmizi: true),
                limit <= 0 ? Ui.Yazi("—", true, 13, false, true) : (kullanilan > limit ? Ui.Rozet("Limit aşıldı", "kirmizi", true) : Tr.ParaBicim(limit, "₺"))
            ]);
        }
        if (satirlar.Count == 0) return Ui.Kart(Ui.Bos("Açık müşteri alacağı yok.", "para"));
        List<object> toplamSatiri = [Ui.Kalin("Toplam")];
        // Gives a label, six totals and a null for the risk limit column, which makes eight cells
        // to match the eight columns.
        toplamSatiri.AddRange(toplamlar.Select(v => (object)Ui.Kalin(Tr.ParaBicim(v, "₺"))));
        toplamSatiri.Add(null);
        TabloGorunumu tablo = Ui.Tablo(
            [
                new TabloSutunu(Metin: "Müşteri", Genislik: "1.8*", MinGenislik: 160),
                new TabloSutunu("Açık alacak", Sigdir: true),
                new TabloSutunu("Vadesi gelmemiş", Sigdir: true),
                new TabloSutunu("1–30 gün", Sigdir: true),
                new TabloSutunu("31–60 gün", Sigdir: true),
                new TabloSutunu("61–90 gün", Sigdir: true),
                new TabloSutunu("90+ gün", Sigdir: true),
                new TabloSutunu("Risk limiti", Sigdir: true)
            ],
            satirlar,
            tikla: i => Gezgin.Ac("cari", cariler[i]),
            alt: toplamSatiri);
        return Ui.Dikey(16,
            Ui.Kart(Ui.GenisTablo(tablo, 860), "Vade yaşlandırma (" + Tr.TarihBicim(Tr.Bugun()) + ")"),
            Ui.Ipucu("Kesilmiş faturaların kalanı vade tarihine göre gruplanır; faturaya bağlanmamış tahsilatlar vadesi en eski faturadan düşülür."));
    }

    // Sıfır ya da eksi tutar için soluk tire, aksi hâlde biçimli tutar
    internal static object TutarHucresi(decimal v, bool kirmizi = false) => v <= 0 ? Ui.Yazi("—", true, 13, false, true) : (kirmizi ? YsArayuz.Zarar(Tr.ParaBicim(v, "₺")) : Tr.ParaBicim(v, "₺"));

    /// <summary>
    /// Running totals for one route: trip count, revenue, net profit, distance, tonnage and a
    /// display name.
    /// </summary>
    private sealed class GuzergahGrubu
    {
        public int Sefer;
        public decimal Gelir;
        public decimal Net;
        public decimal Km;
        public decimal Ton;
        public string Ad = string.Empty;
    }
}
