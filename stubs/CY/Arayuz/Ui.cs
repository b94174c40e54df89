// Stand-in for the CY framework (CY.Arayuz): Ui, the builders of plain WPF elements the pages call
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Ui
{
    static readonly Dictionary<string, Color> Palet = new()
    {
        ["yesil"] = Color.FromRgb(22, 163, 74), ["mavi"] = Color.FromRgb(37, 99, 235), ["kirmizi"] = Color.FromRgb(220, 38, 38),
        ["turuncu"] = Color.FromRgb(234, 88, 12), ["gri"] = Color.FromRgb(107, 114, 128), ["mor"] = Color.FromRgb(124, 58, 237),
        ["sari"] = Color.FromRgb(202, 138, 4), ["turkuaz"] = Color.FromRgb(13, 148, 136)
    };

    internal static SolidColorBrush Firca(string renk, byte alfa = 255)
    {
        var c = Palet.TryGetValue(renk ?? "", out var r) ? r : Palet["gri"];
        var f = new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
        f.Freeze();
        return f;
    }

    internal static readonly SolidColorBrush Soluk = Firca("gri");

    // ---- yazı ----
    public static TextBlock Yazi(string metin, bool ikincil = false, double boyut = 13, bool yariKalin = false, bool sar = false)
    {
        var t = new TextBlock { Text = metin ?? "", FontSize = boyut, TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (yariKalin) t.FontWeight = FontWeights.SemiBold;
        if (ikincil) t.Foreground = Soluk;
        return t;
    }

    public static TextBlock Kalin(string metin)
    {
        var t = Yazi(metin);
        t.FontWeight = FontWeights.Bold;
        return t;
    }

    public static TextBlock HafifYazi(string metin) => Yazi(metin, true);

    // Parçalar: metin ya da soluk (metin, kalin) çifti.
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = Yazi("", sar: true);
        foreach (var p in parcalar)
        {
            t.Inlines.Add(p is (string m, bool k)
                ? new Run(m) { Foreground = Soluk, FontWeight = k ? FontWeights.Bold : FontWeights.Normal }
                : new Run(Convert.ToString(p, CultureInfo.CurrentCulture)));
        }
        return t;
    }

    public static UIElement Baslik(string metin)
    {
        var t = Yazi(metin, false, 16, true, true);
        t.Margin = new Thickness(0, 4, 0, 0);
        return t;
    }

    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin ?? ""));
        h.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        h.Click += (_, _) => tikla?.Invoke();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    public static UIElement IkiSatir(string ust, string alt, bool kalin = false, object ek = null)
    {
        var y = Dikey(1, Yazi(ust, false, 13, kalin, true), Yazi(alt, true, 11.5, false, true));
        if (ek is UIElement e) y.Children.Add(e);
        return y;
    }

    // ---- düzen ----
    // Sonradan Children.Add ile eklenen çocuklarda da aralığını koruyan yığın.
    sealed class Yigin : StackPanel
    {
        public double Aralik;

        protected override void OnVisualChildrenChanged(DependencyObject eklenen, DependencyObject cikan)
        {
            base.OnVisualChildrenChanged(eklenen, cikan);
            if (eklenen is not FrameworkElement fe || Children.IndexOf(fe) <= 0) return;
            var m = fe.Margin;
            fe.Margin = Orientation == Orientation.Vertical ? new Thickness(m.Left, Aralik, m.Right, m.Bottom) : new Thickness(Aralik, m.Top, m.Right, m.Bottom);
        }
    }

    static StackPanel Yigit(Orientation yon, double aralik, UIElement[] ogeler)
    {
        var y = new Yigin { Orientation = yon, Aralik = aralik };
        foreach (var o in ogeler)
        {
            if (o != null) y.Children.Add(o);
        }
        return y;
    }

    public static StackPanel Dikey(double aralik, params UIElement[] ogeler) => Yigit(Orientation.Vertical, aralik, ogeler);

    public static StackPanel Yatay(double aralik, params UIElement[] ogeler) => Yigit(Orientation.Horizontal, aralik, ogeler);

    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik) => Kafes(ogeler, sutun, aralik, minGenislik, false);

    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 16, double minGenislik = 200) => Kafes(ogeler, sutun, aralik, minGenislik, true);

    // Hücre minGenislik'ten dar kalacaksa sütun sayısı düşer; "dengeli" hücreleri satırlara eşit dağıtır.
    static UIElement Kafes(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik, bool dengeli)
    {
        sutun = Math.Max(1, sutun);
        var g = new UniformGrid { Columns = sutun, Margin = new Thickness(0, 0, -aralik, -aralik) };
        foreach (var o in ogeler)
        {
            if (o is FrameworkElement fe) fe.Margin = new Thickness(0, 0, aralik, aralik);
            g.Children.Add(o);
        }
        int n = Math.Max(1, g.Children.Count);
        g.SizeChanged += (_, e) =>
        {
            int c = minGenislik > 0 ? Math.Clamp((int)(e.NewSize.Width / (minGenislik + aralik)), 1, sutun) : sutun;
            if (dengeli) c = (int)Math.Ceiling(n / Math.Ceiling(n / (double)Math.Min(c, n)));
            if (g.Columns != c) g.Columns = c;
        };
        return g;
    }

    internal static void Yerlestir(Grid g, UIElement e, int satir, int sutun, int yayil = 1)
    {
        Grid.SetRow(e, satir);
        Grid.SetColumn(e, sutun);
        Grid.SetColumnSpan(e, Math.Max(1, yayil));
        g.Children.Add(e);
    }

    static Border Kutu(UIElement icerik, double bosluk)
    {
        var b = new Border { Child = icerik, Padding = new Thickness(bosluk), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = Brushes.White };
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return b;
    }

    public static Border Kart(UIElement icerik, string baslik = null, UIElement aksiyon = null)
    {
        if (baslik == null && aksiyon == null) return Kutu(icerik, 16);
        var ust = new DockPanel();
        if (aksiyon != null)
        {
            DockPanel.SetDock(aksiyon, Dock.Right);
            ust.Children.Add(aksiyon);
        }
        var t = Yazi(baslik, false, 15, true, true);
        t.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(t);
        return Kutu(Dikey(12, ust, icerik), 16);
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(8, Yazi(baslik, false, 15, true, true), icerik);

    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string alt = null, Action tikla = null)
    {
        var d = Yazi(deger, false, 22, true);
        d.Foreground = Firca(renk);
        var ic = Dikey(4, Yazi(baslik, true, 12, false, true), d);
        if (!string.IsNullOrEmpty(alt)) ic.Children.Add(Yazi(alt, true, 11.5, false, true));
        var k = Kutu(ic, 14);
        if (tikla != null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseLeftButtonUp += (_, _) => tikla();
        }
        return k;
    }

    public static Border Uyari(string metin, string tur = "uyari")
    {
        var renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", "basari" => "yesil", _ => "turuncu" };
        return new Border
        {
            Child = Yazi(metin, false, 13, false, true), Background = Firca(renk, 0x1e), BorderBrush = Firca(renk, 0x80),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10)
        };
    }

    public static UIElement Bos(string metin, string ikon, UIElement aksiyon = null)
    {
        var t = Yazi(metin, true, 13, false, true);
        t.TextAlignment = TextAlignment.Center;
        var y = Dikey(10, t);
        y.Margin = new Thickness(12, 18, 12, 18);
        if (aksiyon is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        if (aksiyon != null) y.Children.Add(aksiyon);
        return y;
    }

    public static UIElement Ipucu(string metin)
    {
        var b = new Border { Child = Yazi(metin, true, 12, false, true), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8) };
        b.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        return b;
    }

    // ---- denetim ----
    public static Button Buton(string metin, string tur, string ikon, Action tikla, string ipucu = null)
    {
        var b = new Button { Content = metin, Padding = new Thickness(12, 6, 12, 6), ToolTip = ipucu, HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand };
        switch (tur)
        {
            case "ana": b.SetResourceReference(Control.BackgroundProperty, "AccentBrush"); b.Foreground = Brushes.White; break;
            case "basari": b.Background = Firca("yesil"); b.Foreground = Brushes.White; break;
            case "tehlike": b.SetResourceReference(Control.BackgroundProperty, "DangerBrush"); b.Foreground = Brushes.White; break;
            case "hayalet": b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); break;
        }
        b.Click += (_, _) => tikla?.Invoke();
        return b;
    }

    public static Border Rozet(string metin, string renk, bool dolu = false)
    {
        var t = Yazi(metin, false, 11.5, true);
        t.Foreground = dolu ? Brushes.White : Firca(renk);
        return new Border
        {
            Child = t, Background = Firca(renk, dolu ? (byte)255 : (byte)0x22), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
        };
    }

    // Seçenek değerinin şemadaki etiketi ve rengi (şema vermezse gri).
    public static Border SecimRozeti(Uygulama app, string varlik, string alan, object deger)
    {
        var d = Convert.ToString(deger, CultureInfo.InvariantCulture) ?? "";
        if (d.Length == 0) return Rozet("—", "gri");
        return Rozet(app.Goster(varlik, alan, deger), Sema.Renkler(varlik, alan).TryGetValue(d, out var r) ? r : "gri");
    }

    public static UIElement Puan(double puan, string renk, string ipucu = null)
    {
        var bar = new ProgressBar
        {
            Minimum = 0, Maximum = 100, Value = puan, Width = 90, Height = 8, Foreground = Firca(renk), Background = Firca(renk, 0x22),
            BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center
        };
        var y = Yatay(8, bar, Yazi(puan.ToString("0", CultureInfo.CurrentCulture), false, 13, true));
        y.ToolTip = ipucu;
        return y;
    }

    public static UIElement TanimListesi(params (string Etiket, object Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (etiket, deger) in satirlar)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Yerlestir(g, new Border { Child = Yazi(etiket, true, 13, false, true), Padding = new Thickness(0, 3, 16, 3) }, r, 0);
            Yerlestir(g, new Border { Child = Oge(deger, true), Padding = new Thickness(0, 3, 0, 3) }, r, 1);
        }
        return g;
    }

    // Hücre ya da değer: string → yazı, UIElement aynen, null → yok.
    internal static UIElement Oge(object deger, bool sar) => deger switch
    {
        null => null,
        UIElement u => u,
        _ => Yazi(Convert.ToString(deger, CultureInfo.CurrentCulture), false, 13, false, sar)
    };

    public static TabloGorunumu Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object[]> satirlar, IReadOnlyList<object> alt = null, Action<int> tikla = null,
        string bosMetin = "Kayıt bulunamadı.", bool zebra = true, Action<int> acilis = null, bool vurgu = true) =>
        new(sutunlar, satirlar, alt, tikla, bosMetin, zebra, acilis, vurgu);

    // Geniş tablo için yatay kaydırma: genişliği doldurur ama minGenislik'ten hiç daralmaz.
    public static UIElement GenisTablo(UIElement tablo, double minGenislik = 0)
    {
        var sv = new ScrollViewer { Content = tablo, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        if (tablo is FrameworkElement fe)
        {
            fe.HorizontalAlignment = HorizontalAlignment.Left;
            sv.SizeChanged += (_, e) => fe.Width = Math.Max(minGenislik, e.NewSize.Width);
        }
        sv.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled) return;
            e.Handled = true;
            (VisualTreeHelper.GetParent(sv) as UIElement)?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
        };
        return sv;
    }

    // ---- alanlar ----
    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        var g = new Grid();
        for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 4;
        foreach (var (alan, genislik) in alanlar)
        {
            int yayil = genislik switch { AlanGenisligi.Tam => 4, AlanGenisligi.Yarim => 2, _ => 1 };
            if (sutun + yayil > 4)
            {
                satir++;
                sutun = 0;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Yerlestir(g, new Border { Child = alan, Padding = new Thickness(0, 0, 12, 10) }, satir, sutun, yayil);
            sutun += yayil;
        }
        return g;
    }

    internal static void Etiket(Panel p, string etiket, bool zorunlu)
    {
        if (etiket == null) return;
        var t = Yazi(etiket + (zorunlu ? " *" : ""), true, 12, true, true);
        t.Margin = new Thickness(0, 0, 0, 3);
        p.Children.Add(t);
    }

    internal static void Not(Panel p, string ipucu)
    {
        if (string.IsNullOrEmpty(ipucu)) return;
        var t = Yazi(ipucu, true, 11.5, false, true);
        t.Margin = new Thickness(0, 2, 0, 0);
        p.Children.Add(t);
    }

    // Boşken soluk bir yer tutucu gösteren metin kutusu.
    internal static UIElement YerTutucu(TextBox kutu, string metin)
    {
        if (string.IsNullOrEmpty(metin)) return kutu;
        var y = Yazi(metin, true);
        y.Margin = new Thickness(9, 5, 0, 0);
        y.IsHitTestVisible = false;
        y.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => y.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var g = new Grid();
        g.Children.Add(kutu);
        g.Children.Add(y);
        return g;
    }

    public static MetinAlani Metin(string etiket, string deger = null, string yerTutucu = null) => new(etiket, deger, yerTutucu, false);

    public static MetinAlani UzunMetin(string etiket, string deger = null) => new(etiket, deger, null, true);

    public static SayiAlani Sayi(string etiket, decimal? deger = null, int basamak = 0, string yerTutucu = null, bool zorunlu = false, string ipucu = null) =>
        new(etiket, deger, basamak, yerTutucu, zorunlu, ipucu, null);

    public static ParaAlani Para(string etiket, decimal? deger = null, bool zorunlu = false, string yerTutucu = null, string ipucu = null, string sembol = "₺") =>
        new(etiket, deger, zorunlu, yerTutucu, ipucu, sembol);

    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => new() { Content = etiket, IsChecked = deger };

    public static SecimAlani Secim(string etiket, IEnumerable<SecimOgesi> secenekler, string secili = null, string bosMetin = null, bool zorunlu = false, bool arama = true) =>
        new(etiket, secenekler, secili, bosMetin, zorunlu, arama);

    public static TarihAlani Tarih(string etiket, DateTime? deger = null) => new(etiket, deger);
}
