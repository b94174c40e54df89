/*
 * Applies record rules for vehicles, documents, freight tariffs, loads, trips, trip events,
 * expenses, invoices and cash movements. Each ...Once method receives the incoming record and the
 * stored row as eski (null for a new record), fills in defaults and throws Hata to reject the
 * change; the ...Sonra and ...SilOnce methods update related rows through app.Db. SeferOnce
 * accepts a hand-set trip status only for cancel or close. SeferYenile, which the load, event and
 * expense hooks call, rebuilds a trip's status, load states, start and end data, drive estimate,
 * U-ETDS state and profit from its events, loads and expenses. Invoice and cash changes end in
 * CariFaturaYenile, which rewrites each invoice's stored remaining amount.
 */
using System.Globalization;
using CY.Veri;

namespace YukSeferPro;

// Kayıt kuralları: araç, evrak, navlun tarifesi, yük, sefer (durum, kâr, U-ETDS), olay, masraf, fatura ve kasa.
public static partial class Ys
{
    /// <summary>
    /// One missing U-ETDS item: UetdsEksikler sets Varlik to "sefer", "sofor" or "yuk" and Id to
    /// that row's id. SeferYenile keeps a trip at eksik_bilgi while this list is non-empty.
    /// </summary>
    public sealed record UetdsEksik(string Varlik, long? Id, string Mesaj);

    /// <summary>
    /// Surus divides planned km by this value to get driving hours, so 700 km gives 10 hours before
    /// any breaks are added.
    /// </summary>
    const double OrtalamaHiz = 70; // km/sa
    /// <summary>
    /// Document types that block a trip in EvrakEngelleri when the document's sefer_engeli is
    /// neither "evet" nor "hayir" (for example the "otomatik" default set by EvrakOnce).
    /// </summary>
    static readonly string[] EngelEvraklari = ["arac_muayene", "trafik_sigortasi", "takograf_muayene", "tasit_karti", "ehliyet", "src", "psikoteknik", "surucu_karti", "yetki_belgesi"];
    /// <summary>
    /// Added to the blocking types only when EvrakEngelleri is called with adr true, which means
    /// the trip carries at least one ADR load.
    /// </summary>
    static readonly string[] AdrEvraklari = ["adr_uygunluk", "adr_sertifikasi", "tmfb"];
    /// <summary>
    /// On update, YukOnce looks up the tariff and freight again only when one of these fields
    /// changed. A new load is always priced.
    /// </summary>
    static readonly string[] NavlunAlanlari = ["cari_id", "yukleme_il", "bosaltma_il", "agirlik_kg", "hacim_m3", "palet_adedi", "gerekli_kasa_tipi", "yukleme_zamani"];
    /// <summary>
    /// On a trip already reported to U-ETDS, a change to any of these load fields makes YukSonra
    /// set the trip to guncelleme_gerekli.
    /// </summary>
    static readonly string[] UetdsYukAlanlari = ["gonderici_unvan", "gonderici_vkn", "alici_unvan", "alici_vkn", "yukleme_il", "yukleme_ilce", "bosaltma_il", "bosaltma_ilce", "yuk_cinsi", "hs_kodu", "agirlik_kg", "un_no", "adr"];
    /// <summary>
    /// Fields frozen on a closed or cancelled trip. Other fields, such as uetds_ref, can still be
    /// saved, so UetdsBildirim can still record a report or a cancellation reference afterwards.
    /// </summary>
    static readonly string[] KapaliSeferAlanlari = ["arac_id", "dorse_id", "sofor_id", "ikinci_sofor_id", "cikis_il", "varis_il", "planlanan_baslangic", "planlanan_km", "bos_km", "taseron_navlun", "bitis_km", "durum"];
    /// <summary>
    /// Fields copied from the Surus result into the trip by SeferOnce and SeferYenile. Surus
    /// returns all three, with null values when it cannot estimate, so stale values are cleared.
    /// </summary>
    static readonly string[] SurusAlanlari = ["tahmini_surus_saat", "tahmini_varis", "surus_uyarisi"];

    // ---------------- yardımcılar ----------------

    static bool Ayni(object? a, object? b)
    {
        // Matching texts are equal. Otherwise both must parse as decimals with the Degismez
        // provider and hold the same value, so "10" and "10.00" match but "10" and "abc" do not.
        string x = Metin(a), y = Metin(b);
        return x == y || decimal.TryParse(x, NumberStyles.Float, Degismez, out var m) && decimal.TryParse(y, NumberStyles.Float, Degismez, out var n) && m == n;
    }

    // Güncellemede saklı değerden farklı; eklemede dolu.
    static bool Degisti(Kayit k, Kayit? eski, params string[] alanlar) => alanlar.Any(a => eski == null ? !k.Bos(a) : !Ayni(k[a], eski[a]));

    /// <summary>
    /// Any positive integer result counts as true. Callers pass COUNT(*) queries; SeferSilOnce
    /// passes the sum of three counts.
    /// </summary>
    static bool VarMi(Uygulama app, string sql, params object?[] p) => app.Db.DegerTam(sql, p) > 0;

    /// <summary>
    /// Decides whether a province value is normalized and whether distance and U-ETDS place checks
    /// accept it.
    /// </summary>
    static bool IlBilinir(object? il) => Iller.ContainsKey(IlAnahtar(il));

    // Adıyla yazılan bilinen il, her okuyan bulsun diye Iller anahtarıyla saklanır ("İstanbul" → "istanbul").
    static void IlAnahtarla(Kayit k, params string[] alanlar)
    {
        // Only values that resolve to a key in Iller are rewritten; unknown or free-text provinces
        // are stored exactly as typed.
        foreach (var a in alanlar.Where(a => IlBilinir(k[a]))) k[a] = IlAnahtar(k[a]);
    }

    /// <summary>
    /// Zero and negative values both fall back, so a stored 0 means "use the default": Pozitif(0,
    /// 30) is 30 and Pozitif(45, 30) is 45.
    /// </summary>
    static decimal Pozitif(decimal deger, decimal yedek) => deger > 0 ? deger : yedek;

    /// <summary>
    /// Prefixes the message with the record's own value in alan (for example its yuk_no or plaka).
    /// Callers throw the returned Hata.
    /// </summary>
    static Hata Red(Kayit k, string alan, string mesaj) => new(k.Metin(alan) + ": " + mesaj);

    // Yıllık sıra numarası: SF-2026-00001.
    static string YeniNo(Uygulama app, string tablo, string alan, string onek, int hane = 5)
    {
        // The prefix holds the current year, so the LIKE filter below only sees this year's
        // numbers and the sequence restarts at the first number of each year.
        var bas = onek + "-" + Simdi.Year.ToString(Degismez) + "-";
        // SUBSTR starts just after the prefix: with "SF" the prefix is 8 characters long, so it
        // reads from position 9. The remaining digits are cast to an integer, and the highest one
        // is taken.
        var son = app.Db.DegerTam($"SELECT MAX(CAST(SUBSTR(`{alan}`, ?) AS INTEGER)) FROM `{tablo}` WHERE `{alan}` LIKE ?", bas.Length + 1, bas + "%");
        // With a highest value of 41 and the default five digits, the next number is the prefix
        // followed by 00042.
        return bas + (son + 1).ToString(new string('0', hane), Degismez);
    }

    /// <summary>
    /// Cancelled loads are left out, so capacity, profit, drive warnings and U-ETDS checks only see
    /// loads that are still carried. Ordering by id keeps a stable order.
    /// </summary>
    static List<Kayit> SeferYukleri(Uygulama app, long seferId) =>
        app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' ORDER BY `id`", seferId);

    static decimal KdvHaric(Kayit m)
    {
        // tutar_kdv_dahil already includes VAT at kdv_orani percent.
        decimal tutar = m.Ondalik("tutar_kdv_dahil"), oran = m.Ondalik("kdv_orani");
        // The VAT share is tutar × oran / (100 + oran). For 120 at 20%, this gives 120 × 20 / 120
        // = 20, so the VAT-free amount is 100.
        return tutar - Yuvarla(tutar * oran / (100 + oran));
    }

    // ---------------- Araç ----------------

    public static void AracOnce(Kayit a, Kayit? eski, Uygulama app)
    {
        // The vehicle's last province is stored as an Iller key, so later distance lookups from it
        // (bos_km in SeferOnce) can find it.
        IlAnahtarla(a, "son_konum_il");
        // sinif is always derived from arac_tipi and overwrites any input. Trailers (dorse) have
        // no odometer and no per-km fixed cost.
        bool dorse = a.Metin("arac_tipi") == "dorse";
        a["sinif"] = dorse ? "dorse" : "motorlu";
        // A tractor (cekici) with no body type gets "kasasiz". SeferUygunluk rejects loads for a
        // carrier with this type, so a tractor cannot carry loads without a trailer.
        if (a.Bos("kasa_tipi") && a.Metin("arac_tipi") == "cekici") a["kasa_tipi"] = "kasasiz";
        if (a.Bos("durum")) a["durum"] = "musait";
        if (a.Bos("sahiplik")) a["sahiplik"] = "ozmal";
        // The subcontractor account is cleared unless ownership is taseron. SeferOnce copies this
        // column into trips as taseron_cari_id.
        if (a.Metin("sahiplik") != "taseron") a["taseron_cari_id"] = null;
        decimal gider = a.Ondalik("yillik_sabit_gider"), hedef = a.Ondalik("yillik_hedef_km");
        // Cost per km is the yearly fixed cost divided by the yearly target km: 300000 / 150000
        // gives 2. It stays null for trailers or when either value is zero or missing.
        a["km_basi_sabit_maliyet"] = !dorse && gider > 0 && hedef > 0 ? Yuvarla(gider / hedef, 4) : null;
    }

    // Bakımda/pasif değilse: yoldaki seferi (çekici ya da dorse olarak) varsa seferde, yoksa müsait.
    static void AracDurumYenile(Uygulama app, long aracId)
    {
        // An id of 0 stands for an empty column and is skipped without a lookup, so callers can
        // pass the trip's dorse_id even when no trailer is attached.
        var a = aracId == 0 ? null : app.Bul("arac", aracId);
        // Vehicles under maintenance (bakimda) or passive keep that status; only the
        // musait/seferde pair is derived here.
        if (a == null || a.Metin("durum") is "bakimda" or "pasif") return;
        // A trip on the road (yolda) counts whether the vehicle is its tractor or its trailer.
        var durum = VarMi(app, "SELECT COUNT(*) FROM `sefer` WHERE `durum` = 'yolda' AND (`arac_id` = ? OR `dorse_id` = ?)", aracId, aracId) ? "seferde" : "musait";
        // The vehicle is written only when its status actually changes.
        if (a.Metin("durum") != durum) app.Db.Guncelle("arac", new Kayit { ["durum"] = durum }, aracId);
    }

    // Biten sefer: km sayacı geri gitmez; son konum ve müsait zamanı yalnız araçtaki son bitişten yeni seferden gelir.
    static void AracBitis(Uygulama app, Kayit s)
    {
        // Both the tractor and the trailer are updated. Ids of 0 are filtered out below.
        var bitis = Zaman(s["bitis_zamani"]);
        foreach (var id in new[] { s.Tam("arac_id"), s.Tam("dorse_id") }.Where(x => x != 0))
        {
            if (app.Bul("arac", id) is not { } a) continue;
            var deg = new Kayit();
            // The odometer only moves forward and only on motorized vehicles. A trip whose end km
            // is lower than the stored counter leaves it unchanged.
            if (a.Metin("sinif") != "dorse" && s["bitis_km"] != null && s.Tam("bitis_km") > a.Tam("km_sayac")) deg["km_sayac"] = s.Tam("bitis_km");
            // Location and availability move only when the vehicle has no musait_zaman yet or this
            // trip ends at or after it. Recomputing an older trip therefore cannot move the
            // vehicle back in time or place.
            if (bitis is { } b && (Zaman(a["musait_zaman"]) is not { } mz || b >= mz))
            {
                deg["son_konum_il"] = s["varis_il"];
                deg["musait_zaman"] = ZamanMetin(b);
            }
            // Nothing is written when neither change applies.
            if (deg.Any()) app.Db.Guncelle("arac", deg, id);
        }
    }

    // ---------------- Evrak ----------------

    public static void EvrakOnce(Kayit e, Kayit? eski, Uygulama app)
    {
        var ait = e.Metin("ait_oldugu");
        // Owner columns that do not match ait_oldugu are cleared. Firm documents end up with both
        // ids empty, and EvrakEngelleri and EvrakSonra group and match on those empty ids.
        if (ait != "arac") e["arac_id"] = null;
        if (ait != "sofor") e["sofor_id"] = null;
        // An empty aktif field means active. The SQL elsewhere treats it the same way through
        // COALESCE(aktif, 1).
        if (e["aktif"] == null) e["aktif"] = 1;
        // A reminder window of zero or less falls back to 30 days. EvrakDurum applies the same
        // default through Pozitif.
        if (e.Tam("hatirlat_gun") <= 0) e["hatirlat_gun"] = 30;
        if (e.Bos("sefer_engeli")) e["sefer_engeli"] = "otomatik";
    }

    // Yenileme: aynı sahibin aynı türdeki, en geç bununla biten diğer etkin evrakı pasife alınır.
    public static void EvrakSonra(Kayit e, Kayit? eski, Uygulama app)
    {
        var bit = Gun(e["bitis_tarihi"]);
        // Inactive documents and documents without an end date never retire others.
        if (!Evet(e["aktif"]) || bit.Length == 0) return;
        // The same owner is matched through COALESCE(..., 0) on both ids, so firm documents (both
        // ids empty) only match other firm documents of the same type.
        foreach (var o in app.Db.Satirlar("SELECT * FROM `evrak` WHERE `id` <> ? AND `evrak_turu` = ? AND `ait_oldugu` = ? AND COALESCE(`arac_id`, 0) = ? AND COALESCE(`sofor_id`, 0) = ? AND COALESCE(`aktif`, 1) <> 0",
                     e.Id, e.Metin("evrak_turu"), e.Metin("ait_oldugu"), e.Tam("arac_id"), e.Tam("sofor_id")))
        {
            // Day strings are compared ordinally. Older or same-day documents are deactivated,
            // while a document ending later than this one stays active, so entering an old expired
            // document does not retire the current one.
            if (string.CompareOrdinal(Gun(o["bitis_tarihi"]), bit) <= 0) app.Db.Guncelle("evrak", new Kayit { ["aktif"] = 0 }, o.Id);
        }
    }

    /// <summary>
    /// Whole days from today to the end date: the day after expiry gives -1. Returns null when the
    /// end date is empty or unreadable.
    /// </summary>
    public static int? EvrakKalan(Kayit evrak) => Zaman(evrak["bitis_tarihi"]) is { } b ? (b.Date - Saat.Bugun).Days : null;

    public static string EvrakDurum(Kayit evrak)
    {
        // Only an explicit non-true aktif value means passive; an empty value counts as active.
        if (evrak["aktif"] != null && !Evet(evrak["aktif"])) return "pasif";
        if (EvrakKalan(evrak) is not { } kalan) return "gecerli";
        // With hatirlat_gun 30, a document with 10 days left is yaklasiyor, one with -1 is
        // suresi_gecti, and one with 45 is gecerli.
        return kalan < 0 ? "suresi_gecti" : kalan <= Pozitif(evrak.Tam("hatirlat_gun"), 30) ? "yaklasiyor" : "gecerli";
    }

    /// <summary>
    /// The column name is limited to arac_id or sofor_id before it goes into the SQL text; any
    /// other name returns 0 without a query.
    /// </summary>
    public static long EvrakUyariSayisi(Uygulama app, string kolon, long id) => kolon is "arac_id" or "sofor_id"
        ? app.Db.Satirlar($"SELECT * FROM `evrak` WHERE `{kolon}` = ? AND COALESCE(`aktif`, 1) <> 0", id).LongCount(e => EvrakDurum(e) is "suresi_gecti" or "yaklasiyor")
        : 0;

    // Sefer gününde süresi geçmiş engelleyici evrak (araç, dorse, şoförler, firma). Her sahip ve tür için en geç biten etkin evrak
    // esas alınır; bitişi boş ya da hiç girilmemiş evrak engellemez. ADR belgeleri yalnız ADR yükü taşıyan seferde aranır.
    static List<string> EvrakEngelleri(Uygulama app, Kayit s, bool adr)
    {
        // The trip day is compared against each document's end day as ordinal strings.
        var gun = SeferGunu(s);
        // Empty trailer or driver ids become 0 in the IN list, so they add no rows. Firm-level
        // documents are always included.
        var satirlar = app.Db.Satirlar("SELECT * FROM `evrak` WHERE COALESCE(`aktif`, 1) <> 0 AND (`ait_oldugu` = 'firma' OR (`ait_oldugu` = 'arac' AND `arac_id` IN (?, ?)) OR (`ait_oldugu` = 'sofor' AND `sofor_id` IN (?, ?)))",
            s.Tam("arac_id"), s.Tam("dorse_id"), s.Tam("sofor_id"), s.Tam("ikinci_sofor_id"));
        var sonuc = new List<string>();
        // Documents are grouped by owner and type, so a renewed document and its predecessor count
        // as one.
        foreach (var grup in satirlar.GroupBy(e => (Ait: e.Metin("ait_oldugu"), Arac: e.Tam("arac_id"), Sofor: e.Tam("sofor_id"), Tur: e.Metin("evrak_turu"))))
        {
            // If any active document in a group has no end date, that group never blocks.
            if (grup.Any(e => e.Bos("bitis_tarihi"))) continue;
            // Day strings are compared ordinally, so the document with the latest end date is
            // chosen to speak for the group.
            var son = grup.MaxBy(e => Gun(e["bitis_tarihi"]), StringComparer.Ordinal)!;
            var (tur, bitis) = (grup.Key.Tur, Gun(son["bitis_tarihi"]));
            // A per-document sefer_engeli of "evet" or "hayir" overrides the type lists; any other
            // value uses EngelEvraklari, and AdrEvraklari when the trip carries ADR loads.
            bool engel = son.Metin("sefer_engeli") switch { "hayir" => false, "evet" => true, _ => EngelEvraklari.Contains(tur) || adr && AdrEvraklari.Contains(tur) };
            // A document ending on the trip day is still valid; only an end day strictly before
            // the trip day blocks.
            if (!engel || string.CompareOrdinal(bitis, gun) >= 0) continue;
            // The owner label falls back to null when the driver or vehicle row is gone; the
            // message is still added.
            var sahip = grup.Key.Ait == "firma" ? "Firma"
                : grup.Key.Ait == "sofor" ? app.Bul("sofor", grup.Key.Sofor)?.Metin("ad_soyad") : app.Bul("arac", grup.Key.Arac)?.Metin("plaka");
            sonuc.Add($"{sahip}: {EvrakTurleri.GetValueOrDefault(tur, tur)} süresi {Tr.TarihBicim(bitis)} tarihinde dolmuş (sefer günü {Tr.TarihBicim(gun)}).");
        }
        return sonuc;
    }

    /// <summary>
    /// The actual start is used if set, otherwise the planned start, otherwise today when neither
    /// yields a day.
    /// </summary>
    static string SeferGunu(Kayit s) => Gun(s.Bos("baslangic_zamani") ? s["planlanan_baslangic"] : s["baslangic_zamani"]) is { Length: > 0 } g ? g : GunMetin(Saat.Bugun);

    // ---------------- Navlun tarifesi ----------------

    public static void TarifeOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        IlAnahtarla(t, "cikis_il", "varis_il");
        // Distance is filled only when missing or not positive and MesafeKm finds a positive value
        // for the two provinces.
        if (t.Ondalik("mesafe_km") <= 0 && MesafeKm(t["cikis_il"], t["varis_il"]) is > 0 and var km) t["mesafe_km"] = km;
        if (t["aktif"] == null) t["aktif"] = 1;
        if (t.Bos("ad"))
        {
            // With no customer, or a customer row that is not found, the generated name starts
            // with "Genel".
            var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"))?.Metin("unvan");
            // The generated name joins customer, route and, when set, the body type's display name
            // (or the raw code if it has none), separated by " · ".
            t["ad"] = (cari ?? "Genel") + " · " + Guzergah(t) + (t.Bos("kasa_tipi") ? "" : " · " + KasaTipleri.GetValueOrDefault(t.Metin("kasa_tipi"), t.Metin("kasa_tipi")));
        }
    }

    // Motorine endeksli tarifede güncel motorine göre, 10 ₺'ye yuvarlanmış birim fiyat.
    public static decimal TarifeGuncelFiyat(Uygulama app, Kayit tarife)
    {
        decimal birim = tarife.Ondalik("birim_fiyat"), guncel = app.SektorAyarOndalik("guncel_motorin", 0), baz = tarife.Ondalik("baz_motorin_fiyati");
        // Prices that are not fuel-indexed, or that lack a current or base diesel price, are
        // returned unchanged.
        if (!Evet(tarife["yakit_endeksli"]) || guncel <= 0 || baz <= 0) return birim;
        // The fuel share of the price scales with the relative diesel change. Birim 1000, share
        // 30%, base 40 and current 44 give 1000 × (1 + 0.3 × 4 / 40) = 1030; this is divided by
        // 10, rounded and multiplied back. A falling diesel price can lower the price, but never
        // below 0.
        return Math.Max(0m, Yuvarla(birim * (1 + tarife.Ondalik("yakit_payi_yuzde") / 100m * (guncel - baz) / baz) / 10) * 10);
    }

    // Etkin, aynı güzergâh, müşteriye özel ya da genel, kasa şartı boş ya da aynı, yükleme günü geçerlilikte. Müşteriye özel
    // genelden, kasaya özel kasasızdan, sonra en yeni başlangıç önce gelir.
    static Kayit? TarifeBul(Uygulama app, Kayit y)
    {
        // Validity is checked on the load's loading day, or today when that day is empty.
        var gun = Gun(y["yukleme_zamani"]) is { Length: > 0 } g ? g : GunMetin(Saat.Bugun);
        // An empty validity start compares below any day, so it is always in effect. An empty end
        // means no end. Day strings are compared as text.
        return app.Db.Satir("SELECT * FROM `navlun_tarife` WHERE COALESCE(`aktif`, 1) <> 0 AND `cikis_il` = ? AND `varis_il` = ? AND (`cari_id` IS NULL OR `cari_id` = ?)" +
            " AND (COALESCE(`kasa_tipi`, '') = '' OR `kasa_tipi` = ?) AND COALESCE(`gecerlilik_baslangic`, '') <= ? AND (COALESCE(`gecerlilik_bitis`, '') = '' OR `gecerlilik_bitis` >= ?)" +
            " ORDER BY (`cari_id` IS NULL), (COALESCE(`kasa_tipi`, '') = ''), `gecerlilik_baslangic` DESC, `id` DESC LIMIT 1",
            y.Metin("yukleme_il"), y.Metin("bosaltma_il"), y.Tam("cari_id"), y.Metin("gerekli_kasa_tipi"), gun, gun);
    }

    static decimal Navlun(Uygulama app, Kayit t, Kayit y)
    {
        // Quantity follows the tariff's pricing unit. For ton_basi, 24000 kg gives 24 units.
        decimal miktar = t.Metin("fiyat_tipi") switch
        {
            "ton_basi" => y.Ondalik("agirlik_kg") / 1000,
            "palet_basi" => y.Ondalik("palet_adedi"),
            "m3_basi" => y.Ondalik("hacim_m3"),
            "km_basi" => Pozitif(t.Ondalik("mesafe_km"), MesafeKm(y["yukleme_il"], y["bosaltma_il"])),
            _ => 1,
        };
        // min_navlun is a floor: 24 tonnes at 100 per tonne with a minimum of 3000 yield 3000.
        return Yuvarla(Math.Max(t.Ondalik("min_navlun"), miktar * TarifeGuncelFiyat(app, t)));
    }

    // ---------------- Yük ----------------

    public static void YukOnce(Kayit y, Kayit? eski, Uygulama app)
    {
        IlAnahtarla(y, "yukleme_il", "bosaltma_il");
        // Numbers are assigned only on insert; an existing load keeps its number even if cleared.
        if (eski == null && y.Bos("yuk_no")) y["yuk_no"] = YeniNo(app, "yuk", "yuk_no", "YK");
        if (y.Bos("siparis_tarihi")) y["siparis_tarihi"] = GunMetin(Saat.Bugun);
        string ed = eski?.Metin("durum") ?? "";
        // A load is locked once its status is faturalandi or it carries a fatura_id, including a
        // draft invoice's id.
        bool kilitli = ed == "faturalandi" || eski?.Bos("fatura_id") == false;
        // Only money, customer, trip and status fields are frozen; other fields of a locked load
        // can still be edited.
        if (kilitli && Degisti(y, eski, "cari_id", "navlun_tutari", "ek_ucret", "bekleme_ucreti", "kdv_orani", "sefer_id", "durum"))
            throw Red(y, "yuk_no", "faturalanmış yük değiştirilemez; önce faturayı iptal edin.");

        long sid = y.Tam("sefer_id");
        // Cancelling is allowed for new loads and for loads still in bekliyor or planlandi. A
        // cancelled load is taken off its trip.
        if (y.Metin("durum") == "iptal" && ed != "iptal")
        {
            if (eski != null && ed is not ("bekliyor" or "planlandi")) throw Red(y, "yuk_no", "yüklenmiş ya da teslim edilmiş yük iptal edilemez.");
            y["sefer_id"] = null;
            sid = 0;
        }
        else if (eski == null)
        {
            // New loads get their status from trip assignment: with a trip, an empty or bekliyor
            // status becomes planlandi; without one, an empty status becomes bekliyor. Other given
            // statuses are kept.
            if (y.Bos("durum") || sid != 0 && y.Metin("durum") == "bekliyor") y["durum"] = sid != 0 ? "planlandi" : "bekliyor";
        }
        else if (Degisti(y, eski, "sefer_id"))
        {
            // A load can only change trips before it is loaded. Its status then follows whether it
            // still has a trip.
            if (ed is not ("bekliyor" or "planlandi")) throw Red(y, "yuk_no", app.Goster("yuk", "durum", ed) + " yük sefere atanamaz ya da seferden alınamaz.");
            y["durum"] = sid != 0 ? "planlandi" : "bekliyor";
        }

        // Tarifeden hesaplanan navlun ayrıca saklanır; elle girilen navlun korunur.
        if (!kilitli && (eski == null || Degisti(y, eski, NavlunAlanlari)))
        {
            var t = TarifeBul(app, y);
            // The stored freight counts as manual when it is non-zero and either the load is new,
            // the stored freight differed from the stored calculated one, or it is being changed
            // now. Stored 5000 with calculated 5000 gets overwritten; stored 5500 with calculated
            // 5000 is kept.
            bool elle = y.Ondalik("navlun_tutari") != 0 && (eski == null || !Ayni(eski["navlun_tutari"], eski["hesaplanan_navlun"]) || Degisti(y, eski, "navlun_tutari"));
            y["navlun_tarife_id"] = t?.Id;
            // The tariff id and calculated freight are always refreshed, and set to null when no
            // tariff matches.
            y["hesaplanan_navlun"] = t == null ? null : Navlun(app, t, y);
            if (!elle && t != null) y["navlun_tutari"] = y["hesaplanan_navlun"];
        }
        // The risk warning is refreshed only while the load is not yet loaded; later stages keep
        // the last warning.
        if (y.Metin("durum") is "bekliyor" or "planlandi") y["risk_uyarisi"] = RiskUyarisi(app, y);

        if (sid == 0 || y.Metin("durum") == "iptal") return;
        var s = app.Bul("sefer", sid) ?? throw new Hata("Sefer bulunamadı.");
        // && binds before ||: a new load or a change of trip always triggers the check, while
        // size, body or ADR changes trigger it only on a trip that is planned or on the road.
        if (eski == null || Degisti(y, eski, "sefer_id") || Degisti(y, eski, "agirlik_kg", "hacim_m3", "palet_adedi", "gerekli_kasa_tipi", "adr") && s.Metin("durum") is "planlandi" or "yolda")
        {
            // The stored copy of this load is excluded and the incoming version is added, so the
            // check sees the new values once.
            var yukler = app.Db.Satirlar("SELECT * FROM `yuk` WHERE `sefer_id` = ? AND `id` <> ? AND `durum` <> 'iptal' ORDER BY `id`", sid, y.Id);
            yukler.Add(y);
            // All problems are joined into one message, and the save is rejected.
            if (SeferUygunluk(app, s, yukler) is { Count: > 0 } sorunlar) throw new Hata(string.Join(" ", sorunlar));
        }
    }

    // Müşterinin vadesi geçmiş alacağı ya da bu yükle risk limitini aşan bakiyesi.
    static string? RiskUyarisi(Uygulama app, Kayit y)
    {
        long cari = y.Tam("cari_id");
        // Overdue invoices take precedence: when any exist, the limit check is skipped.
        var gecikmis = CariAcikFaturalar(app, cari).Where(f => f.Gecikme > 0).ToList();
        if (gecikmis.Count > 0) return $"Vadesi {gecikmis.Max(f => f.Gecikme)} gün geçmiş {Tr.ParaBicim(gecikmis.Sum(f => f.Kalan), "₺")} alacak var.";
        var limit = app.Bul("cari", cari)?.Ondalik("risk_limiti") ?? 0;
        // Exposure is the current balance plus this load's freight with VAT, using 20% when the
        // rate is zero. For a balance of 80000 and freight 10000, this gives 92000.
        var risk = CariBakiye(app, cari) + y.Ondalik("navlun_tutari") * (1 + Pozitif(y.Ondalik("kdv_orani"), 20) / 100);
        // A limit of 0 or less disables the check; 92000 against a limit of 90000 returns the
        // warning.
        return limit > 0 && risk > limit ? $"Risk limiti aşılıyor: bu yükle {Tr.ParaBicim(risk, "₺")}, limit {Tr.ParaBicim(limit, "₺")}." : null;
    }

    public static void YukSonra(Kayit y, Kayit? eski, Uygulama app)
    {
        long yeni = y.Tam("sefer_id"), onceki = eski?.Tam("sefer_id") ?? 0;
        // Both the new and the previous trip are refreshed when a load moves. Distinct avoids
        // refreshing the same trip twice.
        foreach (var sid in new[] { yeni, onceki }.Where(x => x != 0).Distinct())
        {
            // Bildirilmiş sefere yük eklenir, çıkarılır ya da bildirilen bilgisi değişirse U-ETDS güncellemesi gerekir.
            if ((yeni != onceki || Degisti(y, eski, UetdsYukAlanlari)) && app.Bul("sefer", sid)?.Metin("uetds_durum") == "bildirildi")
                app.Db.Guncelle("sefer", new Kayit { ["uetds_durum"] = "guncelleme_gerekli" }, sid);
            // SeferYenile runs for each affected trip even when nothing relevant to U-ETDS
            // changed.
            SeferYenile(app, sid);
        }
    }

    public static void YukSilOnce(Kayit y, Uygulama app)
    {
        // Loads with an invoice id are refused even while the invoice is still a draft.
        if (y.Metin("durum") is "yuklendi" or "teslim_edildi" or "faturalandi" || !y.Bos("fatura_id")) throw Red(y, "yuk_no", "yüklenmiş, teslim edilmiş ya da faturalanmış yük silinemez.");
        // Loads with event records must be cancelled instead, so their events keep a valid load.
        if (VarMi(app, "SELECT COUNT(*) FROM `teslim_kaydi` WHERE `yuk_id` = ?", y.Id)) throw Red(y, "yuk_no", "olay kaydı olan yük silinemez; iptal edin.");
        // Deleting a load from a reported trip marks the trip for a U-ETDS update.
        if (!y.Bos("sefer_id") && app.Bul("sefer", y.Tam("sefer_id"))?.Metin("uetds_durum") == "bildirildi")
            app.Db.Guncelle("sefer", new Kayit { ["uetds_durum"] = "guncelleme_gerekli" }, y.Tam("sefer_id"));
    }

    // ---------------- Planlama: taşıyan, uygunluk, sürüş ----------------

    // Yükü taşıyan birim: dorse varsa dorse, yoksa aracın kendisi.
    public static (Kayit? arac, Kayit? dorse, Kayit? tasiyan) Tasiyan(Uygulama app, Kayit sefer)
    {
        var arac = sefer.Bos("arac_id") ? null : app.Bul("arac", sefer.Tam("arac_id"));
        var dorse = sefer.Bos("dorse_id") ? null : app.Bul("arac", sefer.Tam("dorse_id"));
        // The trailer is the carrier when present, so capacity, body type and ADR suitability come
        // from it; otherwise they come from the vehicle itself.
        return (arac, dorse, dorse ?? arac);
    }

    // Yüklerin bu seferle taşınamama nedenleri (boş liste: uygun).
    public static List<string> SeferUygunluk(Uygulama app, Kayit sefer, IReadOnlyList<Kayit> yukler)
    {
        var sorunlar = new List<string>();
        var d = sefer.Metin("durum");
        // Planned, on-the-road and empty statuses pass; any other status adds a problem but
        // checking continues.
        if (d is not ("planlandi" or "yolda" or "")) sorunlar.Add($"Sefer {SeferDurum.GetValueOrDefault(d, d)}; yük eklenemez.");
        if (Tasiyan(app, sefer).tasiyan is not { } t)
        {
            sorunlar.Add("Seferin aracı yok.");
            // Without a carrier, no further check can run, so the list is returned at once.
            return sorunlar;
        }
        // Cancelled loads never count toward capacity or type checks.
        var aktif = yukler.Where(y => y.Metin("durum") != "iptal").ToList();
        var kasa = t.Metin("kasa_tipi");
        if (kasa == "kasasiz") sorunlar.Add("Çekiciye dorse bağlı değil.");
        // Loads with no required body type fit any carrier; others must match its kasa_tipi
        // exactly.
        foreach (var y in aktif.Where(y => !y.Bos("gerekli_kasa_tipi") && y.Metin("gerekli_kasa_tipi") != kasa))
            sorunlar.Add($"{y.Metin("yuk_no")}: {KasaTipleri.GetValueOrDefault(y.Metin("gerekli_kasa_tipi"), y.Metin("gerekli_kasa_tipi"))} kasa gerekir, taşıyan {KasaTipleri.GetValueOrDefault(kasa, kasa)}.");
        var adr = aktif.Where(y => Evet(y["adr"])).Select(y => y.Metin("yuk_no")).ToList();
        if (adr.Count > 0)
        {
            if (!Evet(t["adr_uygun"])) sorunlar.Add($"{string.Join(", ", adr)}: ADR yükü için taşıyan araç/dorse ADR uygun değil.");
            // ADR sürücüsü: SRC5 ya da etkin, sefer günü süresi dolmamış ADR sertifikası.
            if (!sefer.Bos("sofor_id") && app.Bul("sofor", sefer.Tam("sofor_id")) is { } so && !so.Metin("src_turleri").Split(',').Any(x => x.Trim() == "src5")
                && !app.Db.Satirlar("SELECT `bitis_tarihi` FROM `evrak` WHERE `sofor_id` = ? AND `evrak_turu` = 'adr_sertifikasi' AND COALESCE(`aktif`, 1) <> 0", so.Id)
                    .Any(e => e.Bos("bitis_tarihi") || string.CompareOrdinal(Gun(e["bitis_tarihi"]), SeferGunu(sefer)) >= 0))
                sorunlar.Add($"ADR yükü için şoförün ({so.Metin("ad_soyad")}) SRC5 belgesi ya da ADR sertifikası yok.");
            // Sefer kurallarındaki ADR evrak denetimi (taşıyanın ADR uygunluk belgesi, sürücü sertifikası, TMFB).
            if (Evet(app.SektorAyar("evrak_engel", 1))) sorunlar.AddRange(EvrakEngelleri(app, sefer, true));
        }
        // Each tuple holds the label, the load field, the carrier capacity field and the unit.
        foreach (var (ad, alan, kapasite, birim) in new[] { ("Ağırlık", "agirlik_kg", "istiab_kg", "kg"), ("Hacim", "hacim_m3", "hacim_m3", "m³"), ("Palet", "palet_adedi", "palet_kapasite", "palet") })
        {
            decimal toplam = aktif.Sum(y => y.Ondalik(alan)), sinir = t.Ondalik(kapasite);
            // A capacity of 0 or less is treated as unknown and skips the check. Two loads of
            // 12000 kg against 24000 kg pass, and a third would fail.
            if (sinir > 0 && toplam > sinir) sorunlar.Add($"{ad} kapasitesi aşılıyor: {Tr.SayiBicim(toplam, 0)} {birim} > {Tr.SayiBicim(sinir, 0)} {birim}.");
        }
        return sorunlar;
    }

    // 70 km/sa; 4,5 saat sürüşte 45 dk mola, günde 9 saat sürüşten sonra 11 saat dinlenme. İkinci şoförle ekip sürüşü:
    // günde 18 saat, mola yerine nöbet değişimi. Uyarı: günlük sınır aşımı ya da bir yükün teslim planından sonra varış.
    public static Kayit Surus(Uygulama app, Kayit sefer)
    {
        // Every field starts as null, so callers copying this result clear any earlier estimate
        // when no estimate can be made.
        var sonuc = new Kayit { ["tahmini_surus_saat"] = null, ["tahmini_varis"] = null, ["surus_uyarisi"] = null };
        double km = (double)sefer.Ondalik("planlanan_km");
        // With no positive planned km, or no readable start, the empty result is returned.
        if (km <= 0 || (Zaman(sefer["baslangic_zamani"]) ?? Zaman(sefer["planlanan_baslangic"])) is not { } t) return sonuc;
        bool ekip = !sefer.Bos("ikinci_sofor_id");
        // blok counts driving since the last break, gun counts driving since the last daily rest,
        // and gunluk is the daily limit (18 for a crew, 9 otherwise).
        double saat = km / OrtalamaHiz, kalan = saat, gun = 0, blok = 0, gunluk = ekip ? 18 : 9;
        while (kalan > 1e-9)
        {
            // Each step drives until the trip ends, the 4.5-hour block ends or the daily limit is
            // reached, whichever comes first.
            var adim = Math.Min(kalan, Math.Min(4.5 - blok, gunluk - gun));
            t = t.AddHours(adim);
            kalan -= adim;
            blok += adim;
            gun += adim;
            // No rest or break is added after the last step, so arrival is the end of driving.
            if (kalan <= 1e-9) break;
            // The 1e-9 tolerance absorbs floating-point leftovers so a block that just fills its
            // limit still triggers the rest.
            if (gun >= gunluk - 1e-9)
            {
                t = t.AddHours(11);
                gun = blok = 0;
            }
            else if (blok >= 4.5 - 1e-9)
            {
                // With a second driver, a full block only resets; no 45-minute break is added. For
                // 700 km, one driver gets 4.5 h, a 45-minute break, 4.5 h, 11 h rest and 1 h:
                // 21.75 h in all. A crew drives 10 h straight.
                if (!ekip) t = t.AddMinutes(45);
                blok = 0;
            }
        }
        // The reported driving hours exclude breaks and rests.
        sonuc["tahmini_surus_saat"] = Yuvarla((decimal)saat, 1);
        sonuc["tahmini_varis"] = ZamanMetin(t);
        var uyarilar = new List<string>();
        // The daily-limit warning only applies to single-driver trips over 9 hours of driving.
        if (saat > 9 && !ekip) uyarilar.Add($"Tahmini sürüş {Tr.SayiBicim(saat, 1)} saat: günlük 9 saat sınırı aşılıyor; yolda 11 saat dinlenme planlandı ya da ikinci şoför atayın.");
        // Only saved trips are checked. Loads without a readable planned delivery time compare as
        // not late, so the first load planned before the estimated arrival is reported.
        if (sefer.Id != 0 && SeferYukleri(app, sefer.Id).FirstOrDefault(y => Zaman(y["teslim_plan_zamani"]) < t) is { } gec)
            uyarilar.Add($"Tahmini varış {Tr.TarihSaatBicim(t)}, {gec.Metin("yuk_no")} teslim planından ({Tr.TarihSaatBicim(gec["teslim_plan_zamani"])}) sonra.");
        sonuc["surus_uyarisi"] = uyarilar.Count > 0 ? string.Join(" ", uyarilar) : null;
        return sonuc;
    }

    // ---------------- Sefer ----------------

    public static void SeferOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        IlAnahtarla(s, "cikis_il", "varis_il");
        string ed = eski?.Metin("durum") ?? "", d = s.Metin("durum");
        // U-ETDS güncellenen seferin referansını korur: hiçbir alanı değiştirmeden kaydedilen referans güncellemenin bildirimidir.
        bool yeniden = eski?.Metin("uetds_durum") == "guncelleme_gerekli" && !Degisti(s, eski, [.. eski.Select(p => p.Key)]);
        if (eski == null)
        {
            // New trips always start as planlandi with U-ETDS bekliyor, whatever status was
            // submitted.
            s["durum"] = d = "planlandi";
            s["uetds_durum"] = "bekliyor";
            if (s.Bos("sefer_no")) s["sefer_no"] = YeniNo(app, "sefer", "sefer_no", "SF");
        }
        else if (ed is "kapandi" or "iptal")
        {
            // Closed or cancelled trips can still be saved when the frozen fields are untouched,
            // for example to record a U-ETDS reference.
            if (Degisti(s, eski, KapaliSeferAlanlari)) throw Red(s, "sefer_no", (ed == "kapandi" ? "kapanmış" : "iptal edilmiş") + " sefer değiştirilemez.");
            UetdsBildirim(s, eski, yeniden);
            return;
        }
        else if (d != ed && d is not ("iptal" or "kapandi"))
            throw new Hata("Sefer durumu yükleme ve teslim kayıtlarından gelir; elle yalnız iptal ya da kapanış seçilebilir.");

        var arac = app.Bul("arac", s.Tam("arac_id")) ?? throw new Hata("Sefer için araç seçin.");
        // A trailer cannot be the trip's main vehicle; it belongs in dorse_id.
        if (arac.Metin("arac_tipi") == "dorse") throw Red(arac, "plaka", "dorse; sefer için motorlu araç seçin.");
        // Maintenance and passive vehicles are refused only for new trips; existing trips keep
        // their vehicle.
        if (eski == null && arac.Metin("durum") is "bakimda" or "pasif") throw Red(arac, "plaka", (arac.Metin("durum") == "bakimda" ? "bakımda" : "pasif") + "; sefere atanamaz.");
        if (eski == null || Degisti(s, eski, "arac_id"))
        {
            // Şoför ve dorse araçtan gelir: boşsa ya da araç değişip bunlar elle değiştirilmediyse.
            foreach (var (alan, varsayilan) in new[] { ("sofor_id", "varsayilan_sofor_id"), ("dorse_id", "varsayilan_dorse_id") })
            {
                // The vehicle's default fills the field when it is empty, or when the vehicle
                // changed and this field did not. If the vehicle has no default, the driver is
                // kept, and the trailer is kept only for a tractor and cleared otherwise.
                if (s.Bos(alan) || eski != null && !Degisti(s, eski, alan)) s[alan] = arac[varsayilan] ?? (arac.Metin("arac_tipi") == "cekici" || alan == "sofor_id" ? s[alan] : null);
            }
            // Working mode and subcontractor account always follow the vehicle's ownership when
            // the vehicle changes.
            s["calisma_sekli"] = arac.Metin("sahiplik") == "taseron" ? "taseron" : "ozmal";
            s["taseron_cari_id"] = arac["taseron_cari_id"];
        }
        if (s.Bos("planlanan_baslangic")) s["planlanan_baslangic"] = ZamanMetin(Simdi);
        // Planned km is recomputed when it is not positive, or when the route changed while
        // planned km itself did not. It becomes null when no distance is known.
        if (s.Ondalik("planlanan_km") <= 0 || !Degisti(s, eski, "planlanan_km") && Degisti(s, eski, "cikis_il", "varis_il"))
            s["planlanan_km"] = MesafeKm(s["cikis_il"], s["varis_il"]) is > 0 and var km ? km : null;
        // Empty km is filled only when still null, from the vehicle's last province to the
        // departure province; an entered 0 is kept.
        if (s["bos_km"] == null && IlBilinir(arac["son_konum_il"]) && IlBilinir(s["cikis_il"])) s["bos_km"] = MesafeKm(arac["son_konum_il"], s["cikis_il"]);
        // The drive estimate is refreshed whenever distance, start or crew changes.
        if (eski == null || Degisti(s, eski, "planlanan_km", "planlanan_baslangic", "baslangic_zamani", "ikinci_sofor_id"))
        {
            var tahmin = Surus(app, s);
            foreach (var a in SurusAlanlari) s[a] = tahmin[a];
        }
        // A missing fuel price takes the current diesel price from settings, when that price is
        // positive.
        if (s.Ondalik("yakit_birim_fiyat") <= 0 && app.SektorAyarOndalik("guncel_motorin", 0) is > 0 and var motorin) s["yakit_birim_fiyat"] = motorin;

        // Documents are checked only while the trip is planned, and only when a person, vehicle or
        // start date changed.
        if (d == "planlandi" && Evet(app.SektorAyar("evrak_engel", 1)) && (eski == null || Degisti(s, eski, "arac_id", "dorse_id", "sofor_id", "ikinci_sofor_id", "planlanan_baslangic")))
        {
            // A new trip has no loads yet, so ADR documents are only required when an existing
            // trip already carries an ADR load.
            bool adr = eski != null && VarMi(app, "SELECT COUNT(*) FROM `yuk` WHERE `sefer_id` = ? AND `durum` <> 'iptal' AND COALESCE(`adr`, 0) <> 0", s.Id);
            if (EvrakEngelleri(app, s, adr) is { Count: > 0 } engel) throw new Hata(string.Join(" ", engel));
        }
        // Changing the vehicle, trailer or driver re-runs the load suitability check against all
        // current loads.
        if (eski != null && d != "iptal" && Degisti(s, eski, "arac_id", "dorse_id", "sofor_id") && SeferYukleri(app, s.Id) is { Count: > 0 } yukler
            && SeferUygunluk(app, s, yukler) is { Count: > 0 } sorunlar)
            throw new Hata(string.Join(" ", sorunlar));

        // U-ETDS: bildirimden sonra araç/şoför değişirse güncelleme, yeni referans bildirildi, bildirilmiş sefer iptalinde iptal bildirimi.
        if (eski?.Metin("uetds_durum") == "bildirildi" && Degisti(s, eski, "arac_id", "dorse_id", "sofor_id", "ikinci_sofor_id")) s["uetds_durum"] = "guncelleme_gerekli";
        // This must run before the cancel block below, which reads uetds_durum to decide whether a
        // cancellation notice is needed.
        UetdsBildirim(s, eski, yeniden);
        if (d == "iptal" && ed != "iptal")
        {
            // Cancellation is refused once any load is delivered or invoiced.
            if (VarMi(app, "SELECT COUNT(*) FROM `yuk` WHERE `sefer_id` = ? AND `durum` IN ('teslim_edildi', 'faturalandi')", s.Id))
                throw Red(s, "sefer_no", "teslim edilmiş yükü olan sefer iptal edilemez.");
            // A reported trip (or one awaiting an update) needs a cancellation notice; an
            // unreported one simply goes back to bekliyor.
            s["uetds_durum"] = s.Metin("uetds_durum") is "bildirildi" or "guncelleme_gerekli" ? "iptal_gerekli" : "bekliyor";
        }
        if (d == "kapandi" && ed != "kapandi")
        {
            // Only a trip that SeferYenile has marked tamamlandi can be closed.
            if (ed != "tamamlandi") throw Red(s, "sefer_no", "teslim edilmemiş yük var; sefer kapatılamaz.");
            // An end km is required; SeferYenile fills it only when event odometer readings are
            // available.
            if (s["bitis_km"] == null) throw Red(s, "sefer_no", "bitiş km'si girilmeden sefer kapatılamaz.");
            if (VarMi(app, "SELECT COUNT(*) FROM `sefer_masraf` WHERE `sefer_id` = ? AND `onay_durumu` = 'bekliyor'", s.Id))
                throw Red(s, "sefer_no", "onay bekleyen masrafı olan sefer kapatılamaz.");
            // The closing block on unreported trips can be turned off with the
            // uetds_kapanis_engeli setting, which defaults to on.
            if (Evet(app.SektorAyar("uetds_kapanis_engeli", 1)) && s.Metin("uetds_durum") != "bildirildi")
                throw new Hata("U-ETDS bildirimi yapılmadan sefer kapatılamaz; referans numarasını girin.");
        }
    }

    // Yeni (ya da güncellemede aynı) U-ETDS referansı: bildirildi, bildirim zamanı ve son süreden sonraysa geç işareti.
    static void UetdsBildirim(Kayit s, Kayit? eski, bool yeniden)
    {
        // An empty reference, an unchanged reference (unless re-reporting) or a trip awaiting or
        // finished with cancellation leaves the state alone.
        if (s.Bos("uetds_ref") || !yeniden && !Degisti(s, eski, "uetds_ref") || s.Metin("uetds_durum") is "iptal_gerekli" or "iptal_edildi") return;
        s["uetds_durum"] = "bildirildi";
        s["uetds_bildirim_zamani"] = ZamanMetin(Simdi);
        // The report is marked late when it is made after uetds_son_zaman; with no deadline set,
        // it is not late.
        s["uetds_gec"] = Zaman(s["uetds_son_zaman"]) is { } son && Simdi > son ? 1 : 0;
    }

    public static void SeferSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        // Only the transition into cancellation releases loads.
        if (s.Metin("durum") == "iptal" && eski?.Metin("durum") != "iptal")
        {
            // Planned and loaded loads return to the pool as bekliyor with no trip; delivered
            // loads stay attached.
            foreach (var y in app.Db.Satirlar("SELECT `id` FROM `yuk` WHERE `sefer_id` = ? AND `durum` IN ('planlandi', 'yuklendi')", s.Id))
                app.Db.Guncelle("yuk", new Kayit { ["sefer_id"] = null, ["durum"] = "bekliyor" }, y.Id);
        }
        // The trip is always recomputed after saving, which also refreshes the status of its
        // current vehicles.
        SeferYenile(app, s.Id);
        // Vehicles removed from the trip are refreshed too, so they can become musait again.
        foreach (var a in new[] { "arac_id", "dorse_id" }.Where(a => eski != null && eski.Tam(a) != s.Tam(a))) AracDurumYenile(app, eski!.Tam(a));
    }

    public static void SeferSilOnce(Kayit s, Uygulama app)
    {
        // Only planned or cancelled trips can be deleted.
        if (s.Metin("durum") is not ("planlandi" or "iptal")) throw Red(s, "sefer_no", "yalnız planlanan ya da iptal edilmiş sefer silinebilir.");
        // Any trip known to U-ETDS must be cancelled rather than deleted.
        if (s.Metin("uetds_durum") is "bildirildi" or "guncelleme_gerekli" or "iptal_gerekli") throw Red(s, "sefer_no", "U-ETDS'ye bildirilmiş sefer silinemez; iptal edin.");
        // One query sums the event, expense and cash counts; any positive total blocks deletion.
        if (VarMi(app, "SELECT (SELECT COUNT(*) FROM `teslim_kaydi` WHERE `sefer_id` = ?) + (SELECT COUNT(*) FROM `sefer_masraf` WHERE `sefer_id` = ?) + (SELECT COUNT(*) FROM `kasa_hareket` WHERE `sefer_id` = ?)", s.Id, s.Id, s.Id))
            throw Red(s, "sefer_no", "olay, masraf ya da kasa kaydı olan sefer silinemez; iptal edin.");
        // Loads are detached; planned ones go back to bekliyor, and others keep their status.
        foreach (var y in app.Db.Satirlar("SELECT `id`, `durum` FROM `yuk` WHERE `sefer_id` = ?", s.Id))
            app.Db.Guncelle("yuk", new Kayit { ["sefer_id"] = null, ["durum"] = y.Metin("durum") == "planlandi" ? "bekliyor" : y["durum"] }, y.Id);
    }

    // Seferin türetilen her şeyi olay, yük ve masraf kayıtlarından, kancasız yazılarak yeniden hesaplanır.
    public static void SeferYenile(Uygulama app, long seferId)
    {
        // A missing trip is ignored, for example when an event's previous trip id is 0.
        if (app.Bul("sefer", seferId) is not { } s) return;
        var olaylar = app.Db.Satirlar("SELECT * FROM `teslim_kaydi` WHERE `sefer_id` = ? ORDER BY `olay_zamani`, `id`", seferId);
        var yukler = SeferYukleri(app, seferId);
        var arac = app.Bul("arac", s.Tam("arac_id"));
        // Events are ordered by time then id, so this is the earliest loading event.
        var yukleme = olaylar.FirstOrDefault(o => o.Metin("olay_turu") == "yukleme");
        string d = s.Metin("durum");
        var deg = new Kayit();
        if (d is not ("iptal" or "kapandi"))
        {
            // Load states are rebuilt first, because the trip status below reads them. tekYuk lets
            // events without a load id belong to a trip's only load.
            foreach (var y in yukler) YukOlaylariniYaz(app, y, olaylar, yukler.Count == 1, false);
            // No loading event means planlandi; at least one load with every load delivered or
            // invoiced means tamamlandi; anything else after loading is yolda.
            string yeni = yukleme == null ? "planlandi" : yukler.Count > 0 && yukler.All(y => y.Metin("durum") is "teslim_edildi" or "faturalandi") ? "tamamlandi" : "yolda";
            if (yukleme == null)
            {
                // Removing the last loading event resets the start and, when U-ETDS was only
                // prepared, its state and deadline.
                deg["baslangic_zamani"] = deg["baslangic_km"] = null;
                if (s.Metin("uetds_durum") is "eksik_bilgi" or "hazir") (deg["uetds_durum"], deg["uetds_son_zaman"]) = ("bekliyor", null);
            }
            else
            {
                // Başlangıç ilk yükleme kaydını izler (düzeltilirse de); km'siz yüklemede ilk okunan araç sayacı kalır.
                deg["baslangic_zamani"] = yukleme["olay_zamani"];
                // Start km comes from the loading event, else the stored start km, else the
                // vehicle's current odometer.
                deg["baslangic_km"] = yukleme["km_sayac"] ?? s["baslangic_km"] ?? arac?["km_sayac"];
                if (yeni == "tamamlandi")
                {
                    // Bitiş: son teslim zamanı ve yükleme dışı olaylardaki en büyük km (bilinmiyorsa boş kalır).
                    if (s.Bos("bitis_zamani")) deg["bitis_zamani"] = olaylar.LastOrDefault(o => o.Metin("olay_turu") is "teslim" or "kismi_teslim")?["olay_zamani"];
                    // Only readings from non-loading events count. With none, the maximum is 0 and
                    // end km stays empty.
                    var km = olaylar.Where(o => o.Metin("olay_turu") != "yukleme" && o["km_sayac"] != null).Select(o => o.Tam("km_sayac")).DefaultIfEmpty(0).Max();
                    // End km is set only when still empty and not below the start km.
                    if (s["bitis_km"] == null && km > 0 && km >= Cevir.Tam(deg["baslangic_km"] ?? s["baslangic_km"])) deg["bitis_km"] = km;
                }
                else if (d == "tamamlandi") deg["bitis_zamani"] = deg["bitis_km"] = null;
            }
            if (yeni != d) deg["durum"] = d = yeni;
            // The changes are merged into s so that Surus and the later steps read the new start
            // and status.
            s.Birlestir(deg);
            if (d != "tamamlandi")
            {
                // Completed trips keep their last estimate; others are estimated from the real
                // start when one exists.
                var tahmin = Surus(app, s); // gerçek başlangıçla ve yüklerin teslim planına göre
                foreach (var a in SurusAlanlari) deg[a] = s[a] = tahmin[a];
            }
        }
        // U-ETDS ilk yüklemede açılır: son süre yükleme + ayardaki saat; eksik bilgi yoksa bildirime hazır.
        if (yukleme != null && d != "iptal")
        {
            // The reporting deadline is the first loading time plus uetds_bildirim_saat hours
            // (default 4); a loading at 08:00 gives 12:00.
            if (Zaman(yukleme["olay_zamani"]) is { } t0)
                deg["uetds_son_zaman"] = s["uetds_son_zaman"] = ZamanMetin(t0.AddHours((double)app.SektorAyarOndalik("uetds_bildirim_saat", 4)));
            // Readiness is recomputed only before reporting; reported, update, and cancel states
            // are left alone.
            if (s.Metin("uetds_durum") is "" or "bekliyor" or "eksik_bilgi" or "hazir")
                deg["uetds_durum"] = UetdsEksikler(app, s, yukler).Count > 0 ? "eksik_bilgi" : "hazir";
        }
        // Profit fields are written into deg, so one update stores everything derived in this
        // pass.
        KarHesapla(app, s, yukler, arac, deg);
        app.Db.Guncelle("sefer", deg, seferId);
        s.Birlestir(deg);
        if (d is "tamamlandi" or "kapandi")
        {
            // Fuel checks and vehicle odometer and location updates run only on finished trips.
            YakitDenetimi(app, s, arac);
            AracBitis(app, s);
        }
        // Both vehicles are refreshed on every pass, because the trip may have started or finished
        // moving.
        AracDurumYenile(app, s.Tam("arac_id"));
        AracDurumYenile(app, s.Tam("dorse_id"));
    }

    // Yükün teslim durumu ve zamanı olaylardan; bekleme ücreti bekleme olayı varsa (zorla: olay silinince) yeniden hesaplanır,
    // yoksa elle girilen korunur. Faturalanmış yüke dokunulmaz.
    static void YukOlaylariniYaz(Uygulama app, Kayit y, List<Kayit> olaylar, bool tekYuk, bool zorla)
    {
        string d = y.Metin("durum");
        // Invoiced loads are never rewritten here.
        if (d == "faturalandi") return;
        // A load's own events include those with its id, and with tekYuk also those without any
        // load id.
        var kendi = olaylar.Where(o => o.Tam("yuk_id") == y.Id || tekYuk && o.Bos("yuk_id")).ToList();
        // A delivery counts only when it names this load explicitly.
        var teslim = olaylar.LastOrDefault(o => o.Tam("yuk_id") == y.Id && o.Metin("olay_turu") is "teslim" or "kismi_teslim");
        bool yuklendi = olaylar.Any(o => o.Metin("olay_turu") == "yukleme" && (o.Bos("yuk_id") || o.Tam("yuk_id") == y.Id));
        var deg = new Kayit();
        // A delivery makes the load teslim_edildi. Without one, a delivered or loaded load falls
        // back to yuklendi when a loading event covers it, else to planlandi. bekliyor, planlandi
        // and iptal are left as they are.
        string yeni = teslim != null ? "teslim_edildi" : d is "teslim_edildi" or "yuklendi" ? (yuklendi ? "yuklendi" : "planlandi") : d;
        if (yeni != d) deg["durum"] = yeni;
        if (!Ayni(teslim?["olay_zamani"], y["teslim_zamani"])) deg["teslim_zamani"] = teslim?["olay_zamani"];
        // Waiting charges are recomputed only when waiting events exist, or when zorla is set
        // after such an event was deleted; otherwise a hand-entered charge stays.
        if (zorla || kendi.Any(o => o.Metin("olay_turu") is "bekleme_basladi" or "bekleme_bitti"))
        {
            var ucret = BeklemeUcreti(app, y, kendi);
            if (!Ayni(ucret, y.Ondalik("bekleme_ucreti"))) deg["bekleme_ucreti"] = ucret;
        }
        // Nothing is written when nothing changed.
        if (!deg.Any()) return;
        app.Db.Guncelle("yuk", deg, y.Id);
        // The in-memory load is updated so the caller's later status and profit steps see the new
        // values.
        y.Birlestir(deg);
    }

    // Başladı-bitti çiftlerinin süresinden ücretsiz süre düşülür; her başlayan gün bir günlük ücret (tarifedeki değerler ayardan önce).
    static decimal BeklemeUcreti(Uygulama app, Kayit y, IEnumerable<Kayit> olaylar)
    {
        decimal saat = 0;
        DateTime? bas = null;
        // Events without a readable time sort first.
        foreach (var o in olaylar.OrderBy(o => Zaman(o["olay_zamani"]) ?? DateTime.MinValue))
        {
            var t = Zaman(o["olay_zamani"]);
            // Repeated starts keep the first open start, so a second start before a stop does not
            // restart the clock.
            if (o.Metin("olay_turu") == "bekleme_basladi") bas ??= t;
            else if (o.Metin("olay_turu") == "bekleme_bitti" && bas is { } b && t is { } bt)
            {
                // A stop without an open start, or without a readable time, adds nothing.
                saat += (decimal)(bt - b).TotalHours;
                bas = null;
            }
        }
        var tarife = y.Bos("navlun_tarife_id") ? null : app.Bul("navlun_tarife", y.Tam("navlun_tarife_id"));
        // Tariff values win when positive; otherwise the settings are used, with defaults of 24
        // free hours and 3000 per day.
        decimal ucretsiz = Pozitif(tarife?.Ondalik("ucretsiz_bekleme_saat") ?? 0, app.SektorAyarOndalik("ucretsiz_bekleme_saat", 24));
        decimal gunluk = Pozitif(tarife?.Ondalik("bekleme_ucreti_gunluk") ?? 0, app.SektorAyarOndalik("bekleme_ucreti_gunluk", 3000));
        // Each started day beyond the free time is charged in full: 30 hours with 24 free gives
        // ceil(6/24) = 1 day, so 3000; 50 hours gives ceil(26/24) = 2 days, so 6000.
        return saat <= ucretsiz ? 0 : Math.Ceiling((saat - ucretsiz) / 24) * gunluk;
    }

    // Net kâr = gelir − KDV'siz yakıt (fiş yoksa hedef tüketimle tahmin) − KDV'siz diğer masraflar − km × km başı sabit maliyet
    // − prim − harcırah − taşeron navlunu; km = (gerçek ya da planlanan) + boş km. Taşeron ve iptal seferde yalnız gerçek masraflar.
    static void KarHesapla(Uygulama app, Kayit s, List<Kayit> yukler, Kayit? arac, Kayit deg)
    {
        // Revenue covers only loads that are not cancelled, including extra and waiting charges.
        decimal gelir = yukler.Sum(y => y.Ondalik("navlun_tutari") + y.Ondalik("ek_ucret") + y.Ondalik("bekleme_ucreti"));
        // Real km exists only when both odometer readings are set and the end is not below the
        // start.
        decimal? gercek = s["bitis_km"] != null && s["baslangic_km"] != null && s.Tam("bitis_km") >= s.Tam("baslangic_km") ? s.Tam("bitis_km") - s.Tam("baslangic_km") : null;
        // A real km of 0 or null falls back to planned km, and empty km is always added.
        decimal km = (gercek > 0 ? gercek.Value : s.Ondalik("planlanan_km")) + s.Ondalik("bos_km");
        // Estimated costs are skipped for subcontracted and cancelled trips and when the vehicle
        // is missing.
        bool taseron = s.Metin("calisma_sekli") == "taseron", tahminsiz = taseron || s.Metin("durum") == "iptal" || arac == null;
        // Rejected expenses are ignored; pending and approved ones count.
        var masraflar = app.Db.Satirlar("SELECT * FROM `sefer_masraf` WHERE `sefer_id` = ? AND COALESCE(`onay_durumu`, '') <> 'reddedildi'", s.Id);
        var yakitlar = masraflar.Where(m => m.Metin("masraf_turu") == "yakit").ToList();
        // Fuel and other expenses are summed without VAT through KdvHaric.
        decimal yakit = yakitlar.Sum(KdvHaric), diger = masraflar.Except(yakitlar).Sum(KdvHaric), sabit = 0, prim = 0, harcirah = 0;
        bool tahmini = false;
        if (!tahminsiz)
        {
            if (yakitlar.Count == 0)
            {
                // Motorin fiyatı KDV dahil pompa fiyatıdır.
                var fiyat = Pozitif(s.Ondalik("yakit_birim_fiyat"), app.SektorAyarOndalik("guncel_motorin", 0));
                // Estimated fuel is km × litres per 100 km × pump price, with VAT removed: 1000 km
                // at 30 l/100 km and 48 per litre with 20% VAT gives 300 × 48 / 1.2 = 12000.
                yakit = Yuvarla(km * arac!.Ondalik("hedef_tuketim_l100") / 100 * fiyat / (1 + Cevir.Ondalik(app.SektorAyar("kdv_orani", 20)) / 100));
                // The estimate flag is set only when the estimate is positive.
                tahmini = yakit > 0;
            }
            // Fixed cost share is km × the vehicle's per-km fixed cost, which is 0 for vehicles
            // without one.
            sabit = Yuvarla(km * arac!.Ondalik("km_basi_sabit_maliyet"));
            var bas = Zaman(s["baslangic_zamani"]) ?? Zaman(s["planlanan_baslangic"]);
            var bit = Zaman(s["bitis_zamani"]) ?? Zaman(s["tahmini_varis"]);
            // Days round up and are at least 1: a start at 08:00 and an end at 20:00 the next day
            // span 36 hours, so 2 days.
            decimal gun = bas is { } b && bit is { } e && e > b ? Math.Max(1, Math.Ceiling((decimal)(e - b).TotalHours / 24)) : 1;
            foreach (var alan in new[] { "sofor_id", "ikinci_sofor_id" })
            {
                if (s.Bos(alan) || app.Bul("sofor", s.Tam(alan)) is not { } so) continue;
                // Bonus types are per trip, per km or a percentage of this trip's revenue; any
                // other type adds nothing.
                prim += so.Metin("prim_tipi") switch
                {
                    "sefer_basi" => so.Ondalik("prim_degeri"),
                    "km_basi" => so.Ondalik("prim_degeri") * km,
                    "navlun_yuzde" => gelir * so.Ondalik("prim_degeri") / 100,
                    _ => 0,
                };
                // Per-diem is paid for each driver for every counted day.
                harcirah += so.Ondalik("gunluk_harcirah") * gun;
            }
        }
        (prim, harcirah) = (Yuvarla(prim), Yuvarla(harcirah));
        // Subcontractor freight is subtracted only for subcontracted trips.
        decimal net = gelir - yakit - diger - sabit - prim - harcirah - (taseron ? s.Ondalik("taseron_navlun") : 0);
        (deg["toplam_gelir"], deg["gercek_km"], deg["yakit_gideri"], deg["yakit_tahmini"], deg["diger_masraf"]) = (gelir, gercek, yakit, tahmini ? 1 : 0, diger);
        (deg["sabit_maliyet_payi"], deg["sofor_primi"], deg["harcirah"], deg["net_kar"]) = (sabit, prim, harcirah, net);
        // Margin and profit per km are 0 when their divisor is not positive.
        deg["kar_marji"] = gelir > 0 ? Yuvarla(net / gelir * 100) : 0;
        deg["km_basi_kar"] = km > 0 ? Yuvarla(net / km) : 0;
    }

    // Biten seferde fişlerin litresi hedef tüketimi (sayaçtan gerçek km) %20'den çok aşarsa yakıt fişleri şüpheli işaretlenir.
    static void YakitDenetimi(Uygulama app, Kayit s, Kayit? arac)
    {
        // Only real km is used; without odometer readings, no check is done.
        decimal km = s.Ondalik("gercek_km"), hedef = arac?.Ondalik("hedef_tuketim_l100") ?? 0;
        if (km <= 0 || hedef <= 0) return;
        var fisler = app.Db.Satirlar("SELECT * FROM `sefer_masraf` WHERE `sefer_id` = ? AND `masraf_turu` = 'yakit' AND COALESCE(`onay_durumu`, '') <> 'reddedildi'", s.Id);
        // Fuel receipts may exceed the target by up to 20%: 1000 km at 30 l/100 km allows 360
        // litres before receipts are flagged.
        if (fisler.Sum(m => m.Ondalik("litre")) <= km * hedef / 100 * 1.2m) return;
        // Only receipts not yet flagged are written, and every receipt of the trip is flagged, not
        // just the last one.
        foreach (var m in fisler.Where(m => !Evet(m["supheli"]))) app.Db.Guncelle("sefer_masraf", new Kayit { ["supheli"] = 1 }, m.Id);
    }

    // ---------------- U-ETDS ----------------

    static bool Haneli(string s, int min, int max) => s.Length >= min && s.Length <= max && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Collects every missing U-ETDS item for the trip and its loads; an empty list means the trip
    /// is ready to report.
    /// </summary>
    public static List<UetdsEksik> UetdsEksikler(Uygulama app, Kayit sefer, IReadOnlyList<Kayit> yukler)
    {
        var l = new List<UetdsEksik>();
        var (arac, dorse, _) = Tasiyan(app, sefer);
        // A tractor needs a trailer; other motorized vehicles do not.
        if (arac == null || arac.Bos("plaka")) l.Add(new("sefer", sefer.Id, "Araç seçilmemiş."));
        else if (arac.Metin("arac_tipi") == "cekici" && dorse == null) l.Add(new("sefer", sefer.Id, "Dorse plakası eksik."));
        if (sefer.Bos("sofor_id")) l.Add(new("sefer", sefer.Id, "Şoför atanmamış."));
        foreach (var alan in new[] { "sofor_id", "ikinci_sofor_id" })
        {
            // TCKN must be exactly 11 ASCII digits for both drivers.
            if (!sefer.Bos(alan) && app.Bul("sofor", sefer.Tam(alan)) is { } so && !Haneli(so.Metin("tckn"), 11, 11))
                l.Add(new("sofor", so.Id, $"Şoför TCKN eksik ya da hatalı ({so.Metin("ad_soyad")})."));
        }
        var aktif = yukler.Where(y => y.Metin("durum") != "iptal").ToList();
        // Cancelled loads do not count, so a trip whose only load is cancelled is incomplete.
        if (aktif.Count == 0) l.Add(new("sefer", sefer.Id, "Sefere bağlı yük yok."));
        foreach (var y in aktif)
        {
            // Each pair holds whether the item is present and its display name. VKN/TCKN accepts
            // 10 or 11 digits, HS codes 4 to 12, and a UN number of 4 digits is required only for
            // ADR loads.
            var eksik = new (bool Tamam, string Ad)[]
            {
                (!y.Bos("gonderici_unvan"), "gönderici unvanı"), (Haneli(y.Metin("gonderici_vkn"), 10, 11), "gönderici VKN/TCKN"),
                (!y.Bos("alici_unvan"), "alıcı unvanı"), (Haneli(y.Metin("alici_vkn"), 10, 11), "alıcı VKN/TCKN"),
                (IlBilinir(y["yukleme_il"]) && !y.Bos("yukleme_ilce"), "yükleme il/ilçesi"), (IlBilinir(y["bosaltma_il"]) && !y.Bos("bosaltma_ilce"), "boşaltma il/ilçesi"),
                (Zaman(y["yukleme_zamani"]) != null, "yükleme zamanı"), (!y.Bos("yuk_cinsi"), "yük cinsi"), (Haneli(y.Metin("hs_kodu"), 4, 12), "HS kodu"),
                (y.Ondalik("agirlik_kg") > 0, "ağırlık"), (!Evet(y["adr"]) || Haneli(y.Metin("un_no"), 4, 4), "UN numarası"),
            }.Where(x => !x.Tamam).Select(x => x.Ad).ToList();
            // All missing items of one load are joined into a single entry.
            if (eksik.Count > 0) l.Add(new("yuk", y.Id, $"{y.Metin("yuk_no")}: {string.Join(", ", eksik)} eksik."));
        }
        return l;
    }

    // ---------------- Teslim kaydı (olaylar) ----------------

    public static void OlayOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        // Event numbers use six digits instead of five.
        if (eski == null && o.Bos("kayit_no")) o["kayit_no"] = YeniNo(app, "teslim_kaydi", "kayit_no", "TK", 6);
        // An event may exist without a load, but a given load id must exist.
        var y = o.Bos("yuk_id") ? null : app.Bul("yuk", o.Tam("yuk_id")) ?? throw new Hata("Yük bulunamadı.");
        // The trip defaults to the load's trip when only a load is given.
        if (o.Bos("sefer_id") && y != null) o["sefer_id"] = y["sefer_id"];
        var s = app.Bul("sefer", o.Tam("sefer_id")) ?? throw new Hata("Olayın seferini seçin.");
        // The load must belong to the event's trip.
        if (y != null && y.Tam("sefer_id") != s.Id) throw Red(y, "yuk_no", "bu sefere bağlı değil.");
        string tur = o.Metin("olay_turu"), d = s.Metin("durum");
        if (d is "kapandi" or "iptal") throw Red(s, "sefer_no", "kapanmış ya da iptal edilmiş sefere olay girilemez.");
        // The event time, driver and source default to now, the trip's driver and "elle".
        if (o.Bos("olay_zamani")) o["olay_zamani"] = ZamanMetin(Simdi);
        if (o.Bos("sofor_id")) o["sofor_id"] = s["sofor_id"];
        if (o.Bos("kaynak")) o["kaynak"] = "elle";
        // Editing an event without changing its type or load skips the state-transition checks
        // below, so corrections to existing events stay possible.
        bool ayni = eski != null && eski.Metin("olay_turu") == tur && eski.Tam("yuk_id") == o.Tam("yuk_id");
        // New loading events are refused once the trip is complete.
        if (tur == "yukleme" && !ayni && d == "tamamlandi") throw Red(s, "sefer_no", "tamamlanmış sefere yükleme girilemez.");
        if (tur is "teslim" or "kismi_teslim")
        {
            if (y == null) throw new Hata("Teslim edilen yükü seçin.");
            // New deliveries need a trip on the road and a load not yet delivered.
            if (!ayni && d != "yolda") throw Red(s, "sefer_no", "teslim için sefer yolda olmalı; önce yükleme kaydını girin.");
            if (!ayni && y.Metin("durum") is "teslim_edildi" or "faturalandi") throw Red(y, "yuk_no", "bu yük zaten teslim edilmiş.");
            if (o.Bos("teslim_alan_ad") && o.Bos("imza")) throw new Hata("Teslim alan adı ya da imzası girilmeli.");
            // The delivered quantity defaults to the load's weight.
            if (o["teslim_miktar"] == null) o["teslim_miktar"] = y["agirlik_kg"];
            // A partial delivery always sets the missing/damaged flag.
            if (tur == "kismi_teslim") o["eksik_hasar"] = 1;
        }
        else if (tur is "bekleme_basladi" or "bekleme_bitti" && d == "planlandi") throw Red(s, "sefer_no", "sefer yola çıkmadı; önce yükleme kaydını girin.");
        // A stop needs an open waiting period before it for the same trip and load.
        if (tur == "bekleme_bitti" && !BeklemeAcik(app, o)) throw new Hata("Önce \"Bekleme başladı\" kaydı girilmeli.");
        // KVKK: konum izni olmayan şoförün konumu saklanmaz.
        if (!o.Bos("sofor_id") && app.Bul("sofor", o.Tam("sofor_id")) is { } so && so["kvkk_konum_onay"] != null && !Evet(so["kvkk_konum_onay"]))
            o["enlem"] = o["boylam"] = null;
    }

    static bool BeklemeAcik(Uygulama app, Kayit o)
    {
        var t = Zaman(o["olay_zamani"]);
        // Among the other start/stop events of the same trip and load (0 for none), the latest at
        // or before this event's time decides: a start means waiting is open.
        return app.Db.Satirlar("SELECT * FROM `teslim_kaydi` WHERE `sefer_id` = ? AND COALESCE(`yuk_id`, 0) = ? AND `id` <> ? AND `olay_turu` IN ('bekleme_basladi', 'bekleme_bitti') ORDER BY `olay_zamani`, `id`",
                o.Tam("sefer_id"), o.Tam("yuk_id"), o.Id)
            .LastOrDefault(e => Zaman(e["olay_zamani"]) <= t)?.Metin("olay_turu") == "bekleme_basladi";
    }

    public static void OlaySonra(Kayit o, Kayit? eski, Uygulama app)
    {
        long sid = o.Tam("sefer_id");
        if (o.Metin("olay_turu") == "yukleme")
        {
            // An event without a load id loads every planned load of the trip; otherwise only the
            // named load moves to yuklendi.
            foreach (var y in SeferYukleri(app, sid).Where(y => y.Metin("durum") == "planlandi" && (o.Bos("yuk_id") || y.Id == o.Tam("yuk_id"))))
                app.Db.Guncelle("yuk", new Kayit { ["durum"] = "yuklendi" }, y.Id);
        }
        SeferYenile(app, sid);
        // When an event moves to another trip, the old trip is recomputed as well.
        if (eski != null && eski.Tam("sefer_id") != sid) SeferYenile(app, eski.Tam("sefer_id"));
    }

    public static void OlaySilOnce(Kayit o, Uygulama app)
    {
        // Events of closed trips cannot be deleted.
        if (app.Bul("sefer", o.Tam("sefer_id")) is { } s && s.Metin("durum") == "kapandi") throw Red(s, "sefer_no", "kapanmış seferin olay kaydı silinemez.");
        // Delivery and waiting events of invoiced loads are kept; loading and incident events can
        // still be deleted.
        if (o.Metin("olay_turu") is not ("yukleme" or "hasar" or "ariza" or "kaza" or "mola") && app.Bul("yuk", o.Tam("yuk_id"))?.Metin("durum") == "faturalandi")
            throw new Hata("Faturalanmış yükün teslim ve bekleme kayıtları silinemez.");
    }

    // Silinen olayın etkisi geri alınır (SeferYenile: teslim silinirse yük yeniden yüklendi, son yükleme silinirse sefer planlandı).
    public static void OlaySilSonra(Kayit o, Uygulama app)
    {
        long sid = o.Tam("sefer_id");
        if (o.Metin("olay_turu") is "bekleme_basladi" or "bekleme_bitti")
        {
            // All events of the trip are read after the deletion, so the deleted waiting event is
            // no longer counted.
            var olaylar = app.Db.Satirlar("SELECT * FROM `teslim_kaydi` WHERE `sefer_id` = ?", sid);
            var yukler = SeferYukleri(app, sid);
            // zorla recomputes the waiting charge even when no waiting event remains, resetting it
            // to 0. An event without a load only affects a single-load trip.
            foreach (var y in yukler.Where(y => o.Bos("yuk_id") ? yukler.Count == 1 : y.Id == o.Tam("yuk_id"))) YukOlaylariniYaz(app, y, olaylar, yukler.Count == 1, true);
        }
        // Other derived data, including the load status after a deleted delivery, is rebuilt by
        // SeferYenile.
        SeferYenile(app, sid);
    }

    // ---------------- Sefer masrafı ----------------

    public static void MasrafOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        if (!m.Bos("sefer_id"))
        {
            var s = app.Bul("sefer", m.Tam("sefer_id")) ?? throw new Hata("Sefer bulunamadı.");
            // On closed or cancelled trips, only edits leaving the money, type, approval and litre
            // fields unchanged are accepted.
            if (s.Metin("durum") is "kapandi" or "iptal" && (eski == null || Degisti(m, eski, "sefer_id", "tutar_kdv_dahil", "kdv_orani", "masraf_turu", "onay_durumu", "litre")))
                throw Red(s, "sefer_no", "kapanmış ya da iptal edilmiş sefere masraf girilemez.");
            // Vehicle and driver default to those of the trip, so the fuel check and driver
            // advance balance can find them.
            if (m.Bos("arac_id")) m["arac_id"] = s["arac_id"];
            if (m.Bos("sofor_id")) m["sofor_id"] = s["sofor_id"];
        }
        // The VAT rate defaults to the sector setting, 20 when unset.
        if (m["kdv_orani"] == null) m["kdv_orani"] = Cevir.Ondalik(app.SektorAyar("kdv_orani", 20));
        foreach (var (alan, deger) in new[] { ("islem_zamani", ZamanMetin(Simdi)), ("masraf_turu", "diger"), ("onay_durumu", "onaylandi"), ("kaynak", "elle") })
        {
            if (m.Bos(alan)) m[alan] = deger;
        }
        // Suspicious expenses are only ever flagged here, never cleared.
        if (Supheli(app, m)) m["supheli"] = 1;
    }

    // Depodan fazla litre, litre fiyatı güncel motorinden %20'den çok sapan yakıt ya da aynı fiş no ve tutarla ikinci kayıt.
    static bool Supheli(Uygulama app, Kayit m)
    {
        decimal litre = m.Ondalik("litre"), tutar = m.Ondalik("tutar_kdv_dahil"), motorin = app.SektorAyarOndalik("guncel_motorin", 0);
        if (m.Metin("masraf_turu") == "yakit" && litre > 0 && (app.Bul("arac", m.Tam("arac_id"))?.Ondalik("depo_litre") is > 0 and var depo && litre > depo
            || motorin > 0 && Math.Abs(tutar / litre - motorin) / motorin > 0.2m)) return true;
        // A second expense with the same receipt number and amount is suspicious, whatever its
        // type.
        return !m.Bos("fis_no") && VarMi(app, "SELECT COUNT(*) FROM `sefer_masraf` WHERE `fis_no` = ? AND `tutar_kdv_dahil` = ? AND `id` <> ?", m.Metin("fis_no"), tutar, m.Id);
    }

    public static void MasrafSonra(Kayit m, Kayit? eski, Uygulama app)
    {
        // Both the current and the previous trip are refreshed when an expense moves between
        // trips.
        foreach (var sid in new[] { m.Tam("sefer_id"), eski?.Tam("sefer_id") ?? 0 }.Where(x => x != 0).Distinct()) SeferYenile(app, sid);
    }

    public static void MasrafSilOnce(Kayit m, Uygulama app)
    {
        // Expenses of closed trips cannot be deleted; cancelled trips still allow it.
        if (app.Bul("sefer", m.Tam("sefer_id")) is { } s && s.Metin("durum") == "kapandi") throw Red(s, "sefer_no", "kapanmış seferin masrafı silinemez.");
    }

    // ---------------- Fatura ----------------

    public static void FaturaOnce(Kayit f, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        string ed = eski?.Metin("durum") ?? "";
        if (f.Bos("durum")) f["durum"] = "taslak";
        string d = f.Metin("durum");
        // A change to the items, customer or date counts as a content change.
        bool icerik = kalemler != null || Degisti(f, eski, "cari_id", "fatura_tarihi");
        // A cancelled invoice stays cancelled and unchanged.
        if (ed == "iptal" && (d != "iptal" || icerik)) throw Red(f, "fatura_no", "iptal edilmiş fatura değiştirilemez.");
        // An issued invoice can only be cancelled, not returned to draft or edited.
        if (ed == "kesildi" && d == "taslak") throw Red(f, "fatura_no", "kesilmiş fatura taslağa alınamaz; iptal edin.");
        if (ed == "kesildi" && icerik) throw Red(f, "fatura_no", "kesilmiş fatura değiştirilemez; iptal edin.");
        // Cancellation is refused while any collection is recorded against the invoice.
        if (d == "iptal" && ed != "iptal" && FaturaTahsil(app, f.Id) > 0) throw Red(f, "fatura_no", "tahsilatı olan fatura iptal edilemez.");
        var cari = app.Bul("cari", f.Tam("cari_id")) ?? throw new Hata("Faturanın carisini seçin.");
        if (f.Bos("fatura_tarihi")) f["fatura_tarihi"] = GunMetin(Saat.Bugun);
        var tarih = Zaman(f["fatura_tarihi"]) ?? throw new Hata("Fatura tarihi geçersiz.");
        if (eski == null && f.Bos("fatura_no")) f["fatura_no"] = YeniNo(app, "fatura", "fatura_no", "FT");
        foreach (var (alan, deger) in new[] { ("entegrator_durumu", "bekliyor"), ("tevkifat", "otomatik"), ("senaryo", "ticari"), ("belge_tipi", Evet(cari["efatura_mukellefi"]) ? "e_fatura" : "e_arsiv") })
        {
            if (f.Bos(alan)) f[alan] = deger;
        }
        // The due date follows the customer's payment days, and is recomputed when the date or
        // customer changes: a 30-day customer invoiced on the 1st is due on the 31st.
        if (f.Bos("vade_tarihi") || eski != null && Degisti(f, eski, "fatura_tarihi", "cari_id")) f["vade_tarihi"] = GunMetin(tarih.AddDays(cari.Tam("vade_gun")));

        // Without submitted items, an existing invoice is recomputed from its stored items.
        var liste = kalemler ?? (eski == null ? new List<Kayit>() : app.Kalemler("fatura", f.Id));
        decimal ara = 0, kdv = 0;
        foreach (var k in liste)
        {
            if (k["miktar"] == null) k["miktar"] = 1;
            if (k["kdv_orani"] == null) k["kdv_orani"] = Cevir.Ondalik(app.SektorAyar("kdv_orani", 20));
            // Line amount and VAT are rounded per line, then summed, so totals match the lines.
            k["tutar"] = Yuvarla(k.Ondalik("miktar") * k.Ondalik("birim_fiyat"));
            k["kdv_tutar"] = Yuvarla(k.Ondalik("tutar") * k.Ondalik("kdv_orani") / 100);
            ara += k.Ondalik("tutar");
            kdv += k.Ondalik("kdv_tutar");
        }
        // Cancelled invoices skip the load checks, because their loads are released afterwards.
        if (d != "iptal") FaturaYukleri(app, f, liste);
        // 2/10 tevkifat: carisi tevkifatlı ve KDV dahil toplamı alt sınıra ulaşan faturada KDV'nin payı alıcıca ödenir.
        bool tevkifat = f.Metin("tevkifat") != "yok" && Evet(cari["tevkifat_uygula"]) && ara + kdv >= app.SektorAyarOndalik("tevkifat_alt_sinir", 12000);
        long pay = tevkifat ? app.SektorAyarTam("tevkifat_pay", 2) : 0;
        // The withheld share is kdv × pay / 10: with VAT 3000 and pay 2, 600 is withheld and the
        // payable total falls by 600.
        decimal tevkif = Yuvarla(kdv * pay / 10), odenecek = ara + kdv - tevkif;
        (f["kdv_tutari"], f["tevkifat_pay"], f["tevkif_edilen_kdv"], f["odenecek_tutar"]) = (kdv, pay, tevkif, odenecek);
        // The remaining amount is 0 when cancelled, the full payable amount in draft, and payable
        // minus collections once issued.
        f["kalan"] = d == "iptal" ? 0 : d == "taslak" ? odenecek : odenecek - FaturaTahsil(app, f.Id);
    }

    // Kalemdeki her yük başka faturada olmamalı, aynı cariye ait, teslim edilmiş olmalı.
    static void FaturaYukleri(Uygulama app, Kayit f, List<Kayit> kalemler)
    {
        // Item lines without a load are ignored, and each load is checked once.
        foreach (var id in kalemler.Select(k => k.Tam("yuk_id")).Where(id => id != 0).Distinct())
        {
            var y = app.Bul("yuk", id) ?? throw new Hata("Fatura kalemindeki yük bulunamadı.");
            long fid = y.Tam("fatura_id");
            // A load on another invoice, or marked invoiced without an invoice id, is refused;
            // loads already on this invoice pass.
            if ((fid != 0 || y.Metin("durum") == "faturalandi") && fid != f.Id)
                throw Red(y, "yuk_no", $"yük zaten faturalanmış ({(fid != 0 ? app.Bul("fatura", fid)?.Metin("fatura_no") : null) ?? "başka fatura"}).");
            // Only delivered loads (or loads already invoiced by this invoice) can be invoiced.
            if (y.Metin("durum") is not ("teslim_edildi" or "faturalandi")) throw Red(y, "yuk_no", "teslim edilmemiş yük faturalanamaz.");
        }
    }

    // Faturadaki yükler faturalandı (taslak da kilitler); faturadan çıkan ya da iptal edilen faturanın yükleri serbest kalır.
    public static void FaturaSonra(Kayit f, Kayit? eski, Uygulama app)
    {
        bool iptal = f.Metin("durum") == "iptal";
        // A cancelled invoice keeps no loads, so all its loads fall to the release step below.
        var idler = app.Kalemler("fatura", f.Id).Select(k => k.Tam("yuk_id")).Where(id => id != 0 && !iptal).ToHashSet();
        // Even a draft invoice locks its loads as faturalandi.
        foreach (var id in idler) app.Db.Guncelle("yuk", new Kayit { ["fatura_id"] = f.Id, ["durum"] = "faturalandi" }, id);
        // Loads that were linked but are no longer on the invoice go back to teslim_edildi.
        foreach (var y in app.Db.Satirlar("SELECT `id` FROM `yuk` WHERE `fatura_id` = ?", f.Id).Where(y => !idler.Contains(y.Id)))
            app.Db.Guncelle("yuk", new Kayit { ["fatura_id"] = null, ["durum"] = "teslim_edildi" }, y.Id);
        CariFaturaYenile(app, f.Tam("cari_id"));
        // When the customer changed, the old customer's invoices are recomputed too.
        if (eski != null && eski.Tam("cari_id") != f.Tam("cari_id")) CariFaturaYenile(app, eski.Tam("cari_id"));
    }

    public static void FaturaSilOnce(Kayit f, Uygulama app)
    {
        // Issued invoices must be cancelled instead of deleted.
        if (f.Metin("durum") == "kesildi") throw Red(f, "fatura_no", "kesilmiş fatura silinemez; iptal edin.");
        if (FaturaTahsil(app, f.Id) > 0) throw Red(f, "fatura_no", "tahsilatı olan fatura silinemez.");
        // Loads of the deleted invoice are released back to teslim_edildi.
        foreach (var y in app.Db.Satirlar("SELECT `id` FROM `yuk` WHERE `fatura_id` = ?", f.Id))
            app.Db.Guncelle("yuk", new Kayit { ["fatura_id"] = null, ["durum"] = "teslim_edildi" }, y.Id);
    }

    /// <summary>
    /// Sums only collections tied to this invoice; unlinked payments are not included.
    /// </summary>
    public static decimal FaturaTahsil(Uygulama app, long faturaId) =>
        Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `fatura_id` = ? AND `hareket_tipi` = 'tahsilat'", faturaId));

    // Saklı kalan: taslakta ödenecek tutar, iptalde 0, kesilmişte açık faturalar listesindeki kalan (bağsız tahsilat en eski vadeden düşülür).
    static void CariFaturaYenile(Uygulama app, long cariId)
    {
        // Open remaining amounts per invoice come from CariAcikFaturalar.
        var acik = CariAcikFaturalar(app, cariId).ToDictionary(a => a.Id, a => a.Kalan);
        foreach (var f in app.Db.Satirlar("SELECT `id`, `durum`, `odenecek_tutar`, `kalan` FROM `fatura` WHERE `cari_id` = ?", cariId))
        {
            // Issued invoices missing from the open list, for example fully paid ones, get 0.
            decimal kalan = f.Metin("durum") switch { "iptal" => 0, "taslak" => f.Ondalik("odenecek_tutar"), _ => acik.GetValueOrDefault(f.Id) };
            // Only changed or empty remaining amounts are written.
            if (f["kalan"] == null || !Ayni(kalan, f["kalan"])) app.Db.Guncelle("fatura", new Kayit { ["kalan"] = kalan }, f.Id);
        }
    }

    // ---------------- Kasa ----------------

    public static void KasaOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // A movement tied to an invoice defaults to a collection.
        if (h.Bos("hareket_tipi") && !h.Bos("fatura_id")) h["hareket_tipi"] = "tahsilat";
        var tip = h.Metin("hareket_tipi");
        if (h.Bos("tarih")) h["tarih"] = GunMetin(Saat.Bugun);
        if (tip == "tahsilat" && !h.Bos("fatura_id"))
        {
            var f = app.Bul("fatura", h.Tam("fatura_id")) ?? throw new Hata("Fatura bulunamadı.");
            // Collections can only be recorded against issued invoices.
            if (f.Metin("durum") != "kesildi") throw Red(f, "fatura_no", "yalnız kesilmiş faturaya tahsilat girilir.");
            if (h.Bos("cari_id")) h["cari_id"] = f["cari_id"];
            // When editing an existing collection on the same invoice, its old amount is added
            // back, so the limit is the true remaining amount.
            var kalan = f.Ondalik("odenecek_tutar") - FaturaTahsil(app, f.Id) + (eski?.Metin("hareket_tipi") == "tahsilat" && eski.Tam("fatura_id") == f.Id ? eski.Ondalik("tutar") : 0);
            // A tolerance of 0.005 absorbs rounding: 1000.004 against 1000 remaining passes.
            if (h.Ondalik("tutar") > kalan + 0.005m) throw Red(f, "fatura_no", $"tahsilat faturanın kalanını ({Tr.ParaBicim(kalan, "₺")}) aşıyor.");
        }
        // Driver advance and refund movements take the trip's driver when none is given.
        if (tip is "sofor_avans" or "sofor_iade" && h.Bos("sofor_id"))
            h["sofor_id"] = h.Bos("sefer_id") ? null : app.Bul("sefer", h.Tam("sefer_id"))?["sofor_id"];
        // Only collections and driver refunds count as cash in; everything else stores 0.
        h["giris"] = tip is "tahsilat" or "sofor_iade" ? h.Ondalik("tutar") : 0;
    }

    public static void KasaSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        // Balances are refreshed for the customer of both the new and the old collection, so
        // moving a collection between customers updates both.
        foreach (var c in new[] { h, eski }.Where(k => k?.Metin("hareket_tipi") == "tahsilat").Select(k => k!.Tam("cari_id")).Distinct()) CariFaturaYenile(app, c);
    }

    public static void KasaSilSonra(Kayit h, Uygulama app)
    {
        // Deleting a collection refreshes its customer's invoice balances.
        if (h.Metin("hareket_tipi") == "tahsilat") CariFaturaYenile(app, h.Tam("cari_id"));
    }

    // Alacak (+) / borç (−): kesilen faturalar − tahsilat + ödeme − taşeron navlunları − veresiye alınan masraflar.
    public static decimal CariBakiye(Uygulama app, long cariId) => Yuvarla(app.Db.DegerOndalik(
        "SELECT COALESCE((SELECT SUM(`odenecek_tutar`) FROM `fatura` WHERE `cari_id` = ? AND `durum` = 'kesildi'), 0)" +
        " - COALESCE((SELECT SUM(CASE `hareket_tipi` WHEN 'tahsilat' THEN `tutar` WHEN 'odeme' THEN -`tutar` ELSE 0 END) FROM `kasa_hareket` WHERE `cari_id` = ?), 0)" +
        " - COALESCE((SELECT SUM(`taseron_navlun`) FROM `sefer` WHERE `taseron_cari_id` = ? AND `calisma_sekli` = 'taseron' AND `durum` IN ('tamamlandi', 'kapandi')), 0)" +
        " - COALESCE((SELECT SUM(`tutar_kdv_dahil`) FROM `sefer_masraf` WHERE `tedarikci_id` = ? AND `odeme_sekli` = 'cari_veresiye' AND COALESCE(`onay_durumu`, '') <> 'reddedildi'), 0)",
        cariId, cariId, cariId, cariId));

    // Şoförün üzerindeki avans: avans − iade − şoförün nakit ödediği reddedilmemiş masraflar (eksi: firma şoföre borçlu).
    public static decimal SoforAvans(Uygulama app, long soforId) => Yuvarla(app.Db.DegerOndalik(
        "SELECT COALESCE((SELECT SUM(CASE `hareket_tipi` WHEN 'sofor_avans' THEN `tutar` WHEN 'sofor_iade' THEN -`tutar` ELSE 0 END) FROM `kasa_hareket` WHERE `sofor_id` = ?), 0)" +
        " - COALESCE((SELECT SUM(`tutar_kdv_dahil`) FROM `sefer_masraf` WHERE `sofor_id` = ? AND `odeme_sekli` = 'sofor_nakit' AND COALESCE(`onay_durumu`, '') <> 'reddedildi'), 0)",
        soforId, soforId));
}
