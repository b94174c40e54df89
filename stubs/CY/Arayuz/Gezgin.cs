// Stand-in for the CY framework (CY.Arayuz): navigation, record operations, messages and a page's result, over the host window.
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfanın döndürdüğü: içerik, başlık aksiyonları ve alt başlık.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string altBaslik = null)
{
    public UIElement Icerik { get; } = icerik;
    public List<UIElement> Aksiyonlar { get; } = [];
    public string AltBaslik { get; set; } = altBaslik;
}

public static class Gezgin
{
    public static void Ac(string varlik, long id) => AnaPencere.Etkin?.Ac(varlik, id);

    public static void Liste(string varlik, object filtre = null) => AnaPencere.Etkin?.Liste(varlik, filtre);

    public static void Sayfa(string kod, object parametreler = null) => AnaPencere.Etkin?.Sayfa(kod, SayfaBaglami.Metinler(parametreler), false);

    public static long? YeniKayit(string varlik, object varsayilanlar = null) => AnaPencere.Etkin?.Form(varlik, null, varsayilanlar);

    public static bool Duzenle(string varlik, long id) => AnaPencere.Etkin?.Form(varlik, id, null) != null;

    /// <summary>Belgenin HTML'ini Klasor/belgeler altına kaydeder ve kabukla açar (oradan yazdırılsın diye).</summary>
    public static void Yazdir(string varlik, long id, string belgeKodu)
    {
        if (AnaPencere.Etkin?.App is not { } app) return;
        KayitIslemleri.Dene(app, () =>
        {
            string html = BelgeYazici.Uret(app, varlik, id, belgeKodu);
            string klasor = Path.Combine(app.Klasor, "belgeler");
            Directory.CreateDirectory(klasor);
            string ad = string.Concat((belgeKodu + "-" + app.GorunumAdi(varlik, id)).Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'));
            string yol = Path.Combine(klasor, ad + ".html");
            File.WriteAllText(yol, html, new UTF8Encoding(true));
            app.Bildir("basari", "Belge kaydedildi: " + yol);
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        });
    }
}

// Burada WPF yok: iletinin gösterilişini ve açık ekranların yenilenişini ana pencere bağlar.
public static class KayitIslemleri
{
    internal static Action<string> Uyarici;
    internal static Action<string, long> Yenileyici;

    /// <summary>islem'i çalıştırır; hata (Hata değilse günlüğe de yazılır) gösterilir ve false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Exception ex)
        {
            HataGoster(app, ex);
            return false;
        }
    }

    /// <summary>Hata durum satırında ve uyarı olarak gösterilir; Hata değilse günlüğe de yazılır.</summary>
    internal static void HataGoster(Uygulama app, Exception ex)
    {
        if (ex is not Hata) app.GunlukYaz(ex.ToString());
        string mesaj = ex is Hata ? ex.Message : "Beklenmeyen hata: " + ex.Message;
        app.Bildir("uyari", mesaj);
        Uyarici?.Invoke(mesaj);
    }

    /// <summary>varlik verisi değişti: onu gösteren açık ekran yeniden çizilir.</summary>
    public static void Duyur(string varlik, long id = 0) => Yenileyici?.Invoke(varlik, id);
}

public static class Ileti
{
    public static void Kopyala(string metin, string bildirim)
    {
        Clipboard.SetText(metin ?? "");
        AnaPencere.Etkin?.App.Bildir("basari", bildirim);
    }

    public static void Baglanti(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static string DosyaSec(string filtre)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filtre };
        return d.ShowDialog(AnaPencere.Etkin) == true ? d.FileName : null;
    }
}
