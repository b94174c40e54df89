// Stand-in for the CY framework (CY.Arayuz): the host — start, first run, sign-in, theme, and --ekran screenshots.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var m = sektor.Marka;
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema(wpf.Resources, m.Renk);
        var d = new Davranis();
        sektor.Davranislar(d);
        int e = Array.IndexOf(args, "--ekran");
        if (e >= 0) return Ekranlar(sektor, d, e + 1 < args.Length ? args[e + 1] : "ekran");

        string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), m.AsciiAd);
        Directory.CreateDirectory(klasor);
        var app = Uygulama.Ac(Path.Combine(klasor, m.AsciiAd + ".db"), d);
        // Sayfaların try'ı dışında (ör. bir buton) atılan hata programı kapatmaz: sayfa hataları gibi gösterilir.
        wpf.DispatcherUnhandledException += (_, a) => { a.Handled = true; KayitIslemleri.HataGoster(app, a.Exception); };
        if (app.SektorAyarMetin("firma_adi", "").Length == 0 && !IlkAcilis(sektor, app)) return 0;
        if (!GirisYap(sektor, app)) return 0;
        var p = new AnaPencere(sektor, app);
        p.Closed += (_, _) => wpf.Shutdown();
        return wpf.Run(p);
    }

    static void Tema(ResourceDictionary r, string renk)
    {
        void F(string ad, string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex); b.Freeze(); r[ad] = b; }
        F("AccentBrush", string.IsNullOrEmpty(renk) ? "#2563eb" : renk);
        F("DangerBrush", "#dc2626"); F("DangerLightBrush", "#fee2e2"); F("WarnBrush", "#b45309");
        F("CardAltBrush", "#f8fafc"); F("LineBrush", "#e5e7eb"); F("LineStrongBrush", "#9ca3af");
    }

    internal static Window Pencere(string baslik, UIElement icerik, double genislik = 460) => new()
    {
        Title = baslik, Width = genislik, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        ResizeMode = ResizeMode.NoResize, Content = new Border { Padding = new Thickness(24), Child = icerik },
    };

    // Pencerenin kırmızı hata satırı.
    internal static TextBlock HataSatiri()
    {
        var t = Ui.Yazi("", false, 12.5, false, true);
        t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        return t;
    }

    // islem'i çalıştırır; hata iletisi hata satırına yazılır (Hata değilse günlüğe de).
    internal static bool Dene(Uygulama app, TextBlock hata, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Exception ex)
        {
            if (ex is not Hata) app.GunlukYaz(ex.ToString());
            hata.Text = ex.Message;
            return false;
        }
    }

    internal static StackPanel Etiketli(string etiket, Control kutu) => Ui.Dikey(4, Ui.Yazi(etiket, true, 12.5), kutu);

    static StackPanel Tanitim(ArayuzSektoru s, string alt)
    {
        var ad = Ui.Yazi(s.Marka.Ad, false, 22, true);
        ad.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var y = Ui.Dikey(6, ad, Ui.Yazi(alt, true, 13, false, true));
        foreach (var madde in s.Marka.GirisMaddeleri) y.Children.Add(Ui.Yazi("• " + madde[(madde.IndexOf('|') + 1)..], false, 12.5, false, true));
        return y;
    }

    // İlk açılış: firma elle ya da demo firma; her durumda ilk yonetici hesabı.
    static bool IlkAcilis(ArayuzSektoru s, Uygulama app)
    {
        var firma = Ui.Metin(s.FirmaEtiketi, null, s.FirmaOrnegi);
        var ad = Ui.Metin("Yönetici ad soyad");
        var eposta = Ui.Metin("Yönetici e-posta");
        var sifre = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        var hata = HataSatiri();
        Window w = null;
        bool tamam = false;
        void Kur(bool demo)
        {
            string f = demo ? s.DemoFirmaAdi : firma.Deger.Trim();
            if (f.Length == 0 || !eposta.Deger.Contains('@') || sifre.Password.Length < 6)
            {
                hata.Text = (demo ? "" : s.FirmaEtiketi + ", ") + "yönetici e-postası ve en az 6 karakterli şifre gerekli.";
                return;
            }
            if (Dene(app, hata, () => app.Db.Islem(() =>
                {
                    app.KullaniciOlustur(ad.Deger.Trim().Length > 0 ? ad.Deger.Trim() : "Yönetici", eposta.Deger.Trim(), sifre.Password, "yonetici");
                    if (demo) app.Davranis.DemoYukleyici?.Invoke(app);
                    if (app.SektorAyarMetin("firma_adi", "").Length == 0) app.AyarYaz("firma_adi", f);
                })))
            {
                tamam = true;
                w.Close();
            }
        }
        w = Pencere(s.Marka.Ad + " · İlk açılış", Ui.Dikey(12, Tanitim(s, s.GirisBasligi), firma, ad, eposta, Etiketli("Şifre", sifre), hata,
            Ui.Yatay(8, Ui.Buton("Firmayı kur", "ana", "onay", () => Kur(false)), Ui.Buton("Demo firmasıyla dene", "ikincil", "kutu", () => Kur(true), s.DemoFirmaAdi))), 520);
        w.ShowDialog();
        return tamam;
    }

    static bool GirisYap(ArayuzSektoru s, Uygulama app)
    {
        var eposta = Ui.Metin("E-posta");
        var sifre = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        var hata = HataSatiri();
        Window w = null;
        bool tamam = false;
        var giris = Ui.Buton("Giriş yap", "ana", "onay", () =>
        {
            if (app.Kimlik.Giris(eposta.Deger.Trim(), sifre.Password)) { tamam = true; w.Close(); }
            else hata.Text = "E-posta veya şifre hatalı.";
        });
        giris.IsDefault = true;
        w = Pencere(s.Marka.Ad + " · Giriş", Ui.Dikey(12, Tanitim(s, s.GirisBasligi), Ui.Yazi(app.SektorAyarMetin("firma_adi", ""), false, 14, true),
            eposta, Etiketli("Şifre", sifre), hata, giris), 520);
        w.ShowDialog();
        return tamam;
    }

    // --ekran <klasor>: yeni demo veritabanının her senaryosu <klasor>/<ad>.png olarak çizilir.
    static int Ekranlar(ArayuzSektoru s, Davranis d, string hedef)
    {
        string gecici = Path.Combine(Path.GetTempPath(), s.Marka.AsciiAd + "-ekran-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(gecici);
        Directory.CreateDirectory(hedef);
        var app = Uygulama.Ac(Path.Combine(gecici, s.Marka.AsciiAd + ".db"), d);
        d.DemoYukleyici?.Invoke(app);
        var p = new AnaPencere(s, app) { Width = 1440, Height = 900 };
        p.Show();
        int hata = 0;
        foreach (var e in s.EkranSenaryolari(app).ToList())
        {
            try
            {
                p.Hedef(e.Hedef, new Dictionary<string, string>(e.Parametreler));
                p.Dispatcher.Invoke(() => p.UpdateLayout(), DispatcherPriority.ApplicationIdle);
                var kok = (FrameworkElement)p.Content;
                var bmp = new RenderTargetBitmap((int)kok.ActualWidth, (int)kok.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(kok);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using var f = File.Create(Path.Combine(hedef, e.Ad + ".png"));
                png.Save(f);
            }
            catch (Exception ex)
            {
                hata++;
                Console.Error.WriteLine(e.Ad + ": " + ex.Message);
                app.GunlukYaz(e.Ad + ": " + ex);
            }
        }
        p.Close();
        return hata == 0 ? 0 : 1;
    }
}
