// Stand-in for the CY framework (CY.Arayuz): the sector definition, its brand, screen scenarios and a page's context (no WPF here).
using System.Globalization;
using CY.Veri;

namespace CY.Arayuz;

public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma adı";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Demo firma";
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#2563eb";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>Adı olan ekran: verilen parametrelerle açılan hedef "s:kod" (sayfa) ya da "r:kod" (rapor).</summary>
public sealed class EkranSenaryosu(string ad, string hedef, object parametreler)
{
    public string Ad { get; } = ad;
    public string Hedef { get; } = hedef;
    public IReadOnlyDictionary<string, string> Parametreler { get; } = SayfaBaglami.Metinler(parametreler);
}

/// <summary>Sayfaya ya da rapora verilen: parametreleri (metin) ve kendini yeniden çizme yolu.</summary>
public sealed class SayfaBaglami(IDictionary<string, string> parametreler, Action yenile)
{
    public IDictionary<string, string> Parametreler { get; } = parametreler ?? new Dictionary<string, string>();

    public string Al(string ad, string varsayilan = null) => Parametreler.TryGetValue(ad, out var d) ? d : varsayilan;

    public long? Id => long.TryParse(Al("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    public void Yenile() => yenile?.Invoke();

    /// <summary>Anonim nesne (ya da sözlük) değerleri, kültürden bağımsız metinler.</summary>
    public static Dictionary<string, string> Metinler(object parametreler) =>
        Ozellikler(parametreler).ToDictionary(p => p.Ad, p => Convert.ToString(p.Deger, CultureInfo.InvariantCulture));

    internal static IEnumerable<(string Ad, object Deger)> Ozellikler(object o) => o switch
    {
        null => [],
        System.Collections.IDictionary d => d.Keys.Cast<object>().Select(k => (k.ToString(), d[k])).ToList(),
        _ => o.GetType().GetProperties().Select(p => (p.Name, p.GetValue(o))).ToList(),
    };
}
