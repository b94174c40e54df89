/*
 * Checks, on the demo firm from Ortam.Demo, that each screen scenario from the sector has the
 * expected target and parameters that name real records in the expected state, and that the route
 * report covers the 365 days up to today.
 */
using CY.Veri;
using Xunit;

namespace YukSeferPro.Tests;

/// <summary>--ekran: demo firmanın ekran senaryoları, sayfaların okuduğu parametre adlarıyla.</summary>
public class EkranTestleri
{
    [Fact]
    public void Ekran_senaryolari_planlama_parsiyel_sofor_ve_guzergah_raporunu_verir()
    {
        var app = Ortam.Demo();
        // The scenarios are keyed by Ad, so two scenarios with the same name would make
        // ToDictionary throw before any assertion runs.
        var s = new YukSeferProSektoru().EkranSenaryolari(app).ToDictionary(e => e.Ad);
        Assert.Equal("s:planlama", s["sayfa-planlama-yuk"].Hedef);
        Assert.Equal("bekliyor", app.Bul("yuk", long.Parse(s["sayfa-planlama-yuk"].Parametreler["yuk"]))!.Metin("durum"));
        var p = s["sayfa-planlama-parsiyel"];
        Assert.Equal(("s:planlama", "sefer"), (p.Hedef, p.Parametreler["v"]));
        Assert.Equal("planlandi", app.Bul("sefer", long.Parse(p.Parametreler["id"]))!.Metin("durum"));
        var sofor = s["sayfa-sofor-ekrani-sofor"];
        Assert.Equal("s:sofor-ekrani", sofor.Hedef);
        Assert.NotNull(app.Bul("sofor", long.Parse(sofor.Parametreler["sofor"])));
        var r = s["rapor-guzergah-yil"];
        Assert.Equal(("r:guzergah", Tr.Bugun()), (r.Hedef, r.Parametreler["bit"]));
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), -365), r.Parametreler["bas"]);
        Assert.True(app.Davranis.Sayfalar.ContainsKey("planlama") && app.Davranis.Sayfalar.ContainsKey("sofor-ekrani") && app.Davranis.Raporlar.ContainsKey("guzergah"));
    }
}
