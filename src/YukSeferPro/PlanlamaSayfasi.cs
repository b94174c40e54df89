/*
 * Builds the load planning page, which lists loads waiting for a vehicle ("bekliyor") with summary
 * figures. When a load is selected, it adds scored vehicle suggestions and suggestions for adding
 * the load to an open trip, and it always shows return-load suggestions. The selected load lives
 * only in the page parameters: Sec rewrites them and calls b.Yenile, so each selection runs Ciz
 * again from the start. When "v" is "sefer" and the context has an id, the page switches to
 * partial-add mode for that trip. In that mode the suggestion panels are hidden and each row's
 * button adds the load to the trip. Olustur and ParsiyelEkle write the data, announce changes for
 * "sefer" and "yuk", and then open the trip.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace YukSeferPro;

/// <summary>Araç eşleştirme ekranı: araç bekleyen yükler, kasa/ADR/kapasite uyumlu, verimliliğe göre
/// puanlanmış araç önerir; dönüş yükü akışı.</summary>
public static class PlanlamaSayfasi
{
     /// <summary>
     /// Counts and ids are formatted with the invariant culture, so the "yuk" parameter written by
     /// Sec reads back the same way whatever the user's culture is.
     /// </summary>
     static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

     public static object Ciz(Uygulama app, SayfaBaglami b)
     {
          // hedefSefer is set only when "v" equals "sefer" and b.Id has a value; otherwise it is
          // null and the page is in normal selection mode.
          var hedefSefer = Ys.Metin(b.Al("v")) == "sefer" && b.Id is { } si ? app.Bul("sefer", si) : null;
          // Both write permissions are required, because the two write actions touch both "yuk"
          // and "sefer". The header buttons further down check each permission separately.
          var yetkili = app.Kimlik.Izin("yuk", "yaz") && app.Kimlik.Izin("sefer", "yaz");
          // Loads are ordered by loading time ascending, so the most urgent ones come first.
          var bekleyen = app.Listele("yuk", new Kosul { ["durum"] = "bekliyor" }, "yukleme_zamani ASC");
          // A missing or non-numeric "yuk" gives 0. secili is then null, and it is also null when
          // the id is not among the waiting loads, for example once the load has been assigned.
          var secId = Cevir.SayisalMi(Ys.Metin(b.Al("yuk"))) ? Cevir.Tam(Ys.Metin(b.Al("yuk"))) : 0L;
          var secili = bekleyen.FirstOrDefault(y => y.Id == secId);
          // Capturing the time once means every row is compared against the same instant.
          var simdi = Ys.Simdi;
          var gov = Dikey(16);
          if (hedefSefer is not null)
               gov.Children.Add(Uyari("Parsiyel ekleme: " + hedefSefer.Metin("sefer_no") + " (" + app.GorunumAdi("arac", hedefSefer.Tam("arac_id")) + ", " + Ys.Guzergah(hedefSefer, "cikis_il", "varis_il") + ") seferine eklenecek yükü seçin."));
          // The tonnage is summed in kg and divided by 1000 for display: for example, 12,500 kg +
          // 7,500 kg gives 20.0 ton.
          var tonaj = bekleyen.Sum(y => y.Ondalik("agirlik_kg"));
          gov.Children.Add(DengeliIzgara([
               Istatistik("Araç bekleyen yük", bekleyen.Count.ToString(Inv), "kutu", "turuncu"),
               Istatistik("Toplam tonaj", Tr.SayiBicim(tonaj / 1000m, 1) + " ton", "terazi", "mavi"),
               Istatistik("Müsait araç", app.Say("arac", new Kosul { ["sinif"] = "motorlu", ["durum"] = "musait" }).ToString(Inv), "kamyon", "yesil"),
               Istatistik("Planlı sefer", app.Say("sefer", new Kosul { ["durum"] = "planlandi" }).ToString(Inv), "takvim", "sari")]));
          // In the empty state, the new-load button is offered only when yetkili is true.
          if (bekleyen.Count == 0)
               gov.Children.Add(Kart(Bos("Araç bekleyen yük yok.", "kutu", yetkili ? Buton("Yeni yük siparişi", "ana", "ekle", () => Gezgin.YeniKayit("yuk")) : null), "Araç bekleyen yükler"));
          else
          {
               var satirlar = bekleyen.Select(Satir).ToList();
               // The seven columns here must match, in order, the seven cells that Satir returns.
               var tablo = Tablo([new("Yük"), new("Müşteri / cins", Genislik: "1.6*", MinGenislik: 150), new("Güzergâh", Genislik: "1.2*", MinGenislik: 130), new("Yükleme"), new("Miktar", Sigdir: true), new("Özellik", Genislik: "*", MinGenislik: 110), new("")], satirlar);
               gov.Children.Add(Kart(GenisTablo(tablo, 980), "Araç bekleyen yükler"));
          }
          // Vehicle and partial suggestions appear only for a selected load outside partial-add
          // mode.
          if (secili is not null && hedefSefer is null)
          {
               gov.Children.Add(Eslestirme(app, secili, yetkili, Olustur));
               gov.Children.Add(Parsiyel(app, secili, yetkili, ParsiyelEkle));
          }
          // The return-load panel is always added. Its button goes through Sec, which selects that
          // load and reloads the page.
          gov.Children.Add(DonusYukleri(app, bekleyen, yid => Sec(yid)));
          var icerik = new SayfaIcerigi(gov);
          if (app.Kimlik.Izin("yuk", "yaz")) icerik.Aksiyonlar.Add(Buton("Yeni yük", "ana", "ekle", () => Gezgin.YeniKayit("yuk")));
          if (app.Kimlik.Izin("sefer", "yaz")) icerik.Aksiyonlar.Add(Buton("Yeni sefer", "ikincil", "kamyon", () => Gezgin.YeniKayit("sefer")));
          return icerik;

          // Builds one table row for a waiting load. The lambdas in it capture hedefSefer, secId
          // and simdi from Ciz.
          object?[] Satir(Kayit y)
          {
               var zaman = Ys.Zaman(y["yukleme_zamani"]);
               // The loading time counts as near when it is less than 14400 seconds (4 hours)
               // away. A loading in 3 hours gives 10800 and is highlighted, and past times give
               // negative values, so they are highlighted too.
               var yakin = zaman.HasValue && (zaman.Value - simdi).TotalSeconds < 14400;
               // The id is copied into a local so that each row's lambdas capture their own load.
               var yid = y.Id;
               // In partial-add mode the button adds the load to the target trip. Otherwise it
               // selects the load, and the selected row shows "Seçili" in the primary style.
               UIElement aksiyon = hedefSefer is not null
                    ? Buton("Bu sefere ekle", "ana", "ekle", () => ParsiyelEkle(yid, hedefSefer.Id))
                    : Buton(secId == yid ? "Seçili" : "Araç öner", secId == yid ? "ana" : "ikincil", "hedef", () => Sec(yid));
               // Only the add-to-trip button is replaced by a dash when the user lacks permission;
               // "Araç öner" stays, because it only changes the selection.
               if (hedefSefer is not null && !yetkili) aksiyon = Yazi("—", true, 13, false, true);
               var yukleme = Dikey(2);
               yukleme.Children.Add(yakin ? (UIElement)YsArayuz.Zarar(Tr.TarihSaatBicim(y["yukleme_zamani"]), false) : Yazi(Tr.TarihSaatBicim(y["yukleme_zamani"])));
               if (yakin) yukleme.Children.Add(YsArayuz.Kucuk("4 saatten az kaldı", "DangerBrush"));
               var miktar = Dikey(1);
               miktar.Children.Add(Yazi(Tr.SayiBicim(y["agirlik_kg"], 0) + " kg"));
               if (y.Ondalik("hacim_m3") > 0) miktar.Children.Add(YsArayuz.Kucuk(Tr.SayiBicim(y["hacim_m3"], 1) + " m³"));
               if (y.Tam("palet_adedi") > 0) miktar.Children.Add(YsArayuz.Kucuk(y.Tam("palet_adedi").ToString(Inv) + " palet"));
               miktar.HorizontalAlignment = HorizontalAlignment.Right;
               // Only TextBlock children get right-aligned text; other elements are aligned only
               // through the panel.
               foreach (var t in miktar.Children.OfType<TextBlock>()) t.TextAlignment = TextAlignment.Right;
               return [Baglanti(y.Metin("yuk_no"), () => Gezgin.Ac("yuk", yid)), IkiSatir(app.GorunumAdi("cari", y.Tam("cari_id")), y.Metin("yuk_cinsi"), false, null), Ys.Guzergah(y, "yukleme_il", "bosaltma_il"), yukleme, miktar, Rozetler(y), aksiyon];
          }

          // v and id are read before the clear and put back only in partial-add mode, so the
          // target trip survives a reload. Passing 0 drops the selection.
          void Sec(long yuk)
          {
               var v = b.Al("v");
               var id = b.Al("id");
               b.Parametreler.Clear();
               if (hedefSefer is not null) { b.Parametreler["v"] = v; b.Parametreler["id"] = id; }
               if (yuk != 0L) b.Parametreler["yuk"] = yuk.ToString(Inv);
               b.Yenile();
          }

          void Olustur(long yukId, long aracId)
          {
               // Without permission this returns silently. seferId is assigned inside the lambda,
               // and the announcements and navigation run only when YsArayuz.Dene returns true.
               if (!yetkili) return;
               long seferId = 0;
               if (!YsArayuz.Dene(app, () => seferId = Ys.PlanlaSeferOlustur(app, yukId, aracId))) return;
               KayitIslemleri.Duyur("sefer"); KayitIslemleri.Duyur("yuk");
               app.Bildir("basari", "Sefer oluşturuldu ve yük atandı: " + app.GorunumAdi("sefer", seferId) + ". Yol emrini yazdırıp şoföre iletebilirsiniz.");
               Gezgin.Ac("sefer", seferId);
          }

          void ParsiyelEkle(long yukId, long seferId)
          {
               if (!yetkili) return;
               // Only the sefer_id field is saved on the load record yukId; a failed save stops
               // before any announcement.
               if (!YsArayuz.Dene(app, () => app.Kaydet("yuk", new Kayit { ["sefer_id"] = seferId }, yukId))) return;
               KayitIslemleri.Duyur("sefer"); KayitIslemleri.Duyur("yuk");
               app.Bildir("basari", "Yük sefere eklendi: " + app.GorunumAdi("sefer", seferId));
               Gezgin.Ac("sefer", seferId);
          }
     }

     /// <summary>Yükün özellik rozetleri: kasa tipi, ADR, parsiyel, risk.</summary>
     static UIElement Rozetler(Kayit y)
     {
          var p = new WrapPanel();
          // Ekle gives every badge the same margin and sets a tooltip only when one is passed.
          void Ekle(Border r, string? ipucu = null) { r.Margin = new Thickness(0, 0, 4, 3); if (ipucu is not null) r.ToolTip = ipucu; p.Children.Add(r); }
          var kt = y.Metin("gerekli_kasa_tipi");
          // The body type code is shown through Ys.KasaTipleri and falls back to the raw code when
          // the lookup fails.
          if (kt.Length > 0) { Ekle(Rozet(Ys.KasaTipleri.TryGetValue(kt, out var kta) ? kta : kt, "mor")); }
          // The UN number is added to the ADR badge only when un_no is not empty.
          if (Ys.Evet(y["adr"])) { Ekle(Rozet("ADR" + (y.Bos("un_no") ? "" : " UN" + y.Metin("un_no")), "kirmizi")); }
          if (Ys.Evet(y["parsiyel"])) { Ekle(Rozet("Parsiyel", "turkuaz")); }
          // The risk badge carries the full warning text as its tooltip.
          if (!y.Bos("risk_uyarisi")) { Ekle(Rozet("Risk", "kirmizi"), y.Metin("risk_uyarisi")); }
          return p;
     }

     /// <summary>Seçili yükün özeti (güzergâh, tahmini varış, navlun) ve puanlanmış araç önerileri.</summary>
     static UIElement Eslestirme(Uygulama app, Kayit secili, bool yetkili, Action<long, long> seferOlustur)
     {
          var oner = Ys.Eslestir(app, secili);
          // The score colour is green at 70 or above, yellow from 40 to 69 and red below 40; for
          // example, 55 is yellow. The reasons, joined with spaces, become the tooltip, and the
          // select button is shown only when yetkili is true.
          var satirlar = oner.Select(a => new object?[]
          {
               Baglanti(app.GorunumAdi("arac", a.AracId), () => Gezgin.Ac("arac", a.AracId)),
               HafifYazi(a.Istiab.HasValue ? Tr.SayiBicim(a.Istiab) + " kg" : "—"),
               HafifYazi(a.Yas > 0 ? Tr.SayiBicim(a.Yas) + " yaş" : "—"),
               HafifYazi(a.DurumAdi),
               YsArayuz.Surec(a.Son?.Metin("durum")),
               Puan(a.Puan, a.Puan >= 70 ? "yesil" : (a.Puan >= 40 ? "sari" : "kirmizi"), ipucu: string.Join(" ", a.Nedenler)),
               (object?)(yetkili ? Buton("Seç", "hayalet", "hedef", () => seferOlustur(secili.Id, a.AracId)) : null)
          }).ToList();
          // The arrival estimate is requested only when km is positive. It uses a temporary record
          // with the planned km and, as its start, the load's loading time; otherwise the arrival
          // shows "—".
          var km = Ys.MesafeKm(secili["yukleme_il"], secili["bosaltma_il"]);
          var surus = km > 0 ? Ys.Surus(app, new Kayit { ["planlanan_km"] = km, ["planlanan_baslangic"] = secili["yukleme_zamani"] }) : null;
          object varis = "—";
          if (surus is not null)
          {
               var v = Dikey(2);
               v.Children.Add(ZenginYazi(new object[] { Tr.TarihSaatBicim(surus["tahmini_varis"]) + " ", ("(" + Tr.SayiBicim(surus["tahmini_surus_saat"], 1) + " saat sürüş)", false) }));
               if (!surus.Bos("surus_uyarisi")) v.Children.Add(YsArayuz.Kucuk(surus.Metin("surus_uyarisi"), "WarnBrush"));
               varis = v;
          }
          var bilgi = TanimListesi(new (string, object)[]
          {
               ("Yük", secili.Metin("yuk_no") + " · " + secili.Metin("yuk_cinsi") + " · " + Tr.SayiBicim(secili["agirlik_kg"], 0) + " kg"),
               ("Güzergâh", Ys.Guzergah(secili, "yukleme_il", "bosaltma_il") + (km > 0 ? " · ~" + Tr.SayiBicim(km, 0) + " km" : "")),
               ("Tahmini varış", varis),
               ("Navlun", Tr.ParaBicim(secili["navlun_tutari"], "₺"))
          });
          // bosMetin is shown when the suggestion list is empty.
          var tablo = Tablo([new("Araç", Genislik: "1.4*", MinGenislik: 170), new("Kapasite"), new("Yaş", Genislik: "*", MinGenislik: 110), new("Durum"), new("Son sefer"), new("Eşleştirme puanı", false, "1.6*", 190, true), new("")], satirlar, bosMetin: "Motorlu araç tanımlı değil.");
          return Dikey(8, Kart(Dikey(14, bilgi, GenisTablo(tablo, 1000)), "Araç önerisi: " + secili.Metin("yuk_no")),
               Ipucu("Puan (0-100) = 35 × kasa uygunluğu + 20 × kapasite kullanımı (%60 ve üstü tam puan) + 30 × (1 − boş km / 400) + 15 × zamanında müsaitlik. Boş km, aracın son konum ili ile yükleme ili merkezleri arasındaki tahmini karayolu mesafesidir. Süresi geçmiş engelleyici evrak, ADR uygunsuzluğu, kasa tipi ya da kapasite yetersizliği olan araç puanlanmaz."));
     }

     /// <summary>Planlanmış ya da yoldaki seferlere parsiyel ekleme önerisi: seferin çıkış/varış illerinin
     /// yükleme/boşaltma illerine toplam sapmasına göre sıralanır.</summary>
     static UIElement Parsiyel(Uygulama app, Kayit secili, bool yetkili, Action<long, long> sefereEkle)
     {
          // The two distances are added together: a trip starting 120 km from the loading province
          // and ending 150 km from the unloading province totals 270 and is listed, while 200 +
          // 150 = 350 is skipped.
          const int esik = 300; // km, toplam sapma eşiği
          var oneriler = new List<(int Sapma, object?[] Satir)>();
          // Trips that are planned or on the road are checked in order of planned start, each with
          // a separate query for its loads.
          foreach (var s in app.Listele("sefer", new Kosul { ["durum"] = new[] { "planlandi", "yolda" } }, "planlanan_baslangic ASC"))
          {
               // Loads already on the trip, excluding cancelled ones, are checked together with
               // the selected load. Any entries returned by Ys.SeferUygunluk are shown in red in
               // place of the add button.
               var bagli = app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal'", s.Id);
               var uygun = Ys.SeferUygunluk(app, s, bagli.Append(secili).ToList());
               // The remaining capacity is the istiab_kg of the vehicle from Ys.Tasiyan, or 0
               // without one, minus the attached weight. The display clamps it at 0.
               var kalan = (Ys.Tasiyan(app, s).tasiyan?.Ondalik("istiab_kg") ?? 0m) - bagli.Sum(y => y.Ondalik("agirlik_kg"));
               var sapma = Ys.MesafeKm(s["cikis_il"], secili["yukleme_il"]) + Ys.MesafeKm(s["varis_il"], secili["bosaltma_il"]);
               if (sapma > esik) continue;
               var (sid, yid) = (s.Id, secili.Id);
               oneriler.Add((sapma, new object?[]
               {
                    Dikey(1, Baglanti(s.Metin("sefer_no"), () => Gezgin.Ac("sefer", sid)), YsArayuz.Kucuk(app.GorunumAdi("arac", s.Tam("arac_id")))),
                    Ys.Guzergah(s, "cikis_il", "varis_il"),
                    Tr.TarihSaatBicim(s["planlanan_baslangic"]),
                    Tr.SayiBicim(Math.Max(0, kalan), 0) + " kg",
                    Tr.SayiBicim(sapma, 0) + " km",
                    (object?)(uygun.Count > 0 ? YsArayuz.Kucuk(string.Join(" ", uygun), "DangerBrush") : (yetkili ? Buton("Sefere ekle", "ikincil", "ekle", () => sefereEkle(yid, sid)) : null))
               }));
          }
          if (oneriler.Count == 0) return Kart(Bos("Güzergâhı uyan açık sefer yok (yükleme ve boşaltma illerine toplam " + esik + " km içinde).", "harita"), "Mevcut sefere ekle (parsiyel)");
          // Only the 8 trips with the smallest deviation are shown, nearest first.
          var tablo = Tablo([new("Sefer"), new("Güzergâh", Genislik: "*", MinGenislik: 130), new("Başlangıç"), new("Kalan kapasite", Sigdir: true), new("Güzergâh sapması", Sigdir: true), new("", false, "1.4*", 120, true)],
               oneriler.OrderBy(x => x.Sapma).Take(8).Select(x => x.Satir));
          return Kart(GenisTablo(tablo, 900), "Mevcut sefere ekle (parsiyel)");
     }

     /// <summary>Dönüş yükü önerileri: seferlerin varış iline yakın, varıştan sonra yüklenecek bekleyen yükler.</summary>
     static UIElement DonusYukleri(Uygulama app, List<Kayit> bekleyen, Action<long> git)
     {
          // Unlike the partial check, only the distance from the trip's arrival province to the
          // loading province is measured here.
          const int esik = 150; // km, sefer varış ili ile yük yükleme ili arası en çok sapma
          var satirlar = new List<object?[]>();
          // Completed trips are included, so a vehicle that has already arrived can still get a
          // return load.
          var seferler = app.Listele("sefer", new Kosul { ["durum"] = new[] { "planlandi", "yolda", "tamamlandi" } }, "planlanan_baslangic ASC");
          foreach (var s in seferler)
          {
               // Tamamlanmış sefer, aracı sonra başka sefere çıkmadıysa (araç hâlâ varış ilinde) öneri verir.
               if (s.Metin("durum") == "tamamlandi" && app.Db.DegerTam("SELECT COUNT(*) FROM `sefer` WHERE `arac_id` = ? AND `durum` <> 'iptal' AND `planlanan_baslangic` > ?", s["arac_id"], s["planlanan_baslangic"]) > 0) continue;
               // The arrival time falls back to the planned start and then to the current time.
               var varis = Ys.Zaman(s["tahmini_varis"]) ?? Ys.Zaman(s["planlanan_baslangic"]) ?? Ys.Simdi;
               foreach (var y in bekleyen)
               {
                    // When the provinces are the same, the deviation is 0 and no distance lookup
                    // is made.
                    var sapma = s.Metin("varis_il") == y.Metin("yukleme_il") ? 0 : Ys.MesafeKm(s["varis_il"], y["yukleme_il"]);
                    // A load with no loading time gets DateTime.MinValue, so the time check below
                    // always skips it.
                    var yuklemeZk = Ys.Zaman(y["yukleme_zamani"]) ?? DateTime.MinValue;
                    // A load is kept only when it loads no earlier than 6 hours before arrival.
                    // For an arrival at 18:00 the cutoff is 12:00, so 11:30 is dropped and 12:30
                    // is kept.
                    if (sapma > esik || yuklemeZk < varis.AddHours(-6)) continue;
                    var (sid, yid) = (s.Id, y.Id);
                    satirlar.Add(new object?[]
                    {
                         Dikey(1, Baglanti(s.Metin("sefer_no"), () => Gezgin.Ac("sefer", sid)), YsArayuz.Kucuk(app.GorunumAdi("arac", s.Tam("arac_id")))),
                         IkiSatir(Ys.IlAd(s["varis_il"]), "varış ~" + Tr.TarihSaatBicim(Ys.ZamanMetin(varis))),
                         Dikey(1, Baglanti(y.Metin("yuk_no") + " · " + Ys.Guzergah(y, "yukleme_il", "bosaltma_il"), () => Gezgin.Ac("yuk", yid)), YsArayuz.Kucuk(app.GorunumAdi("cari", y.Tam("cari_id")) + " · " + Tr.SayiBicim(y["agirlik_kg"], 0) + " kg")),
                         Tr.TarihSaatBicim(y["yukleme_zamani"]),
                         Tr.SayiBicim(sapma, 0) + " km",
                         Buton("Eşleştir", "hayalet", "hedef", () => git(yid))
                    });
               }
          }
          // A load can appear once for every trip it matches; the table shows the first 10 rows in
          // trip order.
          if (satirlar.Count == 0) return Kart(Bos("Şu an açık seferlerin varış iline yakın (" + esik + " km) bekleyen yük yok.", "geri"), "Dönüş yükü önerileri");
          var tablo = Tablo([new("Sefer / araç"), new("Varış"), new("Dönüş yükü", Genislik: "2*", MinGenislik: 200), new("Yükleme"), new("Varıştan uzaklık", Sigdir: true), new("")], satirlar.Take(10));
          return Kart(GenisTablo(tablo, 900), "Dönüş yükü önerileri");
     }
}
