/*
 * Builds two printable documents through a BelgeYazici: a trip order for a sefer record and a
 * proof-of-delivery page for a yuk record. Each method first reads the related rows (vehicle,
 * trailer, drivers, loads, documents, delivery events) through Uygulama and its Db, then emits
 * sections in page order with calls such as IkiSutun, Kutu, TanimTablosu, Tablo, Not and Imzalar.
 * Text taken from records goes through K before it is placed in a section. The helpers K,
 * SoforSatiri and Resim keep no state, so the two entry points can be called independently and in
 * any order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace YukSeferPro
{
    /// <summary>Yönetim ve şoför belgeleri: yol emri, POD.</summary>
    public static class YsBelgeler
    {
        /// <summary>
        /// Turns any value into text with Cevir.Metin and escapes it with BelgeBicim.Kacis, so
        /// record text is escaped before the literal "**" bold markers are put around it.
        /// </summary>
        private static string K(object x) => BelgeBicim.Kacis(Cevir.Metin(x));

        /// <summary>
        /// A missing driver prints a dash; otherwise name, TCKN and formatted phone are joined with
        /// " · ", each escaped.
        /// </summary>
        private static string SoforSatiri(Kayit? x)
            => x == null ? "—" : K(x["ad_soyad"]) + " · TCKN " + K(x["tckn"]) + " · " + K(Tr.TelefonBicim(x.Metin("telefon")));

        // ═══ Yol emri ═══════════════════════════════════════════════════════

        public static void YolEmri(BelgeYazici b, Kayit s, Uygulama app)
        {
            // Only the vehicle and trailer of the returned triple are used here.
            var (arac, dorse, _) = Ys.Tasiyan(app, s);
            // Drivers are looked up only when the id column is filled; otherwise they stay null
            // and later show as a dash and are skipped in the documents table.
            var sofor = !s.Bos("sofor_id") ? app.Bul("sofor", s.Tam("sofor_id")) : null;
            var ikinciSofor = !s.Bos("ikinci_sofor_id") ? app.Bul("sofor", s.Tam("ikinci_sofor_id")) : null;
            // Cancelled loads are left out; sorting by loading time and then id keeps rows with
            // equal times in a fixed order.
            var yukler = app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' ORDER BY `yukleme_zamani`, `id`", s.Id);
            // COALESCE yields 0 when the trip has no driver advance rows, so the sum is printed as
            // zero instead of empty.
            var avans = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `sefer_id` = ? AND `hareket_tipi` = 'sofor_avans'", s.Id);
            string baslangic = Ys.Metin(s["planlanan_baslangic"]);
            // Reference day for marking expired documents below: the day of the planned start, or
            // today when that field is empty.
            string tarih = Ys.Gun(baslangic.Length > 0 ? baslangic : Tr.Bugun());

            b.IkiSutun(sol => sol.Kutu("Sefer", k =>
                k.TanimTablosu(new[]
                {
                    ("Sefer no", "**" + K(s["sefer_no"]) + "**"),
                    ("Güzergâh", K(Ys.Guzergah(s, "cikis_il", "varis_il")) + (!s.Bos("guzergah_notu") ? " · " + K(s["guzergah_notu"]) : string.Empty)),
                    ("Planlanan çıkış", Tr.TarihSaatBicim(s["planlanan_baslangic"])),
                    ("Tahmini varış", Tr.TarihSaatBicim(s["tahmini_varis"])),
                    ("Planlanan km", Tr.SayiBicim(s["planlanan_km"], 0) + " km · tahmini sürüş " + Tr.SayiBicim(s["tahmini_surus_saat"], 1) + " saat"),
                    ("U-ETDS ref.", s.Bos("uetds_ref") ? "—" : K(s["uetds_ref"])),
                })),
                sag => sag.Kutu("Araç ve şoför", k =>
                    k.TanimTablosu(new[]
                    {
                        ("Araç", K((arac?.MetinVeyaNull("plaka") ?? "—") + " · " + (arac?.Metin("marka_model") ?? string.Empty))),
                        ("Dorse", dorse != null ? K(dorse.Metin("plaka") + " · " + (Ys.KasaTipleri.TryGetValue(dorse.Metin("kasa_tipi"), out var ad) ? ad : string.Empty)) : "—"),
                        ("Şoför", SoforSatiri(sofor)),
                        ("İkinci şoför", SoforSatiri(ikinciSofor)),
                        ("Verilen avans", Tr.ParaBicim(avans, "₺")),
                    })));

            // The driving warning is printed only when the trip has one.
            if (!s.Bos("surus_uyarisi"))
                b.Not(K(s["surus_uyarisi"]));

            var satirlar = new List<IReadOnlyList<string>>();
            for (int i = 0; i < yukler.Count; i++)
            {
                var y = yukler[i];
                // The ADR line is added only when the adr flag is set; underscores in the class
                // become dots, so "2_1" prints as "2.1".
                string yuk = "**" + K(y["yuk_no"]) + "**\n" + K(y["yuk_cinsi"])
                    + (Ys.Evet(y["adr"]) ? "\n**ADR UN" + K(y["un_no"]) + " sınıf " + K(y.Metin("adr_sinifi").Replace('_', '.')) + "**" : string.Empty)
                    + (!y.Bos("irsaliye_no") ? "\nİrsaliye: " + K(y["irsaliye_no"]) : string.Empty);
                // Trim only removes outer spaces: with empty address and district, "  / " plus the
                // province name becomes "/ " plus the province name.
                string yer = K(y["gonderici_unvan"]) + "\n" + K((y.Metin("yukleme_adresi") + " " + y.Metin("yukleme_ilce") + " / " + Ys.IlAd(y["yukleme_il"])).Trim())
                    + "\n" + Tr.TarihSaatBicim(y["yukleme_zamani"]);
                string alici = K(y["alici_unvan"]) + "\n" + K((y.Metin("bosaltma_adresi") + " " + y.Metin("bosaltma_ilce") + " / " + Ys.IlAd(y["bosaltma_il"])).Trim())
                    + (!y.Bos("alici_telefon") ? "\nTel: " + K(Tr.TelefonBicim(y.Metin("alici_telefon"))) : string.Empty);
                // The pallet line is added only for a nonzero pallet count.
                string miktar = Tr.SayiBicim(y["agirlik_kg"], 0) + " kg" + (y.Tam("palet_adedi") != 0 ? "\n" + y.Tam("palet_adedi") + " palet" : string.Empty);
                // Rows are numbered from 1 in the query's time order.
                satirlar.Add(new[] { (i + 1).ToString(), yuk, yer, alici, miktar });
            }
            b.Kutu("Yükler", k =>
            {
                // An empty trip still gets the box, with a sentence instead of a table.
                if (satirlar.Count == 0) k.Paragraf("Sefere bağlı yük yok.");
                else k.Tablo(new[] { "#", "Yük", "Yükleme", "Teslim", "Miktar" }, satirlar, new[] { 4 });
            });

            var evrak = new List<IReadOnlyList<string>>();
            // Appends every active document of one owner, earliest expiry first; kolon is placed
            // into the SQL text itself and is given only the literal names arac_id and sofor_id
            // below.
            void Ekle(string kolon, long id, string sahibi)
            {
                foreach (var e in app.Db.Satirlar("SELECT * FROM `evrak` WHERE `" + kolon + "` = ? AND `aktif` = 1 ORDER BY `bitis_tarihi`", id))
                {
                    string tur = e.Metin("evrak_turu");
                    // Unknown type codes are shown as stored; an expiry that sorts ordinally
                    // before the reference day gets " (geçmiş)", and an empty expiry is never
                    // marked.
                    evrak.Add(new[] { K(sahibi), K(Ys.EvrakTurleri.TryGetValue(tur, out var ad) ? ad : tur), K(e["belge_no"]),
                        Tr.TarihBicim(e["bitis_tarihi"]) + (!e.Bos("bitis_tarihi") && string.CompareOrdinal(e.Metin("bitis_tarihi"), tarih) < 0 ? " (geçmiş)" : string.Empty) });
                }
            }
            // Vehicle and trailer are both queried by arac_id, and their plate is shown as the
            // owner.
            foreach (var k in new[] { arac, dorse }) if (k != null) Ekle("arac_id", k.Id, k.Metin("plaka"));
            foreach (var k in new[] { sofor, ikinciSofor }) if (k != null) Ekle("sofor_id", k.Id, k.Metin("ad_soyad"));
            // The documents box is left out completely when nothing was found.
            if (evrak.Count > 0)
                b.Kutu("Araç ve şoför evrakı", k => k.Tablo(new[] { "Sahibi", "Evrak", "No", "Geçerlilik" }, evrak, new[] { 3 }));

            b.Not("Şoför; yükleme ve teslimde fotoğraf, teslim alanın adı ve imzasını şoför ekranından girer. "
                + "Sürüş ve dinlenme sürelerine (günlük 9 saat sürüş, 4,5 saatte 45 dk mola) uyulmalıdır. Masraf fişleri saklanmalı ve şoför ekranından fotoğraflanmalıdır.");
            // The driver's signature line is prefilled with the first driver's name, or left blank
            // when there is none.
            b.Imzalar(
                new Imza("Sevk eden (operasyon)", "Ad soyad / imza", null),
                new Imza("Teslim alan şoför", (sofor?.Metin("ad_soyad") ?? string.Empty) + " / imza", null));
        }

        // ═══ Teslim / POD ═══════════════════════════════════════════════════

        public static void Pod(BelgeYazici b, Kayit y, Uygulama app)
        {
            // A load without a trip gets a null trip, and every trip field below prints a dash.
            var s = !y.Bos("sefer_id") ? app.Bul("sefer", y.Tam("sefer_id")) : null;
            var (arac, dorse, _) = s != null ? Ys.Tasiyan(app, s) : (null, null, null);
            // Events of this load plus trip-level events whose yuk_id is null; without a trip the
            // id 0 is passed, so that branch matches only rows with sefer_id 0.
            var olaylar = app.Db.Satirlar(
                "SELECT * FROM `teslim_kaydi` WHERE `yuk_id` = ? OR (`yuk_id` IS NULL AND `sefer_id` = ?) ORDER BY `olay_zamani`, `id`",
                y.Id, s?.Id ?? 0);
            // Only this load's own teslim or kismi_teslim events count, and since events come in
            // time order the last one wins, so a later full delivery replaces an earlier partial
            // one.
            Kayit? teslim = null;
            foreach (var o in olaylar)
            {
                string tur = o.Metin("olay_turu");
                if ((tur == "teslim" || tur == "kismi_teslim") && o.Tam("yuk_id") == y.Id)
                    teslim = o;
            }

            b.IkiSutun(sol => sol.Kutu("Yük", k =>
                k.TanimTablosu(new[]
                {
                    ("Yük no", "**" + K(y["yuk_no"]) + "**"),
                    ("Müşteri", K(app.GorunumAdi("cari", y.Tam("cari_id")))),
                    ("Gönderici", K(y["gonderici_unvan"])),
                    ("Alıcı", K(y["alici_unvan"])),
                    ("Yük", K(y["yuk_cinsi"]) + " · " + Tr.SayiBicim(y["agirlik_kg"], 0) + " kg"
                        + (y.Tam("palet_adedi") != 0 ? " · " + y.Tam("palet_adedi") + " palet" : string.Empty)),
                    ("İrsaliye no", y.Bos("irsaliye_no") ? "—" : K(y["irsaliye_no"])),
                })),
                sag => sag.Kutu("Taşıma", k =>
                    k.TanimTablosu(new[]
                    {
                        ("Sefer", s == null ? "—" : K(s["sefer_no"])),
                        ("Araç / dorse", K((arac?.MetinVeyaNull("plaka") ?? "—") + (dorse != null ? " / " + dorse.Metin("plaka") : string.Empty))),
                        ("Şoför", s != null ? K(app.GorunumAdi("sofor", s.Tam("sofor_id"))) : "—"),
                        ("Yükleme", K((y.Metin("yukleme_ilce") + " / " + Ys.IlAd(y["yukleme_il"])).Trim())),
                        ("Teslim yeri", K((y.Metin("bosaltma_adresi") + " " + y.Metin("bosaltma_ilce") + " / " + Ys.IlAd(y["bosaltma_il"])).Trim())),
                        ("U-ETDS ref.", s == null || s.Bos("uetds_ref") ? "—" : K(s["uetds_ref"])),
                    })));

            if (teslim != null)
            {
                // Coordinates get six decimals and the accuracy in metres when recorded; a null
                // latitude prints "Konum alınmadı".
                string konum = teslim["enlem"] != null
                    ? Tr.SayiBicim(teslim["enlem"], 6) + ", " + Tr.SayiBicim(teslim["boylam"], 6)
                        + (!teslim.Bos("konum_dogrulugu_m") ? " (±" + teslim.Tam("konum_dogrulugu_m") + " m)" : string.Empty)
                    : "Konum alınmadı";
                // Durum is marked as missing or damaged when the event is a partial delivery or
                // the eksik_hasar flag is set.
                var ciftler = new List<(string, string)>
                {
                    ("Teslim zamanı", "**" + Tr.TarihSaatBicim(teslim["olay_zamani"]) + "**"),
                    ("Teslim alan", teslim.Bos("teslim_alan_ad") ? "—" : K(teslim["teslim_alan_ad"])),
                    ("Teslim miktarı", teslim["teslim_miktar"] != null ? Tr.SayiBicim(teslim["teslim_miktar"], 1) + " kg" : "—"),
                    ("Durum", teslim.Metin("olay_turu") == "kismi_teslim" || Ys.Evet(teslim["eksik_hasar"]) ? "**Eksik / hasarlı teslim**" : "Tam ve hasarsız teslim"),
                    ("Konum", konum),
                    ("Kayıt kaynağı", K(app.Goster("teslim_kaydi", "kaynak", teslim["kaynak"])) + " · " + K(teslim["kayit_no"])),
                };
                // The note row is added only when the event has text.
                if (!teslim.Bos("aciklama")) ciftler.Add(("Not", K(teslim["aciklama"])));
                // Image paths are resolved before the box is drawn; files that are missing on disk
                // come back null and are simply not shown.
                string? imza = Resim(app, teslim.MetinVeyaNull("imza"));
                string? foto1 = Resim(app, teslim.MetinVeyaNull("foto"));
                string? foto2 = Resim(app, teslim.MetinVeyaNull("foto2"));
                b.Kutu("Teslim", k =>
                {
                    k.TanimTablosu(ciftler);
                    if (imza != null)
                    {
                        k.Paragraf("**Teslim alan imzası**");
                        k.Gorsel(imza, 70f, null, Hiza.Sol);
                    }
                    // The photo heading appears only when at least one photo file exists.
                    if (foto1 != null || foto2 != null)
                    {
                        k.Paragraf("**Fotoğraflar**");
                        if (foto1 != null) k.Gorsel(foto1, 150f, null, Hiza.Sol);
                        if (foto2 != null) k.Gorsel(foto2, 150f, null, Hiza.Sol);
                    }
                });
            }
            else
            {
                // Without a delivery event a note is printed and the history table below still
                // appears.
                b.Not("Bu yük için teslim kaydı bulunamadı.");
            }

            // The history lists all fetched events, trip-level ones included; the description
            // joins trimmed receiver name and note and drops empty parts, so "" and "Kapı kapalı"
            // give "Kapı kapalı".
            var satirlar = olaylar
                .Select(o =>
                {
                    string tur = o.Metin("olay_turu");
                    return (IReadOnlyList<string>)new[]
                    {
                        Tr.TarihSaatBicim(o["olay_zamani"]),
                        K(Ys.OlayTurleri.TryGetValue(tur, out var ad) ? ad : tur),
                        K(string.Join(" · ", new[] { o.Metin("teslim_alan_ad").Trim(), o.Metin("aciklama").Trim() }.Where(x => x.Length > 0))),
                        o["enlem"] != null ? Tr.SayiBicim(o["enlem"], 4) + ", " + Tr.SayiBicim(o["boylam"], 4) : "—",
                    };
                })
                .ToList();
            b.Kutu("Olay geçmişi", k =>
            {
                // An empty history still gets the box with a short sentence.
                if (satirlar.Count == 0) k.Paragraf("Kayıt yok.");
                else k.Tablo(new[] { "Zaman", "Olay", "Açıklama", "Konum" }, satirlar, new[] { 3 });
            });
            b.Not("Zaman damgası ve konum, şoförün kayıt anındaki cihaz bilgisidir. Konum yalnızca olay anında, kişinin izniyle alınır (KVKK).");
        }

        /// <summary>Dosya alanında var olan görselin tam yolunu verir; yoksa null.</summary>
        private static string? Resim(Uygulama app, string? goreli)
        {
            // Null or empty relative paths return null without asking DosyaYolu.
            if (string.IsNullOrEmpty(goreli)) return null;
            string? yol = app.DosyaYolu(goreli);
            // Both a null path from DosyaYolu and a file that does not exist give null.
            return yol != null && File.Exists(yol) ? yol : null;
        }
    }
}
