/*
 * Fills an application instance with a synthetic freight company: users, customers, subcontractors
 * and suppliers, drivers, tractors and trailers, their expiring documents, freight tariffs, past,
 * running and planned trips with loads and expenses, and invoices with collections. Yukle runs top
 * to bottom and keeps the id returned by each save in dictionaries keyed by short codes, so later
 * sections can point at earlier rows; moving a section above the one it reads from breaks those
 * lookups. Local helpers wrap app.Kaydet with one shared quiet option and turn day or hour offsets
 * into text timestamps. Sefer drives each trip through its states and writes loading, fuel,
 * waiting and delivery events timed from the trip start, using the settings carried in SeferAyar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using CY.Veri;

namespace YukSeferPro;

/// <summary>Demo veri seti — %100 sentetik.</summary>
public static class YsDemo
{
  /// <summary>
  /// Invariant culture for every number and date formatted here, so stored codes and dates do not
  /// change with the machine's regional settings.
  /// </summary>
  static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
  /// <summary>
  /// Takes the application that every record is saved through. Sections must keep their order:
  /// customers before loads and tariffs, drivers before vehicles, trailers before the
  /// tractor-to-trailer link, and trips before invoices, because each later step indexes the
  /// dictionaries filled by earlier ones.
  /// </summary>
  public static void Yukle(Uygulama app)
  {
    // The company name is written as a setting first, before any record is saved.
    app.AyarYaz("firma_adi", "Hat Lojistik Taşımacılık Ltd. Şti.");
    // Every save made through the local Kaydet and Guncelle helpers passes this same option; only
    // the two direct app.Db.Guncelle calls do not use it.
    KaydetSecenek sessiz = KaydetSecenek.SessizSecenek;

    // Read once, so every Simdiden offset below is measured from the same instant.
    DateTime simdi = Ys.Simdi;
    // Ticks are 100 ns, so 3,000,000,000 ticks are 300 seconds and this cuts the time down to the
    // last five-minute mark, e.g. 10:07:42 becomes 10:05:00. Times built by Simdiden therefore
    // start from a five-minute boundary.
    simdi = simdi.AddTicks(-(simdi.Ticks % 3000000000L));

    // ======================================================== Kullanıcılar (şifre: Demo1234)
    app.KullaniciOlustur("Selin Kaya", "operasyon@demo.local", "Demo1234", "operasyon");
    // All three demo users share the same password; only the driver user's id is kept.
    app.KullaniciOlustur("Murat Demir", "muhasebe@demo.local", "Demo1234", "muhasebe");
    // This id is stored as kullanici_id on the first driver in the driver list, tying that login
    // to a driver record.
    long soforKullanici = app.KullaniciOlustur("Ramazan Yıldırım", "sofor@demo.local", "Demo1234", "sofor");

    // ======================================================== Cariler
    Dictionary<string, long> cari = new();
    // The generated tax number per customer code is kept because Yuk later stores it as
    // gonderici_vkn, so a load's sender matches the customer record.
    Dictionary<string, string> vkn = new();
    (string Kod, string Unvan, string Il, string Ilce, string Yetkili, int Tev, int Vade, decimal Risk, string Adres)[]
      musteriler =
    [
      ("marmara", "Marmara Beyaz Eşya Dağıtım A.Ş.", "bursa", "Osmangazi", "Deniz Er", 1, 60, 500000m, "Demirtaş OSB Lale Sok. No:3"),
      ("uludag", "Uludağ Tekstil San. ve Tic. A.Ş.", "bursa", "Nilüfer", "Hakan Uysal", 1, 45, 450000m, "Nilüfer OSB Mavi Cad. No:14"),
      ("selcuk", "Selçuk Un Sanayi Ltd. Şti.", "konya", "Selçuklu", "Osman Karaca", 1, 30, 250000m, "Konya OSB 3. Cad. No:22"),
      ("ege", "Ege Taze Gıda Lojistik A.Ş.", "izmir", "Kemalpaşa", "Pınar Aydın", 1, 30, 300000m, "Kemalpaşa OSB 12. Sok. No:7"),
      ("korfez", "Körfez Kimya Endüstri A.Ş.", "kocaeli", "Dilovası", "Cem Arslan", 1, 60, 600000m, "Dilovası OSB 4. Cad. No:9"),
      ("inegol", "İnegöl Masif Mobilya Ltd. Şti.", "bursa", "İnegöl", "Yusuf Tekin", 0, 30, 150000m, "Mobilya OSB 2. Sok. No:18"),
      ("gemlik", "Gemlik Yapı Malzemeleri Tic. Ltd. Şti.", "bursa", "Gemlik", "Erkan Bulut", 1, 15, 120000m, "Liman Yolu Cad. No:41"),
      ("ofis", "Başkent Ofis Market A.Ş.", "ankara", "Yenimahalle", "Sevgi Kaplan", 1, 45, 200000m, "Ostim OSB 1243. Cad. No:5"),
    ];
    // Code-to-title lookup for Yuk's gonderici_unvan. It holds the eight customers only, so Yuk
    // cannot be called with a subcontractor or supplier code.
    Dictionary<string, string> unvanlar = musteriler.ToDictionary(m => m.Kod, m => m.Unvan);
    // One customer record per tuple. Tev and Vade go straight into tevkifat_uygula and vade_gun;
    // in the list only inegol has Tev 0.
    foreach (var m in musteriler)
    {
      // Generated before the save, so the very same value lands in the customer record and later
      // in every load from that customer.
      vkn[m.Kod] = Demo.Vkn();
      // The returned id is stored under the customer code. vergi_dairesi reuses the district name,
      // and efatura_mukellefi, kvkk_onay and aktif are 1 for every customer.
      cari[m.Kod] = Kaydet("cari", new Kayit
      {
        ["unvan"] = m.Unvan, ["tur"] = "musteri", ["yetkili"] = m.Yetkili, ["telefon"] = Demo.Telefon(), ["eposta"] = Demo.Eposta(m.Yetkili),
        ["vkn_tckn"] = vkn[m.Kod], ["vergi_dairesi"] = m.Ilce, ["il"] = m.Il, ["ilce"] = m.Ilce, ["adres"] = m.Adres, ["efatura_mukellefi"] = 1,
        ["tevkifat_uygula"] = m.Tev, ["vade_gun"] = m.Vade, ["risk_limiti"] = m.Risk, ["iban"] = Demo.Iban(), ["kvkk_onay"] = 1, ["aktif"] = 1
      });
    }
    // Subcontractor whose id is reused three times below: as taseron_cari_id of the subcontractor
    // tractor, as the owner of trailer d5 and as the payee of the bank payment. Its authorisation
    // document ends 240 days from today.
    cari["ozturk"] = Kaydet("cari", new Kayit
    {
      ["unvan"] = "Öztürk Nakliyat - Hasan Öztürk", ["tur"] = "taseron", ["yetkili"] = "Hasan Öztürk", ["telefon"] = Demo.Telefon(),
      ["vkn_tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Yıldırım", ["il"] = "bursa", ["ilce"] = "Yıldırım", ["vade_gun"] = 30, ["iban"] = Demo.Iban(),
      ["yetki_belgesi_turu"] = "k1", ["yetki_belgesi_no"] = "K1-16-0487213", ["yetki_belgesi_bitis"] = Tarih(240),
      ["kvkk_onay"] = 1, ["aktif"] = 1
    });
    // A second subcontractor whose authorisation document ends only 20 days from today.
    cari["yildiz"] = Kaydet("cari", new Kayit
    {
      ["unvan"] = "Yıldız Kamyonculuk Ltd. Şti.", ["tur"] = "taseron", ["yetkili"] = "Burak Yıldız", ["telefon"] = Demo.Telefon(),
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["il"] = "kocaeli", ["ilce"] = "Gebze", ["vade_gun"] = 30,
      ["yetki_belgesi_turu"] = "k1", ["yetki_belgesi_no"] = "K1-41-0391825", ["yetki_belgesi_bitis"] = Tarih(20), ["aktif"] = 1
    });
    // Fuel supplier; its id is the tedarikci_id of the garage fuel expense further down.
    cari["petrol"] = Kaydet("cari", new Kayit
    {
      ["unvan"] = "Nilüfer Petrol Akaryakıt Ltd. Şti.", ["tur"] = "tedarikci", ["yetkili"] = "Kemal Acar", ["telefon"] = Demo.SabitTelefon("224"),
      ["vkn_tckn"] = Demo.Vkn(), ["il"] = "bursa", ["ilce"] = "Nilüfer", ["vade_gun"] = 15, ["aktif"] = 1
    });
    // Repair shop; its id is the tedarikci_id of the gearbox repair expense saved for a8.
    cari["servis"] = Kaydet("cari", new Kayit
    {
      ["unvan"] = "Bursa Ağır Vasıta Servis San. Tic. Ltd. Şti.", ["tur"] = "tedarikci", ["yetkili"] = "Tuncay Ateş", ["telefon"] = Demo.SabitTelefon("224"),
      ["vkn_tckn"] = Demo.Vkn(), ["il"] = "bursa", ["ilce"] = "Osmangazi", ["vade_gun"] = 30, ["aktif"] = 1
    });
    // Insurance supplier record. The insurance documents below name the insurer only as kurum
    // text, not through this id.
    cari["sigorta"] = Kaydet("cari", new Kayit
    {
      ["unvan"] = "Kuzey Sigorta Aracılık Hizmetleri Ltd. Şti.", ["tur"] = "tedarikci", ["yetkili"] = "Gülay Şen", ["telefon"] = Demo.SabitTelefon("224"),
      ["vkn_tckn"] = Demo.Vkn(), ["il"] = "bursa", ["ilce"] = "Nilüfer", ["aktif"] = 1
    });

    // ======================================================== Şoförler
    Dictionary<string, long> soforler = [];
    (string Kod, string Ad, string Eh, string Src, string PrimTipi, decimal PrimDeger, decimal HarcirahGun, long? KullaniciId, string Durum)[] soforListesi =
    [
      ("ramazan", "Ramazan Yıldırım", "ce", "src4", "sefer_basi", 750m, 600m, soforKullanici, "aktif"),
      ("huseyin", "Hüseyin Aksoy", "ce", "src3,src4", "km_basi", 0.9m, 600m, null, "aktif"),
      ("mehmet", "Mehmet Çelik", "ce", "src4,src5", "navlun_yuzde", 4m, 650m, null, "aktif"),
      ("ali", "Ali Rıza Şahin", "c,ce", "src4", "sefer_basi", 500m, 500m, null, "aktif"),
      ("emre", "Emre Koç", "c1,c", "src4", "yok", 0m, 450m, null, "aktif"),
      ("oguz", "Oğuz Kurt", "b", "src4", "yok", 0m, 400m, null, "aktif"),
      ("serkan", "Serkan Polat", "ce", "src4", "sefer_basi", 600m, 600m, null, "izinli"),
      ("hasan", "Hasan Öztürk", "ce", "src4", "yok", 0m, 0m, null, "aktif"),
    ];
    // Driver codes map to ids that vehicles use as varsayilan_sofor_id and that the driver
    // documents use. Only the first driver has a kullanici_id. serkan is saved as izinli, and
    // hasan has no bonus and zero daily allowance.
    foreach (var sr in soforListesi)
    {
      // ise_giris lies 200 to 3000 days in the past, and the card number is "TR" followed by eight
      // digits.
      soforler[sr.Kod] = Kaydet("sofor", new Kayit
      {
        ["ad_soyad"] = sr.Ad, ["tckn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["ehliyet_sinifi"] = sr.Eh, ["src_turleri"] = sr.Src,
        ["surucu_karti_no"] = "TR" + Demo.Sayi(10000000, 99999999), ["ise_giris"] = Tarih(-Demo.Sayi(200, 3000)), ["prim_tipi"] = sr.PrimTipi, ["prim_degeri"] = sr.PrimDeger,
        ["gunluk_harcirah"] = sr.HarcirahGun, ["iban"] = Demo.Iban(), ["kullanici_id"] = sr.KullaniciId, ["kvkk_konum_onay"] = 1, ["durum"] = sr.Durum
      });
    }

    // ======================================================== Araçlar
    Dictionary<string, long> cekiler = [];
    (string Kod, string Plaka, string AracTipi, string MarkaModel, int Yil, string KasaTipi, long? IstiabKg, long? HacimM3, string? Dorse, string Sofor, decimal HedefL100, long DepoL, long KmSayac, decimal YilGider, long YilHedefKm, string Durum, string Sahip)[] cekiListesi =
    [
      ("a1", "16 AHL 101", "cekici", "Mercedes-Benz Actros 1845", 2021, "kasasiz", null, null, "d1", "ramazan", 31.0m, 700, 412500, 1150000m, 140000, "musait", "ozmal"),
      ("a2", "16 AHL 102", "cekici", "Ford Trucks F-MAX 500", 2023, "kasasiz", null, null, "d2", "huseyin", 30.0m, 750, 186300, 1380000m, 150000, "musait", "ozmal"),
      ("a3", "16 AHL 103", "cekici", "Volvo FH 460", 2020, "kasasiz", null, null, "d3", "mehmet", 32.0m, 700, 538900, 1050000m, 130000, "musait", "ozmal"),
      ("a4", "16 AHL 104", "kirkayak", "MAN TGS 41.400", 2019, "tenteli", 18500, 62, null, "ali", 34.0m, 400, 621400, 720000m, 100000, "musait", "ozmal"),
      ("a5", "16 AHL 105", "onteker", "Isuzu NPR 10", 2022, "kapali_kasa", 5500, 32, null, "emre", 17.0m, 200, 148200, 380000m, 70000, "musait", "ozmal"),
      ("a6", "16 AHL 106", "kamyonet", "Ford Transit 350L", 2021, "kapali_kasa", 1400, 13, null, "oguz", 11.0m, 80, 96400, 210000m, 50000, "musait", "ozmal"),
      ("a7", "34 HOZ 107", "cekici", "DAF XF 480", 2018, "kasasiz", null, null, "d5", "hasan", 33.0m, 650, 905000, 0m, 0, "musait", "taseron"),
      ("a8", "16 AHL 108", "cekici", "Renault Trucks T 480", 2017, "kasasiz", null, null, "d4", "serkan", 33.5m, 700, 812000, 900000m, 120000, "musait", "ozmal"),
    ];
    // Each tuple becomes an arac row. taseron_cari_id is set only when Sahip is "taseron" (a7).
    // palet_kapasite is 18 only for the kirkayak type. A zero YilGider or YilHedefKm is stored as
    // null, which happens only for a7. Only ozmal vehicles get a fuel card number.
    // varsayilan_dorse_id cannot be filled yet because the trailers are saved afterwards.
    foreach (var c in cekiListesi)
    {
      cekiler[c.Kod] = Kaydet("arac", new Kayit
      {
        ["plaka"] = c.Plaka, ["arac_tipi"] = c.AracTipi, ["sahiplik"] = c.Sahip, ["taseron_cari_id"] = c.Sahip == "taseron" ? cari["ozturk"] : null,
        ["marka_model"] = c.MarkaModel, ["model_yili"] = c.Yil, ["kasa_tipi"] = c.KasaTipi, ["istiab_kg"] = c.IstiabKg, ["hacim_m3"] = c.HacimM3, ["palet_kapasite"] = c.AracTipi == "kirkayak" ? 18 : null,
        ["hedef_tuketim_l100"] = c.HedefL100, ["depo_litre"] = c.DepoL, ["km_sayac"] = c.KmSayac, ["yillik_sabit_gider"] = c.YilGider != 0 ? c.YilGider : null,
        ["yillik_hedef_km"] = c.YilHedefKm != 0 ? c.YilHedefKm : null, ["varsayilan_sofor_id"] = soforler[c.Sofor], ["durum"] = c.Durum,
        ["son_konum_il"] = "bursa", ["musait_zaman"] = Tarih(-200) + " 08:00:00", ["hgs_etiket_no"] = Demo.Sayi(1000000000, 1999999999).ToString(Inv),
        ["yakit_kart_no"] = c.Sahip == "ozmal" ? "7080 " + Demo.Sayi(1000, 9999) + " " + Demo.Sayi(1000, 9999) : null
      });
    }

    // ======================================================== Dorseler
    Dictionary<string, long> dorseler = [];
    (string Kod, string Plaka, string Tip, long KapasiteKg, long HacimM3, long PaletKap, int AdrUygun, string MarkaModel, int Yil, string Sahip, long? TaseronCariId)[] dorseListesi =
    [
      ("d1", "16 AHL 201", "tenteli", 27000, 90, 33, 0, "Tırsan Perdeli Tenteli", 2020, "ozmal", null),
      ("d2", "16 AHL 202", "frigo", 24000, 82, 33, 0, "Schmitz Cargobull Frigo", 2022, "ozmal", null),
      ("d3", "16 AHL 203", "kapali_kasa", 26000, 86, 33, 1, "Kässbohrer Kapalı Kasa (ADR)", 2019, "ozmal", null),
      ("d4", "16 AHL 204", "damper", 30000, 25, 0, 0, "Özgül Hardox Damper", 2018, "ozmal", null),
      ("d5", "34 HOZ 207", "tenteli", 26500, 90, 33, 0, "Tırsan Tenteli", 2017, "taseron", cari["ozturk"]),
    ];
    // Trailers are stored in the same arac table with arac_tipi "dorse". Only d3 is marked
    // adr_uygun, and only d5 carries a subcontractor id.
    foreach (var d in dorseListesi)
    {
      dorseler[d.Kod] = Kaydet("arac", new Kayit
      {
        ["plaka"] = d.Plaka, ["arac_tipi"] = "dorse", ["sahiplik"] = d.Sahip, ["taseron_cari_id"] = d.TaseronCariId,
        ["marka_model"] = d.MarkaModel, ["model_yili"] = d.Yil, ["kasa_tipi"] = d.Tip, ["istiab_kg"] = d.KapasiteKg, ["hacim_m3"] = d.HacimM3,
        ["palet_kapasite"] = d.PaletKap, ["adr_uygun"] = d.AdrUygun, ["durum"] = "musait", ["son_konum_il"] = "bursa"
      });
    }
    // Second pass over the tractors, now that trailer ids exist. a4, a5 and a6 have no Dorse and
    // get an explicit null.
    foreach (var c in cekiListesi)
    {
      // Guncelle passes the tractor's existing id, so this changes that row instead of adding a
      // new vehicle.
      Guncelle("arac", cekiler[c.Kod], new Kayit { ["varsayilan_dorse_id"] = c.Dorse != null ? dorseler[c.Dorse] : null });
    }

    // ======================================================== Araç muayene, sigorta ve belgeler
    (string Kod, long MuayBit, long TraSigBit, long? TakografBit, long? TasitKartiBit)[] aracBelge =
      [("a1", 142, 88, 410, 600), ("a2", 300, 9, 500, 600), ("a3", 200, 160, 260, 600), ("a4", 55, 27, 90, 600), ("a5", 330, 210, null, 600), ("a6", 400, 120, null, null), ("a7", 180, 70, 330, 450), ("a8", -12, 40, 150, 600)];
    // Each tuple gives days from today to the expiry of inspection, traffic insurance, tachograph
    // and vehicle card; a negative value is already expired, e.g. a8's inspection ended 12 days
    // ago. Without an explicit start, Evrak starts a document 365 days before its expiry.
    foreach (var (kod, muayBit, traSigBit, takografBit, tasitKartiBit) in aracBelge)
    {
      // Inspection fee 1650 for every tractor; no start offset, so it starts one year before
      // expiry.
      Evrak("arac", cekiler[kod], null, "arac_muayene", muayBit, null, 1650, null, "TÜVTÜRK");
      // Policy number is "ZMMS-" plus six random digits, and the premium is random between 18000
      // and 42000.
      Evrak("arac", cekiler[kod], null, "trafik_sigortasi", traSigBit, "ZMMS-" + Demo.Sayi(100000, 999999), Demo.Sayi(18000, 42000), null, "Kuzey Sigorta Aracılık");
      // Skipped for a5 and a6, whose tachograph value is null. The start is two years (730 days)
      // before expiry, e.g. a1: 410 − 730 = 320 days ago.
      if (takografBit != null) Evrak("arac", cekiler[kod], null, "takograf_muayene", takografBit, null, 2400, takografBit - 730);
      // Skipped only for a6. The card starts four years (1460 days) before expiry, e.g. 600 − 1460
      // = 860 days ago.
      if (tasitKartiBit != null) Evrak("arac", cekiler[kod], null, "tasit_karti", tasitKartiBit, "TK-" + Demo.Sayi(1000000, 9999999), null, tasitKartiBit - 1460, "Ulaştırma ve Altyapı Bakanlığı");
    }
    // a1's tachograph download window runs from 87 days ago to 3 days ahead, a 90-day span ending
    // soon.
    Evrak("arac", cekiler["a1"], null, "takograf_indirme", 3, null, null, -87);
    // Only a3 gets a kasko policy.
    Evrak("arac", cekiler["a3"], null, "kasko", 95, "KSK-" + Demo.Sayi(100000, 999999), 64000, null, "Kuzey Sigorta Aracılık");
    // Trailers get only inspection and traffic insurance, with a lower fee and premium range than
    // the tractors.
    foreach (var (kod, muayBit, traSigBit) in new (string Kod, long MuayBit, long TraSigBit)[] { ("d1", 210, 150), ("d2", 95, 230), ("d3", 175, 60), ("d4", 260, 140), ("d5", 120, 90) })
    {
      // Trailer inspection fee is 950 and, like the tractors, starts one year before expiry.
      Evrak("arac", dorseler[kod], null, "arac_muayene", muayBit, null, 950, null, "TÜVTÜRK");
      // Trailer premiums are random between 6000 and 11000.
      Evrak("arac", dorseler[kod], null, "trafik_sigortasi", traSigBit, "ZMMS-" + Demo.Sayi(100000, 999999), Demo.Sayi(6000, 11000), null, "Kuzey Sigorta Aracılık");
    }
    // The ADR suitability document is written only for d3, the one trailer marked adr_uygun; it
    // runs from 245 days ago to 120 days ahead.
    Evrak("arac", dorseler["d3"], null, "adr_uygunluk", 120, "ADR-TR-" + Demo.Sayi(10000, 99999), 3200, -245);

    // Şoför evrakları
    foreach (var sr in soforListesi)
    {
      // Every driver gets a licence and an SRC record; the remaining documents depend on the code.
      string kod = sr.Kod;
      // Licence expiry is 400 to 2500 days ahead, with no start given, so it starts a year
      // earlier.
      Evrak("sofor", null, soforler[kod], "ehliyet", Demo.Sayi(400, 2500), Demo.Sayi(100000, 999999).ToString(Inv));
      // SRC expiry is fixed 3650 days ahead, with a random start 500 to 3000 days ago.
      Evrak("sofor", null, soforler[kod], "src", 3650, "SRC-" + Demo.Sayi(1000000, 9999999), null, -Demo.Sayi(500, 3000));
      // serkan's psychotechnical report expired 40 days ago. oguz gets none, and every other
      // driver gets one with a start date but a null expiry.
      if (kod == "serkan") Evrak("sofor", null, soforler[kod], "psikoteknik", -40, null, 1200, -1865);
      else if (kod != "oguz") Evrak("sofor", null, soforler[kod], "psikoteknik", null, null, 1200, -Demo.Sayi(200, 1500));
      // Only five drivers get a driver card; huseyin's expires in 18 days and the rest 200 to 1500
      // days ahead.
      if (kod is "ramazan" or "huseyin" or "mehmet" or "ali" or "serkan")
        Evrak("sofor", null, soforler[kod], "surucu_karti", kod == "huseyin" ? 18 : Demo.Sayi(200, 1500), null, null, null, "TOBB");
    }
    // mehmet is the only driver with an ADR certificate, running from 1425 days ago to 400 days
    // ahead.
    Evrak("sofor", null, soforler["mehmet"], "adr_sertifikasi", 400, "ADR-S-" + Demo.Sayi(10000, 99999), 2800, -1425);
    // Company-level documents use ait "firma" with both vehicle and driver ids null.
    Evrak("firma", null, null, "yetki_belgesi", 420, "K1-16-0123456", null, -1405, "Ulaştırma ve Altyapı Bakanlığı");
    // The carrier liability policy expires 25 days from today.
    Evrak("firma", null, null, "tasiyici_sorumluluk", 25, "TSS-" + Demo.Sayi(100000, 999999), 48000, -340, "Kuzey Sigorta Aracılık");
    // Company document valid from 430 days ago to 300 days ahead.
    Evrak("firma", null, null, "tmfb", 300, "TMFB-" + Demo.Sayi(10000, 99999), null, -430, "Ulaştırma ve Altyapı Bakanlığı");
    // Saved directly instead of through Evrak, because Evrak always writes sefer_engeli "otomatik"
    // and hatirlat_gun 30, while this record needs "hayir", 60 and a fixed end date.
    Kaydet("evrak", new Kayit
    {
      ["ait_oldugu"] = "firma", ["evrak_turu"] = "uets", ["baslangic_tarihi"] = Tarih(-10), ["bitis_tarihi"] = "2027-01-01",
      ["sefer_engeli"] = "hayir", ["hatirlat_gun"] = 60, ["aktif"] = 1, ["aciklama"] = "Yetki belgesi sahipleri için UETS (elektronik tebligat) adresi zorunluluğu — başvuru yapılacak."
    });

    // ======================================================== Navlun tarifeleri
    Tarife("uludag", "bursa", "istanbul", "sefer_basi", 16500, new Kayit
    { ["mesafe_km"] = 155, ["yakit_endeksli"] = 1, ["baz_motorin_fiyati"] = 50, ["yakit_payi_yuzde"] = 35, ["ucretsiz_bekleme_saat"] = 12, ["bekleme_ucreti_gunluk"] = 3500, ["gecerlilik_bitis"] = Tarih(75) });
    // Pallet-based tariff with a minimum freight amount; it keeps the random validity end that
    // Tarife sets.
    Tarife("marmara", "bursa", "ankara", "palet_basi", 1150, new Kayit { ["min_navlun"] = 18000, ["mesafe_km"] = 385 });
    // Per-ton tariff marked fuel-indexed, with a base diesel price of 48 and a 30 percent fuel
    // share.
    Tarife("selcuk", "konya", "izmir", "ton_basi", 950, new Kayit { ["min_navlun"] = 17000, ["mesafe_km"] = 560, ["yakit_endeksli"] = 1, ["baz_motorin_fiyati"] = 48, ["yakit_payi_yuzde"] = 30 });
    // Frigo-only customer tariff; ek carries kasa_tipi and the waiting terms.
    Tarife("ege", "izmir", "bursa", "sefer_basi", 21000, new Kayit { ["kasa_tipi"] = "frigo", ["mesafe_km"] = 330, ["ucretsiz_bekleme_saat"] = 24, ["bekleme_ucreti_gunluk"] = 4000 });
    // Longest route in the set, fuel-indexed with a 40 percent fuel share.
    Tarife("korfez", "kocaeli", "mersin", "sefer_basi", 46000, new Kayit { ["mesafe_km"] = 900, ["yakit_endeksli"] = 1, ["baz_motorin_fiyati"] = 50, ["yakit_payi_yuzde"] = 40 });
    // A null customer code stores cari_id as null, giving a general tariff for the route rather
    // than one tied to a customer.
    Tarife(null, "bursa", "ankara", "km_basi", 46, new Kayit { ["min_navlun"] = 14000, ["mesafe_km"] = 385 });
    // General per-ton tariff for bursa to izmir.
    Tarife(null, "bursa", "izmir", "ton_basi", 820, new Kayit { ["min_navlun"] = 15000, ["mesafe_km"] = 330 });
    // Volume-based tariff for the furniture customer.
    Tarife("inegol", "bursa", "antalya", "m3_basi", 520, new Kayit { ["min_navlun"] = 22000, ["mesafe_km"] = 540 });
    // Second frigo tariff for the same customer on a different route.
    Tarife("ege", "izmir", "istanbul", "sefer_basi", 26000, new Kayit { ["kasa_tipi"] = "frigo", ["mesafe_km"] = 480 });
    // General tariff whose ek gives a gecerlilik_bitis five days in the past, next to the uludag
    // tariff for the same route on the following line.
    Tarife(null, "istanbul", "bursa", "sefer_basi", 12000, new Kayit { ["mesafe_km"] = 155, ["gecerlilik_bitis"] = Tarih(-5), ["aktif"] = 1 });
    // Customer-specific tariff for istanbul to bursa; its gecerlilik_bitis is the random one set
    // by Tarife.
    Tarife("uludag", "istanbul", "bursa", "sefer_basi", 11500, new Kayit { ["mesafe_km"] = 155 });

    // ======================================================== Şehir KM matrisi
    Dictionary<string, long> kmTablo = new()
    {
      ["bursa|istanbul"] = 155, ["bursa|ankara"] = 385, ["izmir|bursa"] = 330, ["kocaeli|mersin"] = 900, ["bursa|izmir"] = 330, ["konya|izmir"] = 560, ["bursa|antalya"] = 540,
      ["bursa|yalova"] = 70, ["kocaeli|ankara"] = 345, ["bursa|eskisehir"] = 150, ["bursa|balikesir"] = 150
    };
    // Shared invoice counter. Fatura increments it before use, so the first invoice gets 1, and it
    // feeds both the e-invoice number and the ettn seed; running Yukle again in the same process
    // does not reset it because it is local to each call.
    int faturaSira = 0;

    // ======================================================== Geçmiş seferler + belgeler + masraflar
    // G1: marmara → ankara, iki parsiyel yük, ozmal a4, tamamlandi
    long s1 = Yuk("marmara", "bursa", "Osmangazi", "ankara", "Etimesgut", Dt(-3, "07:00"), Ea(("alici_unvan", "Ankara Elektronik Mağazacılık A.Ş."), ("yuk_cinsi", "Beyaz eşya"), ("hs_kodu", "8450"), ("agirlik_kg", (object)5200), ("hacim_m3", (object)30), ("palet_adedi", (object)10), ("parsiyel", (object)1)));
    // Second partial load on the same route and day; both loads go onto the single trip below.
    long s2 = Yuk("marmara", "bursa", "Osmangazi", "ankara", "Çankaya", Dt(-3, "08:00"), Ea(("alici_unvan", "Çankaya Beyaz Eşya Bayii"), ("yuk_cinsi", "Beyaz eşya"), ("hs_kodu", "8418"), ("agirlik_kg", (object)4300), ("hacim_m3", (object)25), ("palet_adedi", (object)8), ("parsiyel", (object)1)));
    // Two loads on one trip. It stays tamamlandi, so Sefer writes deliveries but no closing
    // update. The meal expense overrides onay_durumu and kaynak through Birlestir, so it appears
    // as a driver entry awaiting approval.
    Sefer(new()
    {
      Arac = cekiler["a4"], Cikis = "bursa", Varis = "ankara", Bas = Dt(-3, "06:30"), BosKm = 385, Yukler = [s1, s2], Durum = "tamamlandi", Avans = 2500m,
      Masraf = [Otoyol(960m), Yemek(480m).Birlestir(Ea(("onay_durumu", "bekliyor"), ("kaynak", "sofor_ekrani")))]
    });

    // G2: uludag → istanbul, ozmal a1, kapandi
    long s3 = Yuk("uludag", "bursa", "Nilüfer", "istanbul", "Esenyurt", Dt(-150, "07:00"), Ea(("alici_unvan", "Uludağ Tekstil İstanbul Dağıtım Deposu"), ("yuk_cinsi", "Tekstil ürünü (koli)"), ("hs_kodu", "6109"), ("agirlik_kg", (object)14000), ("hacim_m3", (object)78), ("palet_adedi", (object)30)));
    // Sure fixes the drive at 4 hours instead of the distance-based estimate.
    Sefer(new() { Arac = cekiler["a1"], Cikis = "bursa", Varis = "istanbul", Bas = Dt(-150, "06:30"), Yukler = [s3], Durum = "kapandi", Avans = 2000m, Masraf = [Otoyol(2180m), Yemek(420m)], Sure = 4 });

    // G3: marmara → ankara, ozmal a4, kapandi
    long s4 = Yuk("marmara", "bursa", "Osmangazi", "ankara", "Sincan", Dt(-135, "08:00"), Ea(("alici_unvan", "Marmara Beyaz Eşya Ankara Bölge Deposu"), ("yuk_cinsi", "Beyaz eşya"), ("hs_kodu", "8418"), ("agirlik_kg", (object)9800), ("hacim_m3", (object)58), ("palet_adedi", (object)18)));
    // Iade 600 produces a sofor_iade cash row one day after arrival.
    Sefer(new() { Arac = cekiler["a4"], Cikis = "bursa", Varis = "ankara", Bas = Dt(-135, "07:30"), Yukler = [s4], Durum = "kapandi", Avans = 2500m, Iade = 600m, Masraf = [Otoyol(960m), Yemek(540m)] });

    // G4: ege → bursa (frigo), ozmal a2, kapandi
    long s5 = Yuk("ege", "izmir", "Kemalpaşa", "bursa", "Gürsu", Dt(-120, "05:00"), Ea(("alici_unvan", "Bursa Hal Soğuk Hava Deposu"), ("yuk_cinsi", "Yaş meyve sebze"), ("hs_kodu", "0808"), ("agirlik_kg", (object)19000), ("hacim_m3", (object)70), ("palet_adedi", (object)26), ("gerekli_kasa_tipi", "frigo")));
    // BosKm 330 is stored as bos_km and is added to the simulated distance, and so to the fuel
    // litres.
    Sefer(new() { Arac = cekiler["a2"], Cikis = "izmir", Varis = "bursa", Bas = Dt(-120, "04:30"), BosKm = 330, Yukler = [s5], Durum = "kapandi", Avans = 2500m, Masraf = [Otoyol(1420m), Yemek(610m)] });

    // G5: korfez (ADR) → mersin, ozmal a3, kapandi, gec bildirimli, avans + iade + park masrafı
    long s6 = Yuk("korfez", "kocaeli", "Dilovası", "mersin", "Akdeniz", Dt(-105, "06:00"), Ea(("alici_unvan", "Mersin Liman Kimya Antreposu"), ("yuk_cinsi", "Kimyasal (IBC tank)"), ("hs_kodu", "2815"), ("ambalaj_tipi", "ibc"), ("agirlik_kg", (object)22000), ("hacim_m3", (object)24), ("adr", (object)1), ("un_no", "1824"), ("adr_sinifi", "8"), ("ambalaj_grubu", "ii")));
    // Gec sets the UETDS notification 8 hours (28800 s) after loading instead of 25 minutes (1500
    // s), and uetds_gec to 1. Avans 5000 and Iade 1250 give two cash rows, and the park fee is a
    // raw Ea record.
    Sefer(new()
    {
      Arac = cekiler["a3"], Cikis = "kocaeli", Varis = "mersin", Bas = Dt(-105, "05:30"), BosKm = 140, Yukler = [s6], Durum = "kapandi", Avans = 5000m, Iade = 1250m,
      Masraf = [Otoyol(1980m), Yemek(980m), Ea(("masraf_turu", "park"), ("tutar_kdv_dahil", 250), ("odeme_sekli", "sofor_nakit"))], Sure = 24, Gec = true
    });

    // G6: gemlik → izmir (dökme, damper), ozmal a8, kapandi
    long s7 = Yuk("gemlik", "bursa", "Gemlik", "izmir", "Torbalı", Dt(-90, "07:00"), Ea(("alici_unvan", "Torbalı Yapı Market Deposu"), ("yuk_cinsi", "Yapı malzemesi"), ("hs_kodu", "2523"), ("ambalaj_tipi", "dokme"), ("agirlik_kg", (object)26000), ("hacim_m3", (object)20), ("gerekli_kasa_tipi", "damper")));
    // TuketimKat 1.08 replaces the random 0.95–1.1 factor in the fuel litres.
    Sefer(new() { Arac = cekiler["a8"], Cikis = "bursa", Varis = "izmir", Bas = Dt(-90, "06:30"), Yukler = [s7], Durum = "kapandi", Avans = 2000m, Masraf = [Otoyol(1380m), Yemek(450m)], TuketimKat = 1.08m });

    // G7: selcuk (un) → izmir, ozmal a1, kapandi
    long s8 = Yuk("selcuk", "konya", "Selçuklu", "izmir", "Bornova", Dt(-75, "07:00"), Ea(("alici_unvan", "Ege Unlu Mamuller San. A.Ş."), ("yuk_cinsi", "Un (çuval)"), ("hs_kodu", "1101"), ("ambalaj_tipi", "cuval"), ("agirlik_kg", (object)25000), ("hacim_m3", (object)40), ("palet_adedi", (object)25)));
    // Sure 10 hours; BosKm 160 adds empty kilometres before the route.
    Sefer(new() { Arac = cekiler["a1"], Cikis = "konya", Varis = "izmir", Bas = Dt(-75, "06:00"), BosKm = 160, Yukler = [s8], Durum = "kapandi", Avans = 3000m, Masraf = [Otoyol(640m), Yemek(720m)], Sure = 10 });

    // G8: ofis → ankara, taşeron a7, kapandi (taşeron navlunu)
    long s9 = Yuk("ofis", "bursa", "Nilüfer", "ankara", "Yenimahalle", Dt(-60, "08:00"), Ea(("alici_unvan", "Başkent Ofis Market Merkez Depo"), ("yuk_cinsi", "Kâğıt / kırtasiye"), ("hs_kodu", "4802"), ("agirlik_kg", (object)12000), ("hacim_m3", (object)55), ("palet_adedi", (object)24)));
    // No advance or expenses; TaseronNavlun is saved on the trip. Whether the fuel record is
    // skipped depends on calisma_sekli read back from the saved trip, a field this code does not
    // set.
    Sefer(new() { Arac = cekiler["a7"], Cikis = "bursa", Varis = "ankara", Bas = Dt(-60, "07:30"), Yukler = [s9], Durum = "kapandi", TaseronNavlun = 12500m });

    // G9: inegol → antalya (hamaliye ek ücretli), ozmal a5, kapandi
    long s10 = Yuk("inegol", "bursa", "İnegöl", "antalya", "Kepez", Dt(-45, "08:00"), Ea(("alici_unvan", "Antalya Ev Dekorasyon Ltd. Şti."), ("yuk_cinsi", "Mobilya"), ("hs_kodu", "9403"), ("ambalaj_tipi", "adet"), ("agirlik_kg", (object)4800), ("hacim_m3", (object)28), ("ek_ucret", (object)1500)));
    // ek_ucret 1500 on this load makes Fatura add a hamaliye line to its invoice.
    Sefer(new() { Arac = cekiler["a5"], Cikis = "bursa", Varis = "antalya", Bas = Dt(-45, "07:00"), Yukler = [s10], Durum = "kapandi", Avans = 2000m, Masraf = [Yemek(520m)], Sure = 9 });

    // G10: ege (frigo yaş meyve) → bursa, ozmal a2, kapandi, kısmi hasarlı teslim + tüketim yüksek
    long s11 = Yuk("ege", "izmir", "Kemalpaşa", "bursa", "Gürsu", Dt(-30, "05:00"), Ea(("alici_unvan", "Bursa Hal Soğuk Hava Deposu"), ("yuk_cinsi", "Yaş meyve sebze"), ("hs_kodu", "0806"), ("agirlik_kg", (object)18500), ("hacim_m3", (object)68), ("palet_adedi", (object)26), ("gerekli_kasa_tipi", "frigo")));
    // Hasar points at s11, so its delivery becomes kismi_teslim at 90 percent of the weight, 18500
    // × 0.9 = 16650 kg. TuketimKat 1.3 raises the fuel litres, and Kapanis becomes the closing
    // note.
    Sefer(new()
    {
      Arac = cekiler["a2"], Cikis = "izmir", Varis = "bursa", Bas = Dt(-30, "04:30"), BosKm = 330, Yukler = [s11], Durum = "kapandi", Avans = 2500m,
      Masraf = [Otoyol(1420m), Yemek(580m)], Hasar = s11, TuketimKat = 1.3m, Kapanis = "Kısmi teslim: 2 palet ezik, hasar tutanağı müşteriye iletildi. Yakıt tüketimi yüksek — kontrol edilecek."
    });

    // G11: uludag → yalova, ozmal a6 (kapalı küçük kasa), kapandi
    long s12 = Yuk("uludag", "bursa", "Nilüfer", "yalova", "Çiftlikköy", Dt(-20, "09:00"), Ea(("alici_unvan", "Yalova Tekstil Mağazası"), ("yuk_cinsi", "Tekstil ürünü (koli)"), ("hs_kodu", "6109"), ("ambalaj_tipi", "koli"), ("agirlik_kg", (object)1200), ("hacim_m3", (object)11), ("navlun_tutari", (object)3800)));
    // No advance, so no cash row. The load carries navlun_tutari 3800 directly in its ek.
    Sefer(new() { Arac = cekiler["a6"], Cikis = "bursa", Varis = "yalova", Bas = Dt(-20, "08:30"), Yukler = [s12], Durum = "kapandi", Masraf = [Otoyol(310m)], Sure = 3 });

    // G12: korfez (ADR) → ankara, ozmal a3, kapandi
    long s13 = Yuk("korfez", "kocaeli", "Dilovası", "ankara", "Sincan", Dt(-12, "06:00"), Ea(("alici_unvan", "Sincan OSB Boya San. A.Ş."), ("yuk_cinsi", "Kimyasal (IBC tank)"), ("hs_kodu", "2815"), ("ambalaj_tipi", "ibc"), ("agirlik_kg", (object)18000), ("hacim_m3", (object)20), ("adr", (object)1), ("un_no", "1824"), ("adr_sinifi", "8"), ("ambalaj_grubu", "ii"), ("navlun_tutari", (object)24000)));
    // BosKm 0 explicitly; the same value is stored when BosKm is left null.
    Sefer(new()
    {
      Arac = cekiler["a3"], Cikis = "kocaeli", Varis = "ankara", Bas = Dt(-12, "05:30"), BosKm = 0, Yukler = [s13], Durum = "kapandi", Avans = 3000m,
      Masraf = [Otoyol(1150m), Yemek(640m)], Sure = 7
    });

    // ======================================================== Faturalar ve tahsilatlar
    long fMarmara = Fatura([s4], -133);
    long fUludag = Fatura([s3], -148);
    long fEge = Fatura([s5], -118);
    long fKorfez = Fatura([s6], -102);
    // This invoice's id is not kept, so no collection is written for it.
    Fatura([s7], -88);
    long fSelcuk = Fatura([s8], -73);
    long fOfis = Fatura([s9], -58);
    long fInegol = Fatura([s10], -43);
    // No collection is written for this invoice either.
    Fatura([s11], -28);
    // Draft invoice with integrator state "bekliyor"; Fatura leaves efatura_no and ettn null for
    // it.
    Fatura([s12], -18, "taslak", "bekliyor");
    // Collections without an amount take the invoice's odenecek_tutar as read back from the saved
    // invoice.
    Tahsilat(fUludag, -104);
    Tahsilat(fMarmara, -72);
    Tahsilat(fEge, -88);
    // Partial collection of 30000 instead of the full payable amount.
    Tahsilat(fKorfez, -45, 30000m);
    Tahsilat(fSelcuk, -42);
    Tahsilat(fOfis, -17);
    // Paid by cheque, so Tahsilat adds a cheque number and a due date 25 days from today.
    Tahsilat(fInegol, -10, null, "cek", 25);
    // Bank payment to the subcontractor for 12500, the same amount as the TaseronNavlun of the
    // bursa to ankara subcontractor trip.
    Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Tarih(-30), ["hareket_tipi"] = "odeme", ["hesap"] = "banka", ["cari_id"] = cari["ozturk"], ["tutar"] = 12500, ["odeme_araci"] = "havale_eft",
      ["aciklama"] = "Taşeron navlunu — Bursa→Ankara"
    });
    // General expense with no cari_id.
    Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Tarih(-8), ["hareket_tipi"] = "genel_gider", ["hesap"] = "banka", ["tutar"] = 4850, ["odeme_araci"] = "havale_eft", ["aciklama"] = "Ofis kirası ve aidat"
    });

    // ======================================================== Diğer masraflar (bakım, lastik, yakıt)
    Kaydet("sefer_masraf", new Kayit
    {
      ["arac_id"] = cekiler["a8"], ["islem_zamani"] = Dt(-15, "10:00"), ["masraf_turu"] = "bakim_onarim", ["tutar_kdv_dahil"] = 18500,
      ["kdv_orani"] = 20, ["odeme_sekli"] = "cari_veresiye", ["tedarikci_id"] = cari["servis"], ["fis_no"] = "BAV-2026-" + Demo.Sayi(100, 999),
      ["aciklama"] = "Şanzıman revizyonu — araç bakımda"
    });
    // Tyre expense for a4 paid by company card, with no trip id.
    Kaydet("sefer_masraf", new Kayit
    {
      ["arac_id"] = cekiler["a4"], ["islem_zamani"] = Dt(-40, "11:00"), ["masraf_turu"] = "lastik", ["tutar_kdv_dahil"] = 32400,
      ["kdv_orani"] = 20, ["odeme_sekli"] = "firma_karti", ["fis_no"] = Demo.Sayi(10000, 99999).ToString(Inv), ["aciklama"] = "4 adet çeker lastik"
    });
    // Garage fuel for a1 on supplier credit, with no trip id and kaynak "elle".
    Kaydet("sefer_masraf", new Kayit
    {
      ["arac_id"] = cekiler["a1"], ["islem_zamani"] = Dt(-9, "18:00"), ["masraf_turu"] = "yakit", ["litre"] = 210, ["tutar_kdv_dahil"] = 11760, ["kdv_orani"] = 20,
      ["odeme_sekli"] = "cari_veresiye", ["tedarikci_id"] = cari["petrol"], ["kaynak"] = "elle", ["aciklama"] = "Garajda depo takviyesi"
    });
    // Written straight to app.Db, not through app.Kaydet and the quiet option, after all of a8's
    // trips and expenses are saved; it only switches a8's durum to bakimda.
    app.Db.Guncelle("arac", new Kayit { ["durum"] = "bakimda" }, cekiler["a8"]);

    // ======================================================== Açık / taslak seferler (demo'ya canlılık)
    long g13 = Yuk("ege", "izmir", "Kemalpaşa", "bursa", "Gürsu", Dt(-2, "05:00"), Ea(("alici_unvan", "Bursa Hal Soğuk Hava Deposu"), ("yuk_cinsi", "Yaş meyve sebze"), ("hs_kodu", "0808"), ("agirlik_kg", (object)19000), ("hacim_m3", (object)70), ("palet_adedi", (object)26), ("gerekli_kasa_tipi", "frigo")));
    // Bekleme adds 30 hours of waiting for g13, which pushes its delivery time back. The hotel
    // expense at 10 percent VAT is saved as rejected, and Sure is 6 hours.
    Sefer(new() { Arac = cekiler["a2"], Cikis = "izmir", Varis = "bursa", Bas = Dt(-2, "04:30"), BosKm = 330, Yukler = [g13], Durum = "tamamlandi", Avans = 2000m,
      Masraf = [Otoyol(1420m), Ea(("masraf_turu", "yemek_konaklama"), ("tutar_kdv_dahil", 1650), ("kdv_orani", 10), ("odeme_sekli", "sofor_nakit"), ("onay_durumu", "reddedildi"), ("aciklama", "Fişsiz otel gideri"))], Bekleme = [(g13, 30)], Sure = 6 });
    // Loading time is three hours before the captured now.
    long g14 = Yuk("uludag", "bursa", "Nilüfer", "istanbul", "Bağcılar", Simdiden(-3), Ea(("alici_unvan", "Uludağ Tekstil Bağcılar Showroom"), ("yuk_cinsi", "Tekstil ürünü (koli)"), ("hs_kodu", "6109"), ("agirlik_kg", (object)14500), ("hacim_m3", (object)80), ("palet_adedi", (object)32)));
    // Ref false skips the UETDS reference. As yolda, Sefer returns before fuel and deliveries. The
    // toll's islem_zamani is merged after Sefer's random time, placing it an hour before now.
    Sefer(new()
    {
      Arac = cekiler["a1"], Cikis = "bursa", Varis = "istanbul", Bas = Simdiden(-3.5), Yukler = [g14], Durum = "yolda", Avans = 2500m, Ref = false,
      Masraf = [Otoyol(2240m).Birlestir(Ea(("islem_zamani", Simdiden(-1))))]
    });
    // ADR load loaded 20 hours ago.
    long g15 = Yuk("korfez", "kocaeli", "Dilovası", "mersin", "Akdeniz", Simdiden(-20), Ea(("alici_unvan", "Mersin Liman Kimya Antreposu"), ("yuk_cinsi", "Kimyasal (IBC tank)"), ("hs_kodu", "2815"), ("ambalaj_tipi", "ibc"), ("agirlik_kg", (object)22000), ("hacim_m3", (object)24), ("adr", (object)1), ("un_no", "1824"), ("adr_sinifi", "8"), ("ambalaj_grubu", "ii")));
    // Running ADR trip with two card fuel entries set to 19 and 12 hours ago; the first passes
    // km_sayac as null. BosKm 450 is added to the distance.
    Sefer(new()
    {
      Arac = cekiler["a3"], Cikis = "kocaeli", Varis = "mersin", Bas = Simdiden(-20.5), BosKm = 450, Yukler = [g15], Durum = "yolda", Avans = 5000m,
      Masraf = [
        Ea(("masraf_turu", "yakit"), ("litre", 180), ("km_sayac", null), ("tutar_kdv_dahil", 10080), ("odeme_sekli", "yakit_karti"), ("islem_zamani", Simdiden(-19))),
        Ea(("masraf_turu", "yakit"), ("litre", 160), ("tutar_kdv_dahil", 8990), ("odeme_sekli", "yakit_karti"), ("islem_zamani", Simdiden(-12))),
        Otoyol(1980m),
      ]
    });
    // ek passes alici_vkn and hs_kodu as null after Yuk's generated values, so this load has no
    // receiver tax number or HS code.
    long g16 = Yuk("inegol", "bursa", "İnegöl", "eskisehir", "Odunpazarı", Simdiden(-8), Ea(("alici_unvan", "Eskişehir Mobilya Evi"), ("alici_vkn", null), ("hs_kodu", null), ("yuk_cinsi", "Mobilya"), ("ambalaj_tipi", "adet"), ("agirlik_kg", (object)3900), ("hacim_m3", (object)26), ("navlun_tutari", (object)9500)));
    // Running trip with no UETDS reference and a meal expense awaiting approval from the driver
    // screen.
    Sefer(new() { Arac = cekiler["a5"], Cikis = "bursa", Varis = "eskisehir", Bas = Simdiden(-8.5), BosKm = 0, Yukler = [g16], Durum = "yolda", Ref = false, Masraf = [Yemek(260m).Birlestir(Ea(("onay_durumu", "bekliyor"), ("kaynak", "sofor_ekrani")))] });

    // Planlananlar
    long g17 = Yuk("uludag", "bursa", "Nilüfer", "balikesir", "Altıeylül", Dt(1, "09:00"), Ea(("alici_unvan", "Balıkesir Tekstil Mağazası"), ("yuk_cinsi", "Tekstil ürünü (koli)"), ("hs_kodu", "6109"), ("ambalaj_tipi", "koli"), ("agirlik_kg", (object)1100), ("hacim_m3", (object)10), ("navlun_tutari", (object)4800)));
    // Planned trips stop right after the loads are linked: no events, expenses or cash rows.
    Sefer(new() { Arac = cekiler["a6"], Cikis = "bursa", Varis = "balikesir", Bas = Dt(1, "08:30"), Yukler = [g17], Durum = "planlandi" });
    long g19 = Yuk("ofis", "bursa", "Nilüfer", "ankara", "Yenimahalle", Dt(1, "07:00"), Ea(("alici_unvan", "Başkent Ofis Market Merkez Depo"), ("yuk_cinsi", "Kâğıt / kırtasiye"), ("hs_kodu", "4802"), ("agirlik_kg", (object)12000), ("hacim_m3", (object)55), ("palet_adedi", (object)24)));
    // Planned subcontractor trip; Not is saved as guzergah_notu.
    Sefer(new() { Arac = cekiler["a7"], Cikis = "bursa", Varis = "ankara", Bas = Dt(1, "06:00"), Yukler = [g19], Durum = "planlandi", TaseronNavlun = 13500m, Not = "Taşeron araç — Öztürk Nakliyat" });
    long g20 = Yuk("marmara", "bursa", "Osmangazi", "izmir", "Çiğli", Dt(2, "10:00"), Ea(("alici_unvan", "İzmir Beyaz Eşya Bayii"), ("yuk_cinsi", "Beyaz eşya"), ("hs_kodu", "8418"), ("agirlik_kg", (object)9000), ("hacim_m3", (object)50), ("palet_adedi", (object)16), ("navlun_tutari", (object)17500)));
    // As iptal, Sefer links the load and sets kapanis_notu to this Not.
    Sefer(new() { Arac = cekiler["a4"], Cikis = "bursa", Varis = "izmir", Bas = Dt(2, "09:00"), Yukler = [g20], Durum = "iptal", Not = "Araç Ankara dönüşünde gecikecek; yük yeniden planlanacak." });

    // ======================================================== Havuz yükler (talepler) — DEMO: planlanmış seferler olmadan
    Yuk("selcuk", "konya", "Selçuklu", "izmir", "Bornova", Dt(1, "08:00"), Ea(("alici_unvan", "Ege Unlu Mamuller San. A.Ş."), ("yuk_cinsi", "Un (çuval)"), ("hs_kodu", "1101"), ("ambalaj_tipi", "cuval"), ("agirlik_kg", (object)24000), ("hacim_m3", (object)38), ("palet_adedi", (object)24)));
    // Pool loads are saved through Yuk but never given a sefer_id.
    Yuk("marmara", "bursa", "Osmangazi", "ankara", "Sincan", Dt(2, "07:30"), Ea(("alici_unvan", "Marmara Beyaz Eşya Ankara Bölge Deposu"), ("yuk_cinsi", "Beyaz eşya"), ("hs_kodu", "8418"), ("agirlik_kg", (object)9800), ("hacim_m3", (object)58), ("palet_adedi", (object)18), ("parsiyel", (object)1)));
    Yuk("korfez", "kocaeli", "Dilovası", "ankara", "Sincan", Dt(2, "06:00"), Ea(("alici_unvan", "Sincan OSB Boya San. A.Ş."), ("yuk_cinsi", "Kimyasal (IBC tank)"), ("hs_kodu", "2806"), ("ambalaj_tipi", "ibc"), ("agirlik_kg", (object)16000), ("hacim_m3", (object)18), ("adr", (object)1), ("un_no", "1789"), ("adr_sinifi", "8"), ("ambalaj_grubu", "ii"), ("navlun_tutari", (object)28000)));
    Yuk("ege", "izmir", "Kemalpaşa", "istanbul", "Bayrampaşa", Dt(3, "05:00"), Ea(("alici_unvan", "İstanbul Hal Soğuk Hava Deposu"), ("yuk_cinsi", "Yaş meyve sebze"), ("hs_kodu", "0808"), ("agirlik_kg", (object)18000), ("hacim_m3", (object)66), ("palet_adedi", (object)26), ("gerekli_kasa_tipi", "frigo")));
    // Pool load with a loading time 3.5 hours after the captured now.
    Yuk("uludag", "istanbul", "Esenyurt", "bursa", "Nilüfer", Simdiden(3.5), Ea(("alici_unvan", "Uludağ Tekstil Nilüfer Fabrika"), ("yuk_cinsi", "İplik bobin"), ("hs_kodu", "5205"), ("agirlik_kg", (object)12000), ("hacim_m3", (object)60), ("palet_adedi", (object)24), ("notlar", "Bağcılar teslimatı sonrası dönüş yükü olarak değerlendirilebilir.")));
    Yuk("ege", "mersin", "Tarsus", "bursa", "Gürsu", Dt(2, "06:00"), Ea(("alici_unvan", "Bursa Hal Soğuk Hava Deposu"), ("yuk_cinsi", "Narenciye (kasa)"), ("hs_kodu", "0805"), ("agirlik_kg", (object)20000), ("hacim_m3", (object)72), ("palet_adedi", (object)26), ("gerekli_kasa_tipi", "frigo"), ("navlun_tutari", (object)30000)));
    Yuk("gemlik", "bursa", "Gemlik", "kocaeli", "Gebze", Dt(1, "07:00"), Ea(("alici_unvan", "Gebze İnşaat Malzemeleri"), ("yuk_cinsi", "Yapı malzemesi"), ("hs_kodu", "2517"), ("ambalaj_tipi", "dokme"), ("agirlik_kg", (object)25000), ("hacim_m3", (object)18), ("gerekli_kasa_tipi", "damper"), ("navlun_tutari", (object)14500)));
    // Cancelled order saved directly, not through Yuk, so it has no sender title, tax numbers,
    // addresses or irsaliye number.
    Kaydet("yuk", new Kayit
    {
      ["cari_id"] = cari["ofis"], ["yukleme_il"] = "bursa", ["yukleme_ilce"] = "Nilüfer", ["bosaltma_il"] = "ankara", ["bosaltma_ilce"] = "Çankaya",
      ["yukleme_zamani"] = Dt(-6, "09:00"), ["yuk_cinsi"] = "Kâğıt / kırtasiye", ["agirlik_kg"] = 3000, ["durum"] = "iptal", ["notlar"] = "Müşteri siparişi iptal etti."
    });

    // ---------- küçük yardımcılar ----------
    Kayit Otoyol(decimal tutar) => new() { ["masraf_turu"] = "otoyol_kopru", ["tutar_kdv_dahil"] = tutar, ["odeme_sekli"] = "hgs", ["kaynak"] = "hgs_ekstre" };
    // Meal and lodging entry at 10 percent VAT paid in cash by the driver, with a random
    // four-digit receipt number.
    Kayit Yemek(decimal tutar) => new() { ["masraf_turu"] = "yemek_konaklama", ["tutar_kdv_dahil"] = tutar, ["kdv_orani"] = 10, ["odeme_sekli"] = "sofor_nakit", ["fis_no"] = Demo.Sayi(1000, 9999).ToString(Inv) };
    // Both helpers call app.Kaydet with the quiet option: Kaydet passes a null id, Guncelle the
    // existing one. The optional list carries invoice lines and is used only by Fatura.
    long Kaydet(string v, Kayit d, List<Kayit>? kal = null) => app.Kaydet(v, d, null, kal, sessiz);
    void Guncelle(string v, long id, Kayit d) => app.Kaydet(v, d, id, null, sessiz);
    // Date text for a day offset from Saat.Bugun, e.g. Tarih(-365) is the date a year back in
    // yyyy-MM-dd.
    static string Tarih(long gun) => Saat.Bugun.AddDays(gun).ToString("yyyy-MM-dd", Inv);
    // Adds the HH:mm time to Saat.Bugun, then gun × 86400 seconds passed through Ys.Yuvarla and
    // cast to long. Dt(-3, "07:00") is three days before today at 07:00; a time not in hh:mm form
    // makes ParseExact throw.
    static string Dt(double gun, string saat = "08:00") => Ys.ZamanMetin(Saat.Bugun.Add(TimeSpan.ParseExact(saat, @"hh\:mm", Inv)).AddSeconds((long)Ys.Yuvarla(gun * 86400.0, 0)));
    // Offset in hours from the captured simdi; Math.Floor rounds fractional seconds toward
    // negative infinity. Simdiden(-3.5) moves back 12600 seconds.
    string Simdiden(double saat) => Ys.ZamanMetin(simdi.AddSeconds((long)Math.Floor(saat * 3600)));
    // Parses z with Cevir.Tarih and adds seconds; Yuk uses it for the planned delivery one day
    // (86400 s) after loading.
    static string Ekle(string z, long saniye) => Ys.ZamanMetin(Cevir.Tarih(z).Value.AddSeconds(saniye));
    // Start date is bas days from today when given; otherwise one year before the expiry; with
    // neither it is null. An empty kurum is stored as null. Every document is active, reminds 30
    // days ahead and uses sefer_engeli "otomatik".
    void Evrak(string ait, long? aracId, long? soforId, string tur, long? bitis, string? no = null, decimal? tutar = null, long? bas = null, string kurum = "") => Kaydet("evrak", new Kayit
    {
      ["ait_oldugu"] = ait, ["arac_id"] = aracId, ["sofor_id"] = soforId, ["evrak_turu"] = tur, ["belge_no"] = no, ["kurum"] = kurum.Length > 0 ? kurum : null,
      ["baslangic_tarihi"] = bas != null ? Tarih(bas.Value) : bitis != null ? Tarih(bitis.Value - 365) : null, ["bitis_tarihi"] = bitis != null ? Tarih(bitis.Value) : null, ["tutar"] = tutar,
      ["aktif"] = 1, ["hatirlat_gun"] = 30, ["sefer_engeli"] = "otomatik"
    });
    // A null customer code gives a general tariff. VAT is 20, validity starts a year back and ends
    // 60 to 260 days ahead, and ek goes through Birlestir after these defaults.
    void Tarife(string? c, string il1, string il2, string tip, decimal fiyat, Kayit? ek = null) => Kaydet("navlun_tarife", new Kayit
    {
      ["cari_id"] = c != null ? cari[c] : null, ["cikis_il"] = il1, ["varis_il"] = il2, ["fiyat_tipi"] = tip, ["birim_fiyat"] = fiyat, ["kdv_orani"] = 20,
      ["gecerlilik_baslangic"] = Tarih(-365), ["gecerlilik_bitis"] = Tarih(Demo.Sayi(60, 260)), ["aktif"] = 1
    }.Birlestir(ek));
    // c must be one of the eight customer codes, because cari, unvanlar and vkn are all indexed
    // with it and a missing key throws. siparis_tarihi is the first ten characters of zaman,
    // ambalaj_tipi defaults to palet, and ek goes through Birlestir last.
    long Yuk(string c, string il1, string ilce1, string il2, string ilce2, string zaman, Kayit ek) => Kaydet("yuk", new Kayit
    {
      ["cari_id"] = cari[c], ["siparis_tarihi"] = zaman[..10], ["gonderici_unvan"] = unvanlar[c], ["gonderici_vkn"] = vkn[c], ["alici_vkn"] = Demo.Vkn(), ["alici_telefon"] = Demo.Telefon(),
      ["yukleme_il"] = il1, ["yukleme_ilce"] = ilce1, ["yukleme_adresi"] = Demo.Sec(new[] { "OSB", "Sanayi Sitesi", "Lojistik Merkezi" }) + " " + Demo.Sayi(1, 30) + ". Cad. No:" + Demo.Sayi(1, 90),
      ["yukleme_zamani"] = zaman, ["bosaltma_il"] = il2, ["bosaltma_ilce"] = ilce2, ["bosaltma_adresi"] = Demo.Sec(new[] { "Depo", "Dağıtım Merkezi", "Fabrika", "Antrepo" }) + " · " + Demo.Sec(new[] { "Atatürk", "Cumhuriyet", "Sanayi", "İstiklal" }) + " Cad. No:" + Demo.Sayi(1, 120),
      ["teslim_plan_zamani"] = Ekle(zaman, 86400), ["ambalaj_tipi"] = "palet", ["irsaliye_no"] = "E" + Demo.Sayi(2026000, 2026999) + Demo.Sayi(100, 999)
    }.Birlestir(ek));
    // Builds invoice lines from the saved loads and saves the invoice with them as its line list.
    // gunOff is the invoice date as a day offset, and durum and ent go straight into the record.
    long Fatura(long[] yukIdler, long gunOff, string durum = "kesildi", string ent = "onaylandi")
    {
      // One navlun line per load, plus waiting and hamaliye lines only when those amounts are
      // above zero.
      List<Kayit> kalemler = [];
      // Overwritten by every load, so the invoice goes to the last load's customer; an empty array
      // leaves it at 0.
      long cariId = 0;
      foreach (long yid in yukIdler)
      {
        // Each load is read back from storage, so its saved fields such as navlun_tutari and
        // yuk_no are available.
        Kayit y = app.Bul("yuk", yid);
        // cari_id of the load just read; with several loads the last one wins.
        cariId = y.Tam("cari_id");
        // The freight line's price is the load's navlun_tutari as read back; quantity is 1 per
        // trip at 20 percent VAT.
        kalemler.Add(new Kayit { ["yuk_id"] = yid, ["kalem_turu"] = "navlun", ["aciklama"] = Ys.Guzergah(y, "yukleme_il", "bosaltma_il") + " navlun bedeli (" + y.Metin("yuk_no") + ", irsaliye " + y.Metin("irsaliye_no") + ")", ["miktar"] = 1, ["birim"] = "sefer", ["birim_fiyat"] = y.Ondalik("navlun_tutari"), ["kdv_orani"] = 20 });
        // The waiting fee line appears only when the saved load has a bekleme_ucreti above zero.
        if (y.Ondalik("bekleme_ucreti") > 0) kalemler.Add(new Kayit { ["yuk_id"] = yid, ["kalem_turu"] = "bekleme", ["aciklama"] = "Araç bekleme ücreti (" + y.Metin("yuk_no") + ")", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = y.Ondalik("bekleme_ucreti"), ["kdv_orani"] = 20 });
        // Only a load with ek_ucret above zero gets a hamaliye line; in this data that is s10 with
        // 1500.
        if (y.Ondalik("ek_ucret") > 0) kalemler.Add(new Kayit { ["yuk_id"] = yid, ["kalem_turu"] = "hamaliye", ["aciklama"] = "Hamaliye (" + y.Metin("yuk_no") + ")", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = y.Ondalik("ek_ucret"), ["kdv_orani"] = 20 });
      }
      // Only "kesildi" invoices get an e-invoice number and an ettn; drafts leave both null.
      bool kesildi = durum == "kesildi";
      // MD5 of "ys-ettn-" plus the incremented counter gives 32 lowercase hex characters, the same
      // for the same counter value on every run. The counter is incremented here even for drafts.
      string ettn = Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes("ys-ettn-" + ++faturaSira))).ToLowerInvariant();
      // efatura_no is "HTL", the current year and the counter padded to nine digits, e.g. counter
      // 1 ends in 000000001. The ettn is cut into 8-4-4-4-12 groups, with the 13th character
      // replaced by 4 and the 17th by a.
      return Kaydet("fatura", new Kayit
      {
        ["cari_id"] = cariId, ["fatura_tarihi"] = Tarih(gunOff), ["durum"] = durum, ["entegrator_durumu"] = ent, ["tevkifat"] = "otomatik",
        ["belge_tipi"] = "e_fatura", ["senaryo"] = "ticari", ["efatura_no"] = kesildi ? ("HTL" + Saat.Simdi.Year.ToString(Inv) + faturaSira.ToString(Inv).PadLeft(9, '0')) : null,
        ["ettn"] = kesildi ? ettn[..8] + "-" + ettn.Substring(8, 4) + "-4" + ettn.Substring(13, 3) + "-a" + ettn.Substring(17, 3) + "-" + ettn[20..] : null,
        ["aciklama"] = "Navlun faturası"
      }, kalemler);
    }
    // Writes one collection cash row for an invoice read back from storage. tutar defaults to the
    // invoice's odenecek_tutar; a cheque number and due date are added only when cekVade is given.
    long Tahsilat(long faturaId, long gunOff, decimal? tutar = null, string odeme = "havale_eft", long? cekVade = null)
    {
      // The invoice is read back for its cari_id, payable amount and fatura_no.
      Kayit f = app.Bul("fatura", faturaId);
      // The description is the saved invoice's fatura_no followed by "tahsilatı".
      return Kaydet("kasa_hareket", new Kayit
      {
        ["tarih"] = Tarih(gunOff), ["hareket_tipi"] = "tahsilat", ["hesap"] = "banka", ["cari_id"] = f.Tam("cari_id"), ["fatura_id"] = faturaId,
        ["tutar"] = tutar ?? f.Ondalik("odenecek_tutar"), ["odeme_araci"] = odeme, ["cek_no"] = cekVade != null ? Demo.Sayi(1000000, 9999999).ToString(Inv) : null,
        ["cek_senet_vade"] = cekVade != null ? Tarih(cekVade.Value) : null, ["aciklama"] = f.Metin("fatura_no") + " tahsilatı"
      });
    }
    // Turns name-value pairs into a Kayit; used for the ek arguments and for raw expense rows.
    static Kayit Ea(params (string Ad, object? Deger)[] ciftler)
    {
      Kayit kayit = new();
      // Pairs are written in the order given.
      foreach ((string ad, object? deger) in ciftler) kayit[ad] = deger;
      return kayit;
    }

    // Saves the trip as planlandi, links its loads, then simulates its later steps according to
    // p.Durum: planned and cancelled trips stop early, running trips get loading, UETDS, advance
    // and expenses, and finished trips also get fuel, waiting, deliveries, refund and, for
    // kapandi, the closing update.
    long Sefer(SeferAyar p)
    {
      // All event times are built from this start text.
      string bas = p.Bas;
      // Driver ids are saved as null, and the trip always starts as planlandi. planlanan_km is
      // p.Km, otherwise the table value for "cikis|varis" (bursa|ankara gives 385), otherwise
      // null. The key has a direction, so ankara|bursa finds nothing.
      Kayit d = new()
      {
        ["arac_id"] = p.Arac, ["sofor_id"] = null, ["ikinci_sofor_id"] = null, ["cikis_il"] = p.Cikis, ["varis_il"] = p.Varis,
        ["planlanan_baslangic"] = bas, ["bos_km"] = p.BosKm ?? 0, ["planlanan_km"] = p.Km ?? (kmTablo.TryGetValue(p.Cikis + "|" + p.Varis, out long tabloKm) ? tabloKm : (long?)null),
        ["taseron_navlun"] = p.TaseronNavlun, ["guzergah_notu"] = p.Not, ["durum"] = "planlandi"
      };
      // The trip row must exist before the loads can point to it through sefer_id.
      long sid = Kaydet("sefer", d);
      // Every load, whatever the trip's state, gets its sefer_id.
      foreach (long y in p.Yukler) Guncelle("yuk", y, new Kayit { ["sefer_id"] = sid });
      // Planned trips stop here.
      if (p.Durum == "planlandi") return sid;
      // Cancelled trips only get the durum and closing-note update, with a default note when Not
      // is null.
      if (p.Durum == "iptal") { Guncelle("sefer", sid, new Kayit { ["durum"] = "iptal", ["kapanis_notu"] = p.Not ?? "Müşteri talebiyle iptal" }); return sid; }
      // çıkış-varış mesafesiyle uyumlu km üretelim
      Kayit sefer = app.Bul("sefer", sid);
      // The vehicle is read back for the odometer and its target consumption.
      Kayit arac = app.Bul("arac", sefer.Tam("arac_id"));
      // The odometer at loading; both fuel and delivery odometers are this value plus the
      // simulated km.
      long km0 = arac.Tam("km_sayac");
      // A missing or zero planned distance falls back to 120 km.
      decimal plan = sefer.Ondalik("planlanan_km") != 0 ? sefer.Ondalik("planlanan_km") : 120;
      // Distance is plan × p.KmKat (or a random 1.00–1.08) through Ys.Yuvarla, plus the empty km.
      // For the first trip: 385 × 1.04 = 400.4, plus 385 empty km, about 785.
      long km = (long)Ys.Yuvarla(plan * (p.KmKat ?? Demo.Ondalik(1.0m, 1.08m, 2)), 0) + sefer.Tam("bos_km");
      // Loading is recorded 30 minutes after the planned start, and later events count from this
      // point.
      DateTime t1 = Cevir.Tarih(bas).Value.AddSeconds(1800);
      (string Ad, double Enlem, double Boylam, string Kod) cikisIl = Ys.Iller[p.Cikis], varisIl = Ys.Iller[p.Varis];
      // Loading event at the origin province's coordinates with up to ±0.04 degrees of jitter and
      // 5–25 m accuracy. Both provinces must be keys of Ys.Iller or the lookup throws.
      Kaydet("teslim_kaydi", new Kayit
      { ["sefer_id"] = sid, ["olay_turu"] = "yukleme", ["olay_zamani"] = Ys.ZamanMetin(t1), ["km_sayac"] = km0, ["enlem"] = (decimal)cikisIl.Enlem + Demo.Ondalik(-0.04m, 0.04m, 4), ["boylam"] = (decimal)cikisIl.Boylam + Demo.Ondalik(-0.04m, 0.04m, 4), ["konum_dogrulugu_m"] = Demo.Sayi(5, 25), ["kaynak"] = "sofor_ekrani", ["aciklama"] = "Yükleme tamamlandı, mühür takıldı." });
      // When Ref is set (the default), a random nine-digit UETDS reference is saved.
      if (p.Ref)
      {
        Guncelle("sefer", sid, new Kayit { ["uetds_ref"] = Demo.Sayi(100000000, 999999999).ToString(Inv) });
        // The notification time and late flag go straight through app.Db instead of app.Kaydet: 8
        // hours after loading when Gec is set, otherwise 25 minutes.
        app.Db.Guncelle("sefer", new Kayit { ["uetds_bildirim_zamani"] = Ys.ZamanMetin(t1.AddSeconds(p.Gec ? 28800 : 1500)), ["uetds_gec"] = p.Gec ? 1 : 0 }, sid);
      }
      // A non-zero advance becomes a cash row dated with the first ten characters of the start
      // text; its sofor_id comes from the saved trip, not from d, which set it to null.
      if (p.Avans is { } avans && avans != 0) Kaydet("kasa_hareket", new Kayit { ["tarih"] = bas.Substring(0, 10), ["hareket_tipi"] = "sofor_avans", ["hesap"] = "kasa", ["sofor_id"] = sefer.Tam("sofor_id"), ["sefer_id"] = sid, ["tutar"] = avans, ["odeme_araci"] = "nakit", ["aciklama"] = sefer.Metin("sefer_no") + " yol avansı" });
      // Without p.Sure the drive takes plan/55 hours but at least 3, e.g. 385 km → 7 hours and the
      // 120 km fallback → 3.
      double sure = p.Sure ?? Math.Max(3, (double)plan / 55);
      // Estimated arrival; expenses, fuel and deliveries are placed relative to it.
      DateTime t2 = t1.AddSeconds((long)(sure * 3600));
      // Read from the saved trip; d does not set calisma_sekli.
      bool taseron = sefer.Metin("calisma_sekli") == "taseron";
      // Each expense is stamped between 20 and 80 percent of the way from loading to arrival.
      // kdv_orani 20 and sofor_nakit are defaults that m overrides through Birlestir.
      foreach (Kayit m in p.Masraf)
        Kaydet("sefer_masraf", new Kayit { ["sefer_id"] = sid, ["islem_zamani"] = Ys.ZamanMetin(t1.AddSeconds((long)(Demo.Ondalik(0.2m, 0.8m, 2) * (decimal)(t2 - t1).TotalSeconds))), ["kdv_orani"] = 20, ["odeme_sekli"] = "sofor_nakit" }.Birlestir(m));
      // Only these two states get fuel, waiting, delivery, refund and closing steps.
      bool bitti = p.Durum is "tamamlandi" or "kapandi";
      // No fuel record when the saved trip reads as taseron.
      if (!taseron && bitti)
      {
        // Litres are km × target l/100 km ÷ 100 × p.TuketimKat (or random 0.95–1.1), passed
        // through Ys.Yuvarla with 1. E.g. 785 km at 34 l/100 km is 266.9 litres before the factor.
        decimal litre = Ys.Yuvarla((decimal)km * arac.Ondalik("hedef_tuketim_l100") / 100 * (p.TuketimKat ?? Demo.Ondalik(0.95m, 1.1m, 2)), 1);
        // Fuel is recorded 30 minutes before arrival with a full tank, at a random 53.5–57.5 per
        // litre; its odometer is the start reading plus the simulated km.
        Kaydet("sefer_masraf", new Kayit
        { ["sefer_id"] = sid, ["islem_zamani"] = Ys.ZamanMetin(t2.AddSeconds(-1800)), ["masraf_turu"] = "yakit", ["litre"] = litre, ["km_sayac"] = km0 + km, ["depo_doldu"] = 1, ["tutar_kdv_dahil"] = Ys.Yuvarla(litre * Demo.Ondalik(53.5m, 57.5m, 2), 2), ["kdv_orani"] = 20, ["odeme_sekli"] = "yakit_karti", ["fis_no"] = Demo.Sayi(100000, 999999).ToString(Inv), ["kaynak"] = "yakit_karti_ekstre" });
      }
      // Running trips stop here with a loading event, expenses and any advance, but no deliveries.
      if (!bitti) return sid;
      // Each waiting entry adds a start and an end event at the destination and pushes t2 forward,
      // so the deliveries fall after all waiting. g13's 30 hours move its delivery to 30 hours
      // after arrival.
      foreach ((long yid, double saat) in p.Bekleme)
      {
        // Waiting starts exactly at the current arrival time, at the destination's coordinates
        // without jitter.
        Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = sid, ["yuk_id"] = yid, ["olay_turu"] = "bekleme_basladi", ["olay_zamani"] = Ys.ZamanMetin(t2), ["enlem"] = (decimal)varisIl.Enlem, ["boylam"] = (decimal)varisIl.Boylam, ["kaynak"] = "sofor_ekrani", ["aciklama"] = "Alıcı depoda boşaltma rampası dolu." });
        // Ends saat hours later; the line after this one moves t2 to the same instant.
        Kaydet("teslim_kaydi", new Kayit { ["sefer_id"] = sid, ["yuk_id"] = yid, ["olay_turu"] = "bekleme_bitti", ["olay_zamani"] = Ys.ZamanMetin(t2.AddSeconds((long)(saat * 3600))), ["enlem"] = (decimal)varisIl.Enlem, ["boylam"] = (decimal)varisIl.Boylam, ["kaynak"] = "sofor_ekrani" });
        t2 = t2.AddSeconds((long)(saat * 3600));
      }
      // Deliveries are spaced: the first 30 minutes after t2, each next 45 minutes (2700 s) later,
      // e.g. the second of two loads is delivered 75 minutes after t2.
      for (int i = 0; i < p.Yukler.Length; i++)
      {
        long yid = p.Yukler[i];
        // Read back for its weight, which is the delivered quantity.
        Kayit y = app.Bul("yuk", yid);
        // True only for the load named in p.Hasar; it switches the event to kismi_teslim with 90
        // percent of the weight and a damage flag.
        bool parsiyel = p.Hasar == yid;
        Kaydet("teslim_kaydi", new Kayit
        {
          ["sefer_id"] = sid, ["yuk_id"] = yid, ["olay_turu"] = parsiyel ? "kismi_teslim" : "teslim", ["olay_zamani"] = Ys.ZamanMetin(t2.AddSeconds(1800 + i * 2700)),
          ["km_sayac"] = km0 + km, ["teslim_alan_ad"] = Demo.AdSoyad(), ["teslim_miktar"] = parsiyel ? y.Ondalik("agirlik_kg") * .9m : y.Ondalik("agirlik_kg"),
          ["eksik_hasar"] = parsiyel ? 1 : 0, ["aciklama"] = parsiyel ? "2 palet ambalajı ezik, tutanak tutuldu." : null, ["enlem"] = (decimal)varisIl.Enlem + Demo.Ondalik(-.005m, .005m, 4),
          ["boylam"] = (decimal)varisIl.Boylam + Demo.Ondalik(-.005m, .005m, 4), ["konum_dogrulugu_m"] = Demo.Sayi(4, 20), ["kaynak"] = "sofor_ekrani"
        });
      }
      // Refund of unused advance, dated one day after the final t2, including any waiting.
      if (p.Iade is { } iade && iade != 0) Kaydet("kasa_hareket", new Kayit { ["tarih"] = Ys.GunMetin(t2.AddSeconds(86400)), ["hareket_tipi"] = "sofor_iade", ["hesap"] = "kasa", ["sofor_id"] = sefer.Tam("sofor_id"), ["sefer_id"] = sid, ["tutar"] = iade, ["odeme_araci"] = "nakit", ["aciklama"] = "Kalan avans iadesi" });
      // Only kapandi gets the closing update; tamamlandi trips keep their durum.
      if (p.Durum == "kapandi") Guncelle("sefer", sid, new Kayit { ["durum"] = "kapandi", ["kapanis_notu"] = p.Kapanis ?? "Masraflar kontrol edildi, sefer kapatıldı." });
      return sid;
    }
  }

  /// <summary>
  /// Per-trip settings passed to Sefer through object initialisers; any value left out falls back
  /// to the defaults below.
  /// </summary>
  sealed class SeferAyar
  {
    /// <summary>
    /// Durum decides how far Sefer goes and defaults to planlandi. Cikis and Varis must be province
    /// keys known to Ys.Iller for any trip that gets past the planned and cancelled steps.
    /// </summary>
    public string Cikis = "", Varis = "", Bas = "", Durum = "planlandi";
    /// <summary>
    /// Id of the vehicle saved as arac_id; its odometer and consumption are read back.
    /// </summary>
    public long Arac;
    /// <summary>
    /// Load ids to link and, for finished trips, deliver in order.
    /// </summary>
    public long[] Yukler = [];
    /// <summary>
    /// Defaults to true, so every trip gets a UETDS reference unless set to false.
    /// </summary>
    public bool Ref = true;
    /// <summary>
    /// Expense records; each is merged over Sefer's defaults and timed between loading and arrival.
    /// </summary>
    public List<Kayit> Masraf = [];
    /// <summary>
    /// Pairs of load id and waiting hours, used only for finished trips.
    /// </summary>
    public List<(long Yuk, double Saat)> Bekleme = [];
    /// <summary>
    /// Overrides the km table; when null the table lookup is used.
    /// </summary>
    public long? Km { get; init; }
    /// <summary>
    /// BosKm null is stored as 0. Hasar is the id of the load delivered partially and damaged.
    /// </summary>
    public long? BosKm, Hasar;
    /// <summary>
    /// Replaces the random 1.00–1.08 distance factor when set.
    /// </summary>
    public decimal? KmKat { get; init; }
    /// <summary>
    /// Saved on the trip as taseron_navlun.
    /// </summary>
    public decimal? TaseronNavlun;
    /// <summary>
    /// Saved as guzergah_notu and, for cancelled trips, also as the closing note.
    /// </summary>
    public string? Not;
    /// <summary>
    /// Moves the UETDS notification to 8 hours after loading and sets uetds_gec.
    /// </summary>
    public bool Gec;
    /// <summary>
    /// Avans and Iade create cash rows only when non-zero. TuketimKat replaces the random fuel
    /// factor.
    /// </summary>
    public decimal? Avans, Iade, TuketimKat;
    /// <summary>
    /// Drive hours; when null Sefer uses plan/55 with a 3-hour minimum.
    /// </summary>
    public double? Sure;
    /// <summary>
    /// Closing note for kapandi trips; a default text is used when null.
    /// </summary>
    public string? Kapanis;
  }
}
