using CY.Belge;
using CY.Veri;
using Xunit;

namespace YukSeferPro.Tests;

/// <summary>Yol emri ve POD: sektörün kayıtlı belge yazıcıları, BelgeYazici.Uret yolundan (Gezgin.Yazdir'ın ürettiği HTML).</summary>
public class BelgeTestleri
{
    /// <summary>
    /// Escapes the four characters the document HTML encodes. "&amp;" is replaced first so the
    /// entities added afterwards are not escaped again.
    /// </summary>
    static string H(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    [Fact]
    public void Yol_emri_seferi_araci_soforu_ve_yukleri_tasir()
    {
        var app = Ortam.Demo();
        var s = app.Listele("sefer", new Kosul { ["durum"] = "yolda" }).First();
        // Two driver documents, one with no end date and one that ended 400 days ago. The expected
        // cells checked at the end depend on these belge_no values.
        foreach (var (tur, no, bitis) in new[] { ("psikoteknik", "PT-SURESIZ", (string?)null), ("takograf_indirme", "TK-GECMIS", Ys.GunMetin(Saat.Bugun.AddDays(-400))) })
            app.Kaydet("evrak", new Kayit { ["ait_oldugu"] = "sofor", ["sofor_id"] = s["sofor_id"], ["evrak_turu"] = tur, ["belge_no"] = no, ["bitis_tarihi"] = bitis, ["sefer_engeli"] = "hayir" });
        var html = BelgeYazici.Uret(app, "sefer", s.Id, "yol-emri");
        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<b>" + s.Metin("sefer_no") + "</b>", html);
        // A trailer is optional, so plates are checked only for the vehicle ids the trip has.
        foreach (var arac in new[] { "arac_id", "dorse_id" }.Where(a => !s.Bos(a)))
            Assert.Contains(app.Bul("arac", s.Tam(arac))!.Metin("plaka"), html);
        // Names can hold characters the document escapes, so the expectation goes through H.
        Assert.Contains(H(app.Bul("sofor", s.Tam("sofor_id"))!.Metin("ad_soyad")), html);
        Assert.All(app.Listele("yuk", new Kosul { ["sefer_id"] = s.Id }), y => Assert.Contains(y.Metin("yuk_no"), html));
        Assert.Contains("Verilen avans", html);
        // Bitişi boş evrak geçmiş sayılmaz; süresi biten "(geçmiş)" yazılır
        Assert.Contains("<td>PT-SURESIZ</td><td class=\"sag\">—</td>", html);
        Assert.Contains("<td>TK-GECMIS</td><td class=\"sag\">" + Tr.TarihBicim(Saat.Bugun.AddDays(-400)) + " (geçmiş)</td>", html);
    }

    [Fact]
    public void Pod_teslim_edilen_yukun_alicisini_teslim_alani_ve_olaylarini_tasir()
    {
        var app = Ortam.Demo();
        var y = app.Listele("yuk", new Kosul { ["durum"] = "teslim_edildi" }).First();
        var olaylar = app.Listele("teslim_kaydi", new Kosul { ["yuk_id"] = y.Id });
        // Single fails the test unless the delivered load has exactly one full or partial delivery
        // event.
        var teslim = olaylar.Single(o => o.Metin("olay_turu") is "teslim" or "kismi_teslim");
        var html = BelgeYazici.Uret(app, "yuk", y.Id, "pod");
        Assert.Contains(y.Metin("yuk_no"), html);
        Assert.Contains(H(y.Metin("alici_unvan")), html);
        Assert.Contains(H(teslim.Metin("teslim_alan_ad")), html);
        Assert.Contains(teslim.Metin("kayit_no"), html);
        // Every event of the load must appear under its label from Ys.OlayTurleri, escaped like
        // the page.
        Assert.All(olaylar, o => Assert.Contains(H(Ys.OlayTurleri[o.Metin("olay_turu")]), html));
    }

    [Fact]
    public void Kosulu_tutmayan_belge_reddedilir()
    {
        var app = Ortam.Demo();
        var iptal = app.Listele("sefer", new Kosul { ["durum"] = "iptal" }).First();
        Assert.Contains("Yol emri", Assert.Throws<Hata>(() => BelgeYazici.Uret(app, "sefer", iptal.Id, "yol-emri")).Message);
        var yolda = app.Listele("yuk", new Kosul { ["durum"] = "yuklendi" }).First();
        // A load that is only loaded has no delivery, so POD must be refused.
        Assert.Throws<Hata>(() => BelgeYazici.Uret(app, "yuk", yolda.Id, "pod"));
    }

    [Fact]
    public void Imzali_teslimin_imzasi_ve_notu_podda_gorunur()
    {
        var app = Ortam.Demo();
        // The load must be on a trip that is on the road, so a delivery can be recorded against
        // it.
        var y = app.Listele("yuk", new Kosul { ["durum"] = "yuklendi" }).First(k => app.Bul("sefer", k.Tam("sefer_id"))?.Metin("durum") == "yolda");
        // Fixed image bytes. Only their base64 form is compared, inside the data URI.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        // SoforEkrani'nin "Teslimi kaydet" düğmesinin yaptığı kayıt
        app.Kaydet("teslim_kaydi", new Kayit
        {
            ["sefer_id"] = y["sefer_id"], ["yuk_id"] = y.Id, ["olay_turu"] = "teslim", ["olay_zamani"] = Tr.Simdi(),
            ["imza"] = Ys.ImzaKaydet(app, png), ["eksik_hasar"] = 0, ["aciklama"] = "Koli *3* & <ezik>", ["kaynak"] = "sofor_ekrani",
        });
        var html = BelgeYazici.Uret(app, "yuk", y.Id, "pod");
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(png), html);
        Assert.Contains("Koli *3* &amp; &lt;ezik&gt;", html);
    }
}
