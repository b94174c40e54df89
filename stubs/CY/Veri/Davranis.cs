// Stand-in for the CY framework (CY.Veri): the sector's registry of rules, hooks, computed columns, pages, documents and tests.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kayıtları. Sayfa/pano/detay temsilcileri object döndürür: kayıt sırasında WPF tipi yok.</summary>
public class Davranis
{
    public readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object> Hesap)>> Sanallar = new();
    public readonly Dictionary<string, List<Func<Kayit, Uygulama, object>>> DetayEkleri = new();
    public readonly Dictionary<string, Func<Kayit, Uygulama, string>> SatirRenkleri = new();
    public readonly Dictionary<string, Func<Uygulama, Kosul>> ListeKosullari = new();
    public readonly Dictionary<(string Varlik, int No), Func<Kayit, Uygulama, bool>> IslemKosullari = new();
    public readonly SortedDictionary<int, Func<Uygulama, object>> Panolar = new();
    public readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar = new(), Raporlar = new();
    public readonly Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari = new();
    public readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari = new();
    public Action<Uygulama>? DemoYukleyici;
    public readonly List<(string Ad, Action<Uygulama> Govde)> Testler = new();

    public readonly Dictionary<string, List<Action<Kayit, Kayit, Uygulama, List<Kayit>>>> KaydetOnceler = new(), KaydetSonralar = new();
    public readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler = new(), SilSonralar = new();
    public readonly Dictionary<string, Dictionary<string, Func<Uygulama, object>>> Varsayilanlar = new();

    static void Ekle<T>(Dictionary<string, List<T>> d, string anahtar, T deger)
    {
        if (!d.TryGetValue(anahtar, out var l)) d[anahtar] = l = new List<T>();
        l.Add(deger);
    }

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object> hesap) => Ekle(Sanallar, varlik, (alan, hesap));
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object> ciz) => Ekle(DetayEkleri, varlik, ciz);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string> renk) => SatirRenkleri[varlik] = renk;
    public void KaydetOnce(string varlik, Action<Kayit, Kayit, Uygulama, List<Kayit>> kanca) => Ekle(KaydetOnceler, varlik, kanca);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit, Uygulama, List<Kayit>> kanca) => Ekle(KaydetSonralar, varlik, kanca);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Ekle(SilOnceler, varlik, kanca);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> kanca) => Ekle(SilSonralar, varlik, kanca);

    public void Varsayilan(string varlik, string alan, Func<Uygulama, object> deger)
    {
        if (!Varsayilanlar.TryGetValue(varlik, out var d)) Varsayilanlar[varlik] = d = new();
        d[alan] = deger;
    }

    public void IslemKosulu(string varlik, int islemNo, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(varlik, islemNo)] = kosul;
    public void ListeKosul(string varlik, Func<Uygulama, Kosul> kosul) => ListeKosullari[varlik] = kosul;
    public void PanoOzel(int sira, Func<Uygulama, object> ciz) => Panolar[sira] = ciz;
    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[kod] = ciz;
    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object> ciz) => Sayfalar[kod] = ciz;
    public void BelgeKosulu(string belgeKodu, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belgeKodu] = kosul;
    public void BelgeYaz(string belgeKodu, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilari[belgeKodu] = yaz;
    public void Test(string ad, Action<Uygulama> test) => Testler.Add((ad, test));

    /// <summary>Demo yükleyici; her yüklemede Demo'nun rastgele üreteci aynı tohumla başlar.</summary>
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = app =>
    {
        CY.Veri.Demo.Sifirla();
        yukle(app);
    };
}
