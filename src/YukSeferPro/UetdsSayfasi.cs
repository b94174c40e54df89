/*
 * Builds a U-ETDS tracking page from stored trips and their loads, and exports the same data as a
 * table. Ciz lists trips whose uetds_durum matches Ys.UetdsAcik, sorted by deadline. It counts how
 * many are overdue or nearly due, draws one card per trip through SeferKarti, then adds a
 * pre-check table for planned trips. SeferKarti reads the trip's loads through Yukleri and shows
 * any missing fields with edit links. It also offers a collapsible text summary built by Ozet, and
 * either a cancellation confirmation or a reference-number entry. Aktar flattens trips into one
 * row per load for DisaAktar.Tablo. Write actions run inside YsArayuz.Dene and announce the change
 * and refresh the page only when it returns true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace YukSeferPro;

/// <summary>
/// U-ETDS bildirim takibi. Bakanlık web servisine otomatik gönderim bu sürümde yapılmaz; ekran mevcut veriden özet,
/// kontrol listesi, e-Devlet giriş özeti ve Excel tablosu üretir, referans numarası kaydedilir.
/// </summary>
public static class UetdsSayfasi
{
    /// <summary>
    /// Shared invariant culture, so counts and weights written into labels, the summary and the
    /// export do not depend on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Seferin yük satırları (gönderici/alıcı/yük/adr yalnız sefere bağlı yükten gelir).</summary>
    private static List<Kayit> Yukleri(Uygulama app, long sid) =>
        app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' ORDER BY `id`", sid);

    /// <summary>
    /// Looks up the province by its text form in Ys.Iller and returns an empty string when it is
    /// not found. An unknown or blank province then gives empty parentheses in the summary and an
    /// empty code column in the export, not an error.
    /// </summary>
    private static string IlKod(object il) => Ys.Iller.TryGetValue(Ys.Metin(il), out var i) ? i.Kod : string.Empty;

    /// <summary>
    /// Returns a SayfaIcerigi holding the statistics grid, one card per pending trip, the pre-check
    /// table, a hint and the page actions.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Checked once and reused: it gates the re-validate action here and every write button on
        // the cards.
        var yetkili = app.Kimlik.Izin("sefer", "yaz");
        // A trip is focused only when the "v" parameter reads "sefer". A null b.Id falls back to
        // 0, and the card whose Id equals this value is highlighted.
        var gostergeSeferId = Ys.Metin(b.Al("v", null)) == "sefer" ? b.Id ?? 0 : 0L;

        // Ascending deadline puts the most urgent trips first, both in the cards and in the
        // counting loop.
        var bekleyen = app.Listele("sefer", new Kosul { ["uetds_durum"] = Ys.UetdsAcik }, "uetds_son_zaman ASC");
        var simdi = Ys.Simdi;
        var gecen = 0;
        var acil = 0;
        foreach (var s in bekleyen)
        {
            var zaman = Ys.Zaman(s["uetds_son_zaman"]);
            // A past deadline counts as overdue, and the continue keeps it out of the urgent count
            // as well. A trip with no deadline is counted in neither.
            if (zaman != null && zaman < simdi) { gecen++; continue; }
            // Urgent means under 7200 seconds, which is two hours, remain. For example, 90 minutes
            // left is 5400 s and counts; 3 hours left is 10800 s and does not.
            if (zaman != null && (zaman.Value - simdi).TotalSeconds < 7200) { acil++; }
        }
        // The fourth statistic counts trips reported since the ":ay_basi" bound, and its subtitle
        // counts the late ones (uetds_gec = 1) against the same bound.
        var icerik = Ui.Dikey(16,
            Ui.DengeliIzgara(new UIElement[]
            {
                Ui.Istatistik("Bildirim bekleyen", bekleyen.Count.ToString(Inv), "kalkan", "mavi"),
                Ui.Istatistik("Son süresi geçen", gecen.ToString(Inv), "uyari", gecen > 0 ? "kirmizi" : "gri"),
                Ui.Istatistik("2 saatten az kalan", acil.ToString(Inv), "saat", acil > 0 ? "sari" : "gri"),
                Ui.Istatistik("Bu ay bildirilen", app.Say("sefer", new Kosul { ["uetds_durum"] = "bildirildi", ["uetds_bildirim_zamani >="] = ":ay_basi" }).ToString(Inv), "onay", "yesil",
                    "Geç: " + app.Say("sefer", new Kosul { ["uetds_gec"] = 1, ["uetds_bildirim_zamani >="] = ":ay_basi" }).ToString(Inv)),
            }, 4, 16, 200));
        icerik.Children.Add(Ui.Baslik("Bildirilecek seferler"));
        // Explains the empty state; the cards loop below then adds nothing.
        if (bekleyen.Count == 0)
        {
            icerik.Children.Add(Ui.Kart(Ui.Bos("Bildirim bekleyen sefer yok. Sefer yola çıktığında (ilk yükleme kaydı) bildirim kaydı kendiliğinden açılır.", "kalkan")));
        }
        foreach (var s in bekleyen)
        {
            // Each card learns whether it is the focused trip, so it can draw an accent border.
            icerik.Children.Add(SeferKarti(app, b, s, yetkili, gostergeSeferId == s.Id));
        }

        // Yaklaşan seferler: 48 saat içinde başlayacak, planlı ve bildirim bekleyen seferler ön kontrolü görür.
        var yaklasan = app.Listele("sefer",
            new Kosul { ["durum"] = "planlandi", ["uetds_durum"] = "bekliyor", ["planlanan_baslangic <="] = ":+2gun" },
            "planlanan_baslangic ASC", 10);
        // The query lists at most 10 planned trips still marked "bekliyor" whose planned start is
        // within the ":+2gun" bound.
        if (yaklasan.Count == 0)
        {
            icerik.Children.Add(Ui.Kart(Ui.Bos("48 saat içinde başlayacak planlı sefer yok.", "takvim"), "Yaklaşan seferler — ön kontrol"));
        }
        else
        {
            var satirlar = yaklasan.Select(s =>
            {
                // Runs one load query and one missing-field check per listed trip. No missing
                // items gives a green badge; otherwise the messages are joined with " · ".
                var eksik = Ys.UetdsEksikler(app, s, Yukleri(app, s.Id));
                object kutu = eksik.Count == 0
                    ? Ui.Rozet("Bilgiler tam", "yesil")
                    : YsArayuz.Kucuk(string.Join(" · ", eksik.Select(e => e.Mesaj)), "DangerBrush");
                // Copies the Id into a local so each row's link closure opens its own trip.
                var sid = s.Id;
                return (object[])
                [
                    Ui.Baglanti(s.Metin("sefer_no"), () => Gezgin.Ac("sefer", sid)),
                    Tr.TarihSaatBicim(s["planlanan_baslangic"]),
                    Ys.Guzergah(s, "cikis_il", "varis_il"),
                    kutu,
                ];
            }).ToList();
            // Only the last column, the pre-check, is flagged true in the column definitions, and
            // it takes twice the star width of the route column.
            icerik.Children.Add(Ui.Kart(Ui.Tablo(
                new[]
                {
                    new TabloSutunu("Sefer", false, "Auto", 0, false),
                    new TabloSutunu("Planlanan başlangıç", false, "Auto", 0, false),
                    new TabloSutunu("Güzergâh", false, "*", 130, false),
                    new TabloSutunu("Ön kontrol", false, "2*", 200, true),
                },
                satirlar, null, null, "Kayıt bulunamadı.", true, null, true
            ), "Yaklaşan seferler — ön kontrol"));
        }
        icerik.Children.Add(Ui.Ipucu("Bu ekran U-ETDS bildirimini hazırlar ve takip eder: bildirimi U-ETDS / e-Devlet ekranından yapıp aldığınız referans numarasını buraya girin. Bakanlık web servisine otomatik gönderim bu sürümde yoktur. Son süre, ilk yükleme zamanı + ayarlardaki bildirim süresidir; güncel mevzuata göre ayarlayın. Bildirimden sonra araç, dorse, şoför ya da yük değişirse güncelleme; sefer iptal edilirse iptal bildirimi istenir."));

        var sayfa = new SayfaIcerigi(icerik);
        if (yetkili)
        {
            // Re-validation runs inside a single Db.Islem call over every non-cancelled trip in
            // the four listed statuses. It calls SeferYenile for each one and counts them in n.
            sayfa.Aksiyonlar.Add(Ui.Buton("Tümünü yeniden doğrula", "ikincil", "yenile", () =>
            {
                var n = 0;
                // If Dene reports failure, the method returns before any announcement, message or
                // refresh.
                if (!YsArayuz.Dene(app, () => app.Db.Islem(() =>
                {
                    foreach (var akt in app.Listele("sefer", new Kosul { ["durum !="] = "iptal", ["uetds_durum"] = new[] { "eksik_bilgi", "hazir", "guncelleme_gerekli", "bekliyor" } }))
                    {
                        Ys.SeferYenile(app, akt.Id);
                        n++;
                    }
                }))) { return; }
                // Announces with Id 0 because many trips may have changed, not a single record.
                KayitIslemleri.Duyur("sefer", 0);
                app.Bildir("basari", n.ToString(Inv) + " seferin U-ETDS verisi yeniden doğrulandı.");
                b.Yenile();
            }));
        }
        // Export is added outside the permission check, so users without write rights can also
        // download it.
        sayfa.Aksiyonlar.Add(Ui.Buton("Tabloyu indir", "hayalet", "indir", () => Aktar(app), "Bildirilecek seferlerin yük satırları (Excel / CSV)"));
        return sayfa;
    }

    /// <summary>
    /// Builds one trip's card. The loads, vehicle, driver and missing-field list are read once here
    /// and shared by the header, the issue box and the summary.
    /// </summary>
    private static UIElement SeferKarti(Uygulama app, SayfaBaglami b, Kayit s, bool yetkili, bool odakta)
    {
        var yukler = Yukleri(app, s.Id);
        // KalanSure gives both the remaining-time text and the badge tone, taken from the same
        // deadline field.
        var (sureMetni, ton) = Ys.KalanSure(s["uetds_son_zaman"]);
        // Only the vehicle and trailer are used; the third value from Tasiyan is discarded.
        var (arac, dorse, _) = Ys.Tasiyan(app, s);
        var sofor = app.Bul("sofor", s.Tam("sofor_id"));
        var eksikler = Ys.UetdsEksikler(app, s, yukler);
        var durum = s.Metin("uetds_durum");

        // Rozet + son süre + plaka, şoför, güzergâh ve yük sayısı aynı satırda, sığmazsa alta kayar.
        var ustSatir = new WrapPanel();
        var yukYazi = Ui.Yazi(
            (arac?.Metin("plaka") ?? string.Empty) + (dorse != null ? " + " + dorse.Metin("plaka") : string.Empty)
            + " · " + (sofor?.Metin("ad_soyad") ?? string.Empty)
            + " · " + Ys.Guzergah(s, "cikis_il", "varis_il")
            + " · " + yukler.Count.ToString(Inv) + " yük",
            true, 13, false);
        yukYazi.VerticalAlignment = VerticalAlignment.Center;
        foreach (var oge in new UIElement[]
        {
            Ui.SecimRozeti(app, "sefer", "uetds_durum", durum),
            Ui.Rozet("Son süre " + Tr.TarihSaatBicim(s["uetds_son_zaman"]) + " · " + sureMetni, ton),
            yukYazi,
        })
        {
            // Right and bottom margins keep the badges and text apart when the WrapPanel moves
            // them onto a new line.
            if (oge is FrameworkElement fe) { fe.Margin = new Thickness(0, 0, 8, 4); }
            ustSatir.Children.Add(oge);
        }
        var icerik = Ui.Dikey(12, ustSatir);

        // The issue box is hidden for "iptal_gerekli" trips, since in that state the card only
        // asks for the cancellation notice.
        if (eksikler.Count > 0 && durum != "iptal_gerekli")
        {
            var liste = Ui.Dikey(4, Ui.Kalin("Eksik / hatalı bilgi"));
            foreach (var e in eksikler)
            {
                var satir = new WrapPanel();
                var metin = Ui.Yazi("• " + e.Mesaj);
                metin.VerticalAlignment = VerticalAlignment.Center;
                satir.Children.Add(metin);
                // An edit link appears only when the issue names a record with a nonzero Id and
                // the user may write to that entity.
                if (e.Id is { } eid && eid != 0 && app.Kimlik.Izin(e.Varlik, "yaz"))
                {
                    var v = e.Varlik;
                    var duzelt = Ui.Baglanti("düzelt", () =>
                    {
                        // If the edit dialog returns false, nothing is recomputed or refreshed.
                        if (!Gezgin.Duzenle(v, eid)) { return; }
                        // Düzeltme güzergâh/araç/şoför kaydındaysa seferin U-ETDS görünümü de ona göre yeniden yazılır.
                        if (v != "sefer") { Ys.SeferYenile(app, s.Id); KayitIslemleri.Duyur("sefer", s.Id); }
                        b.Yenile();
                    });
                    duzelt.Margin = new Thickness(8, 0, 0, 0);
                    satir.Children.Add(duzelt);
                }
                liste.Children.Add(satir);
            }
            // Theme brushes are attached by resource reference, so the red box follows later theme
            // changes.
            var kutu = new Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
            kutu.SetResourceReference(Border.BackgroundProperty, "DangerLightBrush");
            kutu.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
            kutu.Child = liste;
            icerik.Children.Add(kutu);
        }

        // The summary text is built once, when the card is built. The copy button copies this same
        // string, so later data edits appear only after the page refreshes.
        string? ozet = Ozet(app, s, arac, dorse, sofor, yukler);
        var ozetKutusu = Ui.UzunMetin(null, ozet);
        ozetKutusu.Kutu.IsReadOnly = true;
        ozetKutusu.Kutu.MinHeight = 150;
        ozetKutusu.Kutu.MaxHeight = 260;
        ozetKutusu.Kutu.FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI");
        // The summary starts collapsed; OzetAcKapa switches it between Visible and Collapsed on
        // each click.
        ozetKutusu.Visibility = Visibility.Collapsed;
        void OzetAcKapa()
        {
            var acik = ozetKutusu.Visibility != Visibility.Visible;
            ozetKutusu.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
        }
        var ozetDugme = Ui.Buton("e-Devlet giriş özeti", "hayalet", "goz", OzetAcKapa, "Özeti göster / gizle");
        var ozetKopyala = Ui.Buton("Özeti kopyala", "hayalet", "kopyala", () => Ileti.Kopyala(ozet, "Panoya kopyalandı"));
        icerik.Children.Add(Ui.Yatay(8, ozetDugme, ozetKopyala));
        icerik.Children.Add(ozetKutusu);

        if (yetkili)
        {
            var sid = s.Id;
            // Trips that need a cancellation notice get only a confirm button, with no reference
            // field.
            if (durum == "iptal_gerekli")
            {
                icerik.Children.Add(Ui.Yatay(8,
                    Ui.Buton("İptal bildirimi yapıldı", "tehlike", "onay", () =>
                    {
                        if (!YsArayuz.Dene(app, () =>
                        {
                            var akt = app.Bul("sefer", sid);
                            // The trip is read again at click time, so a card drawn before its
                            // status changed cannot mark a cancellation. The throw stops the
                            // action before any write.
                            if (akt == null || akt.Metin("uetds_durum") != "iptal_gerekli") { throw new Hata("Bu sefer için iptal bildirimi beklenmiyor."); }
                            // Sets the status directly, then writes a log entry for the change.
                            app.Db.Guncelle("sefer", new Kayit { ["uetds_durum"] = "iptal_edildi" }, sid);
                            app.KayitEkle("guncelle", "sefer", sid, "U-ETDS iptal bildirimi yapıldı");
                            app.Bildir("basari", akt.Metin("sefer_no") + ": iptal bildirimi kaydedildi.");
                        })) { return; }
                        KayitIslemleri.Duyur("sefer", sid);
                        b.Yenile();
                    })));
            }
            else
            {
                var refKutu = Ui.Metin(null, null, "U-ETDS referans no");
                refKutu.Width = 220;
                // Pressing Enter in the reference box runs the same Bildir as the button.
                refKutu.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Bildir(); } };
                var bildirDugme = Ui.Buton(durum == "guncelleme_gerekli" ? "Güncellemeyi bildirdim" : "Bildirildi olarak işaretle", "basari", "onay", Bildir);
                // Bildir saves only uetds_ref through app.Kaydet. It then reads the trip again to
                // see which status resulted: "bildirildi" gives a success message, any other
                // status a warning. It adds a late note when uetds_gec is set.
                void Bildir()
                {
                    if (!YsArayuz.Dene(app, () =>
                    {
                        var r = Ys.Metin(refKutu.Deger);
                        // An empty reference is rejected before anything is saved.
                        if (r.Length == 0) { throw new Hata("Referans numarasını girin."); }
                        app.Kaydet("sefer", new Kayit { ["uetds_ref"] = r }, sid);
                        var akt = app.Bul("sefer", sid);
                        app.Bildir(akt.Metin("uetds_durum") == "bildirildi" ? "basari" : "uyari",
                            akt.Metin("sefer_no") + ": " + (Ys.UetdsDurum.TryGetValue(akt.Metin("uetds_durum"), out var a) ? a : string.Empty)
                            + (Ys.Evet(akt["uetds_gec"]) ? " (son süre geçtikten sonra bildirildi)" : string.Empty));
                    })) { return; }
                    KayitIslemleri.Duyur("sefer", sid);
                    b.Yenile();
                }
                icerik.Children.Add(Ui.Yatay(8, refKutu, bildirDugme));
            }
        }

        // A local copy of the Id for the header button's closure.
        var seferId = s.Id;
        var kart = Ui.Kart(icerik, s.Metin("sefer_no"), Ui.Buton("Sefer", "hayalet", "goz", () => Gezgin.Ac("sefer", seferId)));
        if (odakta)
        {
            // The focused card gets a thicker accent border so it stands out among the listed
            // trips.
            kart.BorderThickness = new Thickness(2);
            kart.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        }
        return kart;
    }

    /// <summary>e-Devlet ekranına girilecek sefer, araç, şoför ve yük bilgilerinin özet metni.</summary>
    private static string Ozet(Uygulama app, Kayit s, Kayit? arac, Kayit? dorse, Kayit? sofor, IReadOnlyList<Kayit> yukler)
    {
        var sb = new StringBuilder();
        // Uses the actual start time when it is set, otherwise the planned start.
        var baslangic = s.Bos("baslangic_zamani") ? s["planlanan_baslangic"] : s["baslangic_zamani"];
        sb.Append("SEFER: ").Append(s.Metin("sefer_no"))
          .Append("\nAraç plakası: ").Append(arac?.MetinVeyaNull("plaka") ?? "-")
          .Append("\nDorse plakası: ").Append(dorse?.MetinVeyaNull("plaka") ?? "-")
          .Append("\nŞoför: ").Append(sofor?.MetinVeyaNull("ad_soyad") ?? "-").Append(" / TCKN ").Append(sofor?.MetinVeyaNull("tckn") ?? "-")
          .Append("\nSefer başlangıcı: ").Append(Tr.TarihSaatBicim(baslangic))
          .Append("\nGüzergâh: ").Append(Ys.Guzergah(s, "cikis_il", "varis_il"));
        // Loads are numbered from 1. Three loads appear as YÜK 1, YÜK 2 and YÜK 3, with a blank
        // line before each.
        for (var i = 0; i < yukler.Count; i++)
        {
            var y = yukler[i];
            sb.Append("\n\nYÜK ").Append((i + 1).ToString(Inv)).Append(": ").Append(y.Metin("yuk_no"))
              .Append("\nGönderici: ").Append(y.Metin("gonderici_unvan")).Append(" (").Append(y.Metin("gonderici_vkn")).Append(')')
              .Append("\nAlıcı: ").Append(y.Metin("alici_unvan")).Append(" (").Append(y.Metin("alici_vkn")).Append(')')
              .Append("\nYükleme: ").Append(Ys.IlAd(y["yukleme_il"])).Append(" (").Append(IlKod(y["yukleme_il"])).Append(") / ").Append(y.Metin("yukleme_ilce"))
              .Append(" · ").Append(Tr.TarihSaatBicim(y["yukleme_zamani"]))
              .Append("\nBoşaltma: ").Append(Ys.IlAd(y["bosaltma_il"])).Append(" (").Append(IlKod(y["bosaltma_il"])).Append(") / ").Append(y.Metin("bosaltma_ilce"))
              .Append("\nYük: ").Append(y.Metin("yuk_cinsi")).Append(" · HS ").Append(y.Metin("hs_kodu"))
              .Append(" · ").Append(y.Tam("agirlik_kg").ToString(Inv)).Append(" kg")
              .Append(Ys.Evet(y["adr"]) ? " · ADR UN" + y.Metin("un_no") : string.Empty);
        }
        return sb.ToString();
    }

    /// <summary>Bildirim bekleyen (ve güncelleme bekleyen) seferler yük satırları hâlinde Excel tablosu olarak dışa alınır.</summary>
    public static void Aktar(Uygulama app)
    {
        // The 26 headers must stay in the same order as the 26 values in each row built below.
        string[] baslik =
        [
            "Sefer no", "Durum", "Son bildirim", "Araç plakası", "Dorse plakası", "Şoför TCKN", "Şoför", "İkinci şoför TCKN",
            "Sefer başlangıcı", "Yük no", "Gönderici VKN/TCKN", "Gönderici", "Alıcı VKN/TCKN", "Alıcı",
            "Yükleme il kodu", "Yükleme il", "Yükleme ilçe", "Boşaltma il kodu", "Boşaltma il", "Boşaltma ilçe",
            "Yükleme zamanı", "HS (GTİP) kodu", "Yük cinsi", "Miktar (kg)", "UN no", "İrsaliye no",
        ];
        var satirlar = new List<IReadOnlyList<object?>>();
        // Only trips in these three statuses are exported, sorted by deadline.
        foreach (var s in app.Listele("sefer", new Kosul { ["uetds_durum"] = new[] { "eksik_bilgi", "hazir", "guncelleme_gerekli" } }, "uetds_son_zaman ASC"))
        {
            var (arac, dorse, _) = Ys.Tasiyan(app, s);
            var sofor = app.Bul("sofor", s.Tam("sofor_id"));
            // The second driver is looked up only when ikinci_sofor_id is set; otherwise its
            // column stays empty.
            var ikinciSofor = s.Bos("ikinci_sofor_id") ? null : app.Bul("sofor", s.Tam("ikinci_sofor_id"));
            // Each load becomes one row that repeats its trip's columns. A trip with no active
            // loads adds no rows.
            foreach (var y in Yukleri(app, s.Id))
            {
                satirlar.Add(
                [
                    s.Metin("sefer_no"), Ys.UetdsDurum.TryGetValue(s.Metin("uetds_durum"), out var d) ? d : s.Metin("uetds_durum"), Tr.TarihSaatBicim(s["uetds_son_zaman"]),
                    arac?.Metin("plaka") ?? string.Empty, dorse?.Metin("plaka") ?? string.Empty, sofor?.Metin("tckn") ?? string.Empty, sofor?.Metin("ad_soyad") ?? string.Empty, ikinciSofor?.Metin("tckn") ?? string.Empty,
                    Tr.TarihSaatBicim(s.Bos("baslangic_zamani") ? s["planlanan_baslangic"] : s["baslangic_zamani"]),
                    y.Metin("yuk_no"), y.Metin("gonderici_vkn"), y.Metin("gonderici_unvan"), y.Metin("alici_vkn"), y.Metin("alici_unvan"),
                    IlKod(y["yukleme_il"]), Ys.IlAd(y["yukleme_il"]), y.Metin("yukleme_ilce"), IlKod(y["bosaltma_il"]), Ys.IlAd(y["bosaltma_il"]), y.Metin("bosaltma_ilce"),
                    Tr.TarihSaatBicim(y["yukleme_zamani"]), y.Metin("hs_kodu"), y.Metin("yuk_cinsi"), y.Tam("agirlik_kg").ToString(Inv), y.Metin("un_no"), y.Metin("irsaliye_no"),
                ]);
            }
        }
        // With no rows, the user gets an info message and no file is written.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Bildirilecek sefer yok."); return; }
        // The file name has a timestamp suffix built with the PHP-style "Y-m-d-Hi" format.
        DisaAktar.Tablo(app, "uetds-bildirim-" + Tr.PhpTarih("Y-m-d-Hi"), "U-ETDS bildirimi", baslik, satirlar);
    }
}
