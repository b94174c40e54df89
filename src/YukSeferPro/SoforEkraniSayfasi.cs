/*
 * Builds the driver screen. It first picks whose trips to show: the user's own linked driver or,
 * for non-driver roles, a driver chosen through the "sofor" page parameter. If neither applies, it
 * shows a warning or a driver picker instead. For that driver it lists up to ten open trips as
 * cards, then adds an expense form and the eight latest expenses. Each card has delivery forms per
 * load and sections that depend on trip status. Every save button passes its work to the local
 * Islem wrapper, which runs it through YsArayuz.Dene, announces the changed tables, shows a
 * success message and rebuilds the page. Each save first re-reads the trip through Seferim, which
 * rejects trips not assigned to this driver. FotoSecici and ImzaAlani hold photos and the
 * signature in memory until a save copies or renders them.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YukSeferPro;

/// <summary>
/// Şoför Ekranı: şoför kendi açık seferlerini görür; yüklemeyi, teslimi (teslim alanın adı,
/// imzası ve fotoğraflarıyla), yoldaki olayları, bitiş km'sini ve masraflarını girer.
/// Ofisten bir şoför seçilerek onun adına da kayıt girilebilir.
/// </summary>
public static class SoforEkraniSayfasi
{
    /// <summary>
    /// Draws the whole page for one request; the local functions Seferim and Islem capture app, b
    /// and benId and are handed down to every card and form.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var rol = app.Kimlik.Rol;
        var aktif = Ys.AktifSofor(app);
        // asil is true only when the driver came from Ys.AktifSofor; otherwise the subtitle marks
        // the entry as made from the office.
        var asil = aktif != null;
        // Only non-driver roles may pick a driver through the page parameter, so a driver user
        // with no linked card cannot open another driver's screen this way.
        if (aktif == null && rol != "sofor")
        {
            var secili = Ys.Metin(b.Al("sofor"));
            // A missing or non-numeric parameter becomes 0, which is treated as no selection
            // rather than looked up.
            var sid = Cevir.SayisalMi(secili) ? Cevir.Tam(secili) : 0L;
            aktif = sid != 0 ? app.Bul("sofor", sid) : null;
        }
        if (aktif == null)
        {
            // A driver without a linked card gets the warning; office users get the picker table.
            return rol == "sofor"
                ? Ui.Uyari("Kullanıcınız bir şoför kartına bağlı değil. Ofisten şoför kartınızdaki \"Şoför ekranı kullanıcısı\" alanına hesabınızın eklenmesini isteyin.")
                : SoforSecimi(app);
        }
        var benId = aktif.Id;
        // A non-negative balance is shown in orange as advance held by the driver. A negative one
        // is shown in green as money owed by the company, using its absolute value, so -1500 is
        // displayed as 1500 under "Firmanın bana borcu".
        var avans = Ys.SoforAvans(app, benId);
        var baslik = Ui.Dikey(2,
            Ui.Yazi(aktif.Metin("ad_soyad"), false, 17.0, true, false),
            YsArayuz.Kucuk(Tr.TarihUzun(Tr.Bugun(), true), null));
        var durum = Ui.Istatistik(avans >= 0 ? "Üzerimdeki avans" : "Firmanın bana borcu", Tr.ParaBicim(Math.Abs(avans)),
            "cuzdan", avans >= 0 ? "turuncu" : "yesil");
        // Two columns: the name and date take the remaining width, and the balance box keeps a
        // fixed 240 units.
        var ustSatir = new Grid();
        ustSatir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ustSatir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        baslik.VerticalAlignment = VerticalAlignment.Center;
        ustSatir.Children.Add(baslik);
        Grid.SetColumn(durum, 1);
        ustSatir.Children.Add(durum);
        var yigin = Ui.Dikey(16, Ui.Kart(ustSatir));
        yigin.MaxWidth = 860;
        yigin.HorizontalAlignment = HorizontalAlignment.Left;
        // Şoförün açık seferleri
        var seferler = app.Db.Satirlar(
            "SELECT * FROM `sefer` WHERE (`sofor_id` = ? OR `ikinci_sofor_id` = ?) " +
            "AND (`durum` IN ('planlandi','yolda') OR (`durum` = 'tamamlandi' AND `bitis_km` IS NULL)) " +
            "ORDER BY `planlanan_baslangic` ASC LIMIT 10", benId, benId);
        // An empty list only adds a notice; drawing continues so the expense history still
        // appears.
        if (seferler.Count == 0)
        {
            yigin.Children.Add(Ui.Kart(Ui.Bos("Size atanmış açık sefer yok.", "kamyon")));
        }
        var seferSecenek = new List<SecimOgesi>();
        foreach (var s in seferler)
        {
            var sid = s.Id;
            // The option value is the id in invariant digits, which MasrafFormu turns back into a
            // number with Cevir.Tam.
            seferSecenek.Add(new SecimOgesi(sid.ToString(Inv), s.Metin("sefer_no") + " · " + Ys.Guzergah(s)));
            yigin.Children.Add(SeferKarti(app, s, benId, Seferim, Islem));
        }
        if (seferSecenek.Count > 0)
        {
            // The expense form needs a trip to attach to, so it is shown only when at least one
            // open trip exists.
            yigin.Children.Add(MasrafFormu(app, rol, benId, seferSecenek, Seferim, Islem));
        }
        // Son girilen masraflar
        var masraflar = app.Db.Satirlar(
            "SELECT * FROM `sefer_masraf` WHERE `sofor_id` = ? ORDER BY `islem_zamani` DESC, `id` DESC LIMIT 8", benId);
        yigin.Children.Add(Ui.Kart(masraflar.Count > 0
            ? Ui.Tablo([ new("Zaman", false, "Auto"), new("Tür", false, "*"), new("Tutar", true), new("Onay") ],
                masraflar.Select(m => new object?[]
                {
                    Tr.TarihSaatBicim(m["islem_zamani"]), Ys.MasrafTurleri.GetValueOrDefault(m.Metin("masraf_turu"), m.Metin("masraf_turu")),
                    Tr.ParaBicim(m["tutar_kdv_dahil"]), Ui.SecimRozeti(app, "sefer_masraf", "onay_durumu", m["onay_durumu"])
                }))
            : Ui.Bos("Henüz masraf girmediniz.", "fis"), "Son masraflarım"));
        yigin.Children.Add(Ui.Ipucu("Masaüstü programında konum alınmaz; teslim kanıtı için teslim alanın adı, imzası ve fotoğrafı kaydedilir. " +
            "Şoförün telefonundan girilen konumlu kayıtlar ofiste de aynı listede görünür."));
        return new SayfaIcerigi(yigin, null)
        {
            AltBaslik = aktif.Metin("ad_soyad") + " · " +
                seferler.Count.ToString(Inv) + " açık sefer" + (asil ? "" : " (ofisten giriş)")
        };

        // Looks the trip up again at save time rather than trusting the row loaded when the page
        // was drawn. A trip deleted or reassigned since then raises Hata, which stops the save.
        // Being second driver counts as assigned.
        Kayit Seferim(long id)
        {
            var sefer = app.Bul("sefer", id);
            if (sefer == null || (benId != sefer.Tam("sofor_id") && benId != sefer.Tam("ikinci_sofor_id")))
            {
                throw new Hata("Sefer bulunamadı ya da size atanmamış.");
            }
            return sefer;
        }

        // If YsArayuz.Dene reports failure, nothing is announced, no message is shown and the page
        // is not refreshed, so the user's input stays on screen. On success all three tables that
        // any form on this page writes are announced, since the wrapper does not know which one
        // changed. An empty message skips the notification.
        void Islem(Action yap, string mesaj)
        {
            if (!YsArayuz.Dene(app, yap))
            {
                return;
            }
            KayitIslemleri.Duyur("teslim_kaydi", 0L);
            KayitIslemleri.Duyur("sefer", 0L);
            KayitIslemleri.Duyur("sefer_masraf", 0L);
            if (mesaj.Length > 0)
            {
                app.Bildir("basari", mesaj);
            }
            // Rebuilds the page so new statuses, records and balances appear and the saved form
            // resets.
            b.Yenile();
        }
    }

    /// <summary>
    /// Lists active drivers alphabetically with a per-driver count of planned or on-the-road trips.
    /// The count runs as one extra query per driver and, unlike the main list, leaves out completed
    /// trips awaiting end km.
    /// </summary>
    private static UIElement SoforSecimi(Uygulama app)
    {
        var soforler = app.Listele("sofor", new Kosul { ["durum"] = "aktif" }, "ad_soyad ASC")
            .Select(sofor =>
            {
                var acik = app.Db.DegerTam("SELECT COUNT(*) FROM `sefer` WHERE (`sofor_id` = ? OR `ikinci_sofor_id` = ?) AND `durum` IN ('planlandi','yolda')", sofor.Id, sofor.Id);
                // The id is copied to a local so each row's button navigates with its own driver;
                // Ciz reads this "sofor" value back on the next draw.
                var sid = sofor.Id;
                return new object?[] { sofor.Metin("ad_soyad"), Tr.TelefonBicim(sofor.Metin("telefon")), acik.ToString(Inv),
                    Ui.Buton("Şoför ekranını aç", "ikincil", "telefon", () => Gezgin.Sayfa("sofor-ekrani", new { sofor = sid })) };
            })
            .ToList();
        return Ui.Dikey(16,
            Ui.Uyari("Bu ekran şoförlerin kendi seferlerini yönetmesi içindir: şoför kartına \"Şoför ekranı kullanıcısı\" bağlanan kullanıcı giriş yapınca kendi seferlerini görür. Ofisten bir şoför adına kayıt girmek için şoför seçin.", "bilgi"),
            Ui.Kart(soforler.Count > 0
                ? Ui.Tablo([ new("Şoför", false, "*"), new("Telefon"), new("Açık sefer", true), new(string.Empty) ], soforler)
                : Ui.Bos("Aktif şoför yok.", "kullanici"), "Şoför seçin"));
    }

    /// <summary>Açılır bölüm: başlık düğmesiyle gösterilip gizlenen içerik.</summary>
    private static UIElement Bolum(string baslik, string simge, string tur, UIElement icerik, bool acik = false)
    {
        // The panel starts collapsed unless acik is set; resource references keep its colours in
        // step with the current theme brushes.
        var yigin = Ui.Dikey(10);
        var panel = new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = icerik, Visibility = acik ? Visibility.Visible : Visibility.Collapsed };
        panel.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        panel.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // The header button only flips the panel between Visible and Collapsed; the content is
        // built once and keeps its entered values while hidden.
        var dugme = Ui.Buton(baslik, tur, simge, () => panel.Visibility = panel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
        dugme.HorizontalAlignment = HorizontalAlignment.Stretch;
        dugme.MinHeight = 38;
        yigin.Children.Add(dugme);
        yigin.Children.Add(panel);
        return yigin;
    }

    /// <summary>
    /// Turns blank input into null, so optional text columns store null rather than an empty
    /// string.
    /// </summary>
    private static string? Bosa(string m)
    {
        var t = Ys.Metin(m);
        return t.Length > 0 ? t : null;
    }

    /// <summary>
    /// Builds one trip card. It shows load details with a delivery form where allowed, then adds
    /// sections that depend on trip status: loading while planned, incident reporting while on the
    /// road, and end km while the trip is on the road or completed without end km.
    /// </summary>
    private static UIElement SeferKarti(Uygulama app, Kayit s, long benId, Func<long, Kayit> seferim, Action<Action, string> islem)
    {
        var sid = s.Id;
        // Only the vehicle and trailer are used; the third value returned by Ys.Tasiyan is
        // discarded.
        var (arac, dorse, _) = Ys.Tasiyan(app, s);
        // Cancelled loads are hidden; the rest are ordered by loading time, with id as
        // tie-breaker.
        var yukler = app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' ORDER BY `yukleme_zamani`, `id`", sid);
        var durum = s.Metin("durum");
        // With no vehicle the plate text is empty; the trailer plate is appended after " + " only
        // when a trailer exists.
        var baslikYazi = Ui.Kalin((arac?.Metin("plaka") ?? "") + (dorse != null ? " + " + dorse.Metin("plaka") : ""));
        baslikYazi.VerticalAlignment = VerticalAlignment.Center;
        var icerik = Ui.Dikey(10, Ui.Yatay(8, Ui.SecimRozeti(app, "sefer", "durum", durum), baslikYazi));
        icerik.Children.Add(Ui.Yazi(Ys.Guzergah(s), false, 16.0, true, true));
        // Shows the actual start time once recorded, otherwise the planned start.
        icerik.Children.Add(Ui.Yazi("Başlangıç " + Tr.TarihSaatBicim(s.Bos("baslangic_zamani") ? s["planlanan_baslangic"] : s["baslangic_zamani"]) +
            (s.Bos("tahmini_varis") ? "" : " · tahmini varış " + Tr.TarihSaatBicim(s["tahmini_varis"])), true, 13.0, false, true));
        if (!s.Bos("surus_uyarisi"))
        {
            icerik.Children.Add(YsArayuz.Kucuk(s.Metin("surus_uyarisi"), "WarnBrush"));
        }
        // Load options are gathered here for the incident form's optional load picker further
        // down.
        var yukSecenek = new List<SecimOgesi>();
        foreach (var y in yukler)
        {
            var yid = y.Id;
            yukSecenek.Add(new SecimOgesi(yid.ToString(Inv), y.Metin("yuk_no") + " · " + y.Metin("alici_unvan")));
            var yukNo = Ui.Kalin(y.Metin("yuk_no"));
            yukNo.VerticalAlignment = VerticalAlignment.Center;
            var yukSatiri = Ui.Yatay(8, yukNo, Ui.SecimRozeti(app, "yuk", "durum", y["durum"]));
            // Dangerous-goods loads get a red badge carrying their UN number.
            if (Ys.Evet(y["adr"]))
            {
                yukSatiri.Children.Add(Ui.Rozet("ADR UN" + y.Metin("un_no"), "kirmizi", true));
            }
            var yk = Ui.Dikey(6, yukSatiri);
            // The pallet part is omitted when the count is 0, and the waybill part when its number
            // is empty; weight is printed with no decimals.
            yk.Children.Add(Ui.Yazi(y.Metin("yuk_cinsi") + " · " + Tr.SayiBicim(y["agirlik_kg"], 0) + " kg" +
                (y.Tam("palet_adedi") == 0 ? "" : " · " + y.Tam("palet_adedi").ToString(Inv) + " palet") +
                (y.Bos("irsaliye_no") ? "" : " · İrsaliye " + y.Metin("irsaliye_no")), false, 13.0, false, true));
            yk.Children.Add(Adres("Yükleme", y.Metin("gonderici_unvan"), y.Metin("yukleme_adresi"), y.Metin("yukleme_ilce"), y.Metin("yukleme_il"), null));
            yk.Children.Add(Adres("Teslim", y.Metin("alici_unvan"), y.Metin("bosaltma_adresi"), y.Metin("bosaltma_ilce"), y.Metin("bosaltma_il"), y.MetinVeyaNull("alici_telefon")));
            // Delivery can be recorded only while the trip is on the road and the load is still
            // planned or loaded, so delivered loads lose the form after the refresh.
            var teslimEdilebilir = durum == "yolda" && y.Metin("durum") is "planlandi" or "yuklendi";
            if (teslimEdilebilir)
            {
                yk.Children.Add(TeslimFormu(app, y, sid, benId, seferim, islem));
            }
            var kart = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = yk };
            kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            icerik.Children.Add(kart);
        }
        // planlandi → Yola çık
        if (durum == "planlandi")
        {
            // Start km is optional; when the vehicle has a km counter, its current reading is
            // offered as a hint.
            var km = Ui.Sayi("Başlangıç km", null, 0, null, false,
                arac != null && arac["km_sayac"] != null ? "Araç sayacı: " + Tr.SayiBicim(arac["km_sayac"], 0) + " km" : null);
            var foto = new FotoSecici();
            var not = Ui.UzunMetin("Not");
            // Re-checks status at save time, so a second click or another session that already
            // started the trip is rejected. This handler writes only a loading event row and does
            // not update the trip record itself.
            var dugme = Ui.Buton("Yüklemeyi kaydet", "ana", "kamyon", () => islem(() =>
            {
                if (seferim(sid).Metin("durum") != "planlandi")
                {
                    throw new Hata("Sefer zaten başlamış.");
                }
                app.Kaydet("teslim_kaydi", new Kayit
                {
                    ["sefer_id"] = sid, ["sofor_id"] = benId, ["olay_turu"] = "yukleme",
                    ["olay_zamani"] = Tr.Simdi(), ["km_sayac"] = km.Deger.HasValue ? (long)km.Deger.Value : null,
                    ["foto"] = foto.Kaydet(app, "yukleme"), ["aciklama"] = Bosa(not.Deger), ["kaynak"] = "sofor_ekrani"
                });
            }, "Yükleme kaydedildi, sefer yolda. İyi yolculuklar!"));
            // This section opens expanded because loading is the next expected step for a planned
            // trip.
            icerik.Children.Add(Bolum("Yükledim, yola çıkıyorum", "kamyon", "ana",
                Ui.Dikey(10, km, foto.Ogesi("Yükleme fotoğrafı (isteğe bağlı)"), not, dugme), true));
        }
        // yolda → Bekleme / hasar / arıza bildir
        if (durum == "yolda")
        {
            // The six options here must match the whitelist checked in the save handler below.
            var tur = Ui.Secim("Olay", [
                new("bekleme_basladi", "Bekleme başladı"), new("bekleme_bitti", "Bekleme bitti"),
                new("hasar", "Hasar"), new("ariza", "Arıza"), new("kaza", "Kaza"), new("mola", "Mola / dinlenme")
            ], null, "Seçiniz…", true);
            // With exactly one load it is preselected; leaving the placeholder means the event
            // applies to the whole trip.
            var yuk = yukSecenek.Count > 0
                ? Ui.Secim("Yük", yukSecenek, yukSecenek.Count == 1 ? yukSecenek[0].Deger : null, "Seferin tamamı", false)
                : null;
            var foto = new FotoSecici();
            var aciklama = Ui.UzunMetin("Açıklama");
            var dugme = Ui.Buton("Bildir", "ana", "gonder", () =>
            {
                // The selection is read before Islem runs, because the success text is built from
                // it as an argument before the save executes. The label comes from Ys.OlayTurleri,
                // or the word "Olay" when the code is not listed.
                var turDeger = Ys.Metin(tur.SeciliDeger);
                islem(() =>
                {
                    // Called only to check that the trip is still assigned; the returned record is
                    // not needed.
                    seferim(sid);
                    if (turDeger is not ("bekleme_basladi" or "bekleme_bitti" or "hasar" or "ariza" or "kaza" or "mola"))
                    {
                        throw new Hata("Olay türünü seçin.");
                    }
                    // A load id of 0 is stored as null, which ties the event to the trip rather
                    // than to a load.
                    var yukId = Cevir.Tam(yuk?.SeciliDeger);
                    app.Kaydet("teslim_kaydi", new Kayit
                    {
                        ["sefer_id"] = sid, ["yuk_id"] = yukId != 0 ? yukId : null, ["sofor_id"] = benId,
                        ["olay_turu"] = turDeger, ["olay_zamani"] = Tr.Simdi(), ["km_sayac"] = null,
                        ["foto"] = foto.Kaydet(app, "olay"), ["aciklama"] = Bosa(aciklama.Deger), ["kaynak"] = "sofor_ekrani"
                    });
                }, (Ys.OlayTurleri.TryGetValue(turDeger, out var e) ? e : "Olay") + " bildirildi.");
            });
            var bildirim = Ui.Dikey(10, tur);
            if (yuk != null)
            {
                bildirim.Children.Add(yuk);
            }
            bildirim.Children.Add(foto.Ogesi("Fotoğraf"));
            bildirim.Children.Add(aciklama);
            bildirim.Children.Add(dugme);
            icerik.Children.Add(Bolum("Bekleme / hasar / arıza bildir", "uyari", "ikincil", bildirim));
        }
        // yolda/tamamlandi & bitis_km boş → Seferi bitir
        if ((durum == "yolda" || durum == "tamamlandi") && s["bitis_km"] == null)
        {
            // Unlike start km, end km is marked as required here, and the handler also rejects an
            // empty value.
            var km = Ui.Sayi("Bitiş km", null, 0, null, true);
            var dugme = Ui.Buton("Bitiş km kaydet", "ana", "kaydet", () => islem(() =>
            {
                // The trip is re-read so the comparison uses the current start km, not the one
                // from drawing time.
                var sf = seferim(sid);
                if (!km.Deger.HasValue)
                {
                    throw new Hata("Bitiş km girin.");
                }
                var bitis = (long)km.Deger.Value;
                // Applied only when a start km exists. For example, start 120000 with end 119500
                // is rejected, while an equal value is accepted.
                if (sf["baslangic_km"] != null && bitis < sf.Tam("baslangic_km"))
                {
                    throw new Hata("Bitiş km başlangıç km'den (" + Tr.SayiBicim(sf["baslangic_km"], 0) + ") küçük olamaz.");
                }
                var degerler = new Kayit { ["bitis_km"] = bitis };
                // An end time already recorded is kept; only a missing one is set to now.
                if (sf.Bos("bitis_zamani"))
                {
                    degerler["bitis_zamani"] = Tr.Simdi();
                }
                // Updates the trip directly, writes an audit entry and calls Ys.SeferYenile; the
                // trip status is not changed here, as the message says closing happens at the
                // office.
                app.Db.Guncelle("sefer", degerler, sid);
                app.KayitEkle("guncelle", "sefer", sid, "Şoför ekranından bitiş km: " + bitis.ToString(Inv));
                Ys.SeferYenile(app, sid);
            }, "Sefer bitiş km kaydedildi. Kapanış ofiste yapılır."));
            icerik.Children.Add(Bolum("Seferi bitir (km gir)", "bayrak", "ikincil", Ui.Dikey(10, km, dugme)));
        }
        return Ui.Kart(icerik, s.Metin("sefer_no"));
    }

    /// <summary>
    /// Shows one address block. The map link is computed once from the raw address parts, and the
    /// recipient phone is appended only when it is not blank.
    /// </summary>
    private static UIElement Adres(string etiket, string unvan, string adres, string? ilce, string? il, string? telefon)
    {
        var yigin = Ui.Dikey(1, YsArayuz.Kucuk(etiket, null));
        if (unvan.Length > 0)
        {
            yigin.Children.Add(Ui.Yazi(unvan, false, 12.8, false, true));
        }
        var satir = new System.Windows.Controls.WrapPanel();
        // Trim removes only outer spaces, so with an empty street but a district the text still
        // starts with the district followed by " / " and the province name.
        var adresYazi = Ui.Yazi((adres + " " + ilce + " / " + Ys.IlAd(il)).Trim(), false, 12.8, false, true);
        adresYazi.Margin = new Thickness(0, 0, 8, 0);
        satir.Children.Add(adresYazi);
        var harita = Ys.HaritaBaglantisi(adres, ilce, il);
        satir.Children.Add(Ui.Baglanti("Haritada aç", () => Ileti.Baglanti(harita)));
        if (!string.IsNullOrWhiteSpace(telefon))
        {
            var alici = Ui.Yazi(" · Alıcı: " + Tr.TelefonBicim(telefon), true, 12.8, false, false);
            alici.VerticalAlignment = VerticalAlignment.Center;
            satir.Children.Add(alici);
        }
        yigin.Children.Add(satir);
        return yigin;
    }

    /// <summary>
    /// Builds the delivery form for one load. Recipient name, signature, up to two photos,
    /// quantity, km and a short-or-damaged flag all go into a single teslim_kaydi row.
    /// </summary>
    private static UIElement TeslimFormu(Uygulama app, Kayit y, long sid, long benId, Func<long, Kayit> seferim, Action<Action, string> islem)
    {
        var yid = y.Id;
        var alan = Ui.Metin("Teslim alan ad soyad");
        var imza = new ImzaAlani();
        var foto = new FotoSecici();
        var foto2 = new FotoSecici();
        // Quantity is prefilled with the load's weight as a whole number and can be edited for
        // partial deliveries.
        var miktar = Ui.Sayi("Teslim miktarı (kg)", y.Tam("agirlik_kg"), 1);
        var km = Ui.Sayi("Km sayacı");
        var hasar = Ui.OnayKutusu("Eksik / hasarlı teslim");
        var not = Ui.UzunMetin("Not");
        var dugme = Ui.Buton("Teslimi kaydet", "basari", "onay", () =>
        {
            // The signature is rendered before Islem runs. If rendering throws either of these two
            // exception types, the error is logged and the delivery is still saved without a
            // signature. A null result, including an empty canvas, adds "(İmza alınmadı.)" to the
            // message.
            byte[]? png = null;
            try { png = imza.Png(); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                app.GunlukYaz("İmza görüntüsü alınamadı: " + ex.Message);
            }
            string? imzaYolu = null;
            islem(() =>
            {
                seferim(sid);
                // Ys.ImzaKaydet receives png even when it is null; the path it returns is stored
                // as the signature column.
                imzaYolu = Ys.ImzaKaydet(app, png);
                // Ticking the box both switches the event type to partial delivery and sets
                // eksik_hasar to 1.
                var eksikHasar = hasar.Deger;
                app.Kaydet("teslim_kaydi", new Kayit
                {
                    ["sefer_id"] = sid, ["yuk_id"] = yid, ["sofor_id"] = benId,
                    ["olay_turu"] = eksikHasar ? "kismi_teslim" : "teslim", ["olay_zamani"] = Tr.Simdi(),
                    ["km_sayac"] = km.Deger.HasValue ? (long)km.Deger.Value : null, ["teslim_alan_ad"] = Bosa(alan.Deger),
                    ["teslim_miktar"] = miktar.Deger, ["eksik_hasar"] = eksikHasar ? 1 : 0,
                    ["imza"] = imzaYolu, ["foto"] = foto.Kaydet(app, "teslim"), ["foto2"] = foto2.Kaydet(app, "teslim"),
                    ["aciklama"] = Bosa(not.Deger), ["kaynak"] = "sofor_ekrani"
                });
            }, "Teslim kaydedildi." + (png == null ? " (İmza alınmadı.)" : ""));
        });
        return Bolum("Teslim ettim", "onay", "basari", Ui.Dikey(10, alan, imza.Ogesi(), foto.Ogesi("Teslim fotoğrafı"),
            foto2.Ogesi("İmzalı irsaliye / ek fotoğraf"),
            Ui.Form((miktar, AlanGenisligi.Yarim), (km, AlanGenisligi.Yarim)), hasar, not, dugme));
    }

    /// <summary>
    /// Builds the expense form. Type and payment codes are re-validated at save time, and the
    /// approval status depends on whether a driver or an office user enters it.
    /// </summary>
    private static UIElement MasrafFormu(Uygulama app, string rol, long benId, List<SecimOgesi> seferSecenek, Func<long, Kayit> seferim, Action<Action, string> islem)
    {
        // With a single open trip it is preselected; otherwise the user must choose one.
        var sefer = Ui.Secim("Sefer", seferSecenek, seferSecenek.Count == 1 ? seferSecenek[0].Deger : null, "Seçiniz…", true);
        var tur = Ui.Secim("Masraf türü", new[]
        {
            ("yakit", "Motorin"), ("adblue", "AdBlue"), ("otoyol_kopru", "Otoyol / köprü"), ("yemek_konaklama", "Yemek / konaklama"),
            ("park", "Park"), ("hamaliye", "Hamaliye"), ("feribot", "Feribot / liman"), ("yol_tamir", "Yol tamiri"),
            ("lastik", "Lastik"), ("ceza", "Trafik cezası"), ("diger", "Diğer")
        }.Select(x => new SecimOgesi(x.Item1, x.Item2)), "yakit", null, false);
        var tutar = Ui.Para("Tutar (KDV dahil, ₺)", null, true, null, null, "₺");
        var odeme = Ui.Secim("Ödeme", new[]
        {
            ("sofor_nakit", "Kendi cebimden / avanstan"), ("firma_karti", "Firma kredi kartı"),
            ("yakit_karti", "Akaryakıt filo kartı"), ("hgs", "HGS / OGS")
        }.Select(x => new SecimOgesi(x.Item1, x.Item2)), "sofor_nakit", null, false);
        var litre = Ui.Sayi("Litre", null, 2);
        var km = Ui.Sayi("Km sayacı");
        var depo = Ui.OnayKutusu("Depo tam dolduruldu");
        var fisNo = Ui.Metin("Fiş no");
        var fisFoto = new FotoSecici();
        var not = Ui.Metin("Not");
        var dugme = Ui.Buton("Masrafı kaydet", "ana", "fis", () => islem(() =>
        {
            // Seferim rejects any trip id it cannot find or that belongs to another driver, so the
            // expense is always tied to one of this driver's trips.
            var seferId = Cevir.Tam(sefer.SeciliDeger);
            seferim(seferId);
            // An empty amount counts as 0 and, like any non-positive value, is rejected before any
            // photo is copied.
            var miktar = tutar.Deger ?? 0;
            if (miktar <= 0)
            {
                throw new Hata("Tutarı girin.");
            }
            var turDeger = Ys.Metin(tur.SeciliDeger);
            var odemeDeger = Ys.Metin(odeme.SeciliDeger);
            var litreDeger = litre.Deger ?? 0;
            app.Kaydet("sefer_masraf", new Kayit
            {
                ["sefer_id"] = seferId, ["sofor_id"] = benId, ["islem_zamani"] = Tr.Simdi(),
                ["masraf_turu"] = Ys.MasrafTurleri.ContainsKey(turDeger) ? turDeger : "diger",
                ["tutar_kdv_dahil"] = miktar,
                ["odeme_sekli"] = odemeDeger is "sofor_nakit" or "firma_karti" or "yakit_karti" or "hgs" ? odemeDeger : "sofor_nakit",
                ["litre"] = litreDeger > 0 ? litreDeger : null, ["km_sayac"] = km.Deger.HasValue ? (long)km.Deger.Value : null,
                ["depo_doldu"] = depo.Deger ? 1 : 0, ["fis_no"] = Bosa(fisNo.Deger), ["fis_foto"] = fisFoto.Kaydet(app, "fis"),
                ["aciklama"] = Bosa(not.Deger), ["kaynak"] = "sofor_ekrani", ["onay_durumu"] = rol == "sofor" ? "bekliyor" : "onaylandi"
            });
        }, "Masraf kaydedildi" + (rol == "sofor" ? ", muhasebe onayına gönderildi." : ".")));
        return Ui.Kart(Ui.Dikey(12, Ui.Form((sefer, AlanGenisligi.Tam), (tur, AlanGenisligi.Yarim), (tutar, AlanGenisligi.Yarim),
                (odeme, AlanGenisligi.Yarim), (fisNo, AlanGenisligi.Yarim), (litre, AlanGenisligi.Yarim), (km, AlanGenisligi.Yarim)),
            depo, fisFoto.Ogesi("Fiş fotoğrafı"), not, dugme), "Masraf / yakıt fişi");
    }

    /// <summary>Fotoğraf seçen bileşen: seçilen dosya yalnızca kayıt anında
    /// uygulamanın dosya klasörüne kopyalanır.</summary>
    private sealed class FotoSecici
    {
        /// <summary>
        /// Path of the chosen source file; it stays null until a file is picked, and cancelling the
        /// dialog keeps the previous choice.
        /// </summary>
        public string? Yol;

        /// <summary>
        /// Each call creates a new button and label bound to this same instance, so the last picked
        /// file wins.
        /// </summary>
        public UIElement Ogesi(string etiket)
        {
            var ad = Ui.Yazi("Seçilmedi", true, 12.0, false, false);
            ad.VerticalAlignment = VerticalAlignment.Center;
            var dugme = Ui.Buton(etiket, "ikincil", "yukle", () =>
            {
                var secilen = Ileti.DosyaSec(ResimFiltresi);
                if (secilen == null)
                {
                    return;
                }
                Yol = secilen;
                ad.Text = Path.GetFileName(secilen);
            });
            return Ui.Yatay(10, dugme, ad);
        }

        /// <summary>
        /// Copies the file only when a save runs, so abandoned forms leave no files. Returns null
        /// when nothing was picked, and each call makes a new copy.
        /// </summary>
        public string? Kaydet(Uygulama app, string klasor)
            => Yol != null ? app.DosyaKaydet(Yol, klasor) : null;
    }

    /// <summary>Teslim alanın imzasını atabildiği çizim alanı; çizim PNG olarak alınır.</summary>
    private sealed class ImzaAlani
    {
        /// <summary>
        /// One canvas per delivery form; strokes live only in memory until Png renders them.
        /// </summary>
        private readonly InkCanvas _tuval;

        public ImzaAlani()
        {
            // The white background is rendered into the bitmap, so the saved image is black ink on
            // white rather than on transparency; FitToCurve smooths the strokes.
            _tuval = new InkCanvas
            {
                Height = 170, Background = Brushes.White,
                DefaultDrawingAttributes = new DrawingAttributes { Color = System.Windows.Media.Colors.Black, Width = 2.6, Height = 2.6, FitToCurve = true },
            };
        }

        public UIElement Ogesi()
        {
            var panel = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = _tuval, ClipToBounds = true };
            panel.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            // Clears strokes only; nothing has been saved at this point.
            var temizle = Ui.Buton("Temizle", "hayalet", "sil", () => _tuval.Strokes.Clear());
            return Ui.Dikey(6, Ui.Yazi("Teslim alan imzası", false, 12.5, true, true), panel, Ui.Yatay(8, temizle));
        }

        public byte[]? Png()
        {
            // Returns null for an empty canvas, or for one narrower than 10 units, such as one
            // whose section was never laid out.
            if (_tuval.Strokes.Count == 0 || _tuval.ActualWidth < 10)
            {
                return null;
            }
            // Sizes are rounded up to whole pixels; at 96 DPI one layout unit is one pixel, so a
            // width of 612.4 becomes 613.
            var en = (int)Math.Ceiling(_tuval.ActualWidth);
            var boy = (int)Math.Ceiling(_tuval.ActualHeight);
            // Pbgra32 is the pixel format RenderTargetBitmap accepts, and it keeps the alpha
            // channel for the PNG encoder.
            var bmp = new RenderTargetBitmap(en, boy, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(_tuval);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // The stream is disposed on return; ToArray copies its contents out first.
            using var bellek = new MemoryStream();
            encoder.Save(bellek);
            return bellek.ToArray();
        }
    }

    /// <summary>
    /// Dialog filter made of description and pattern pairs separated by "|", with image types first
    /// and an all-files fallback.
    /// </summary>
    private const string ResimFiltresi = "Resim dosyaları|*.jpg;*.jpeg;*.png;*.webp;*.gif|Tüm dosyalar|*.*";

    /// <summary>
    /// Invariant culture keeps ids and counts as plain digits without group separators, so option
    /// values parse back consistently.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
