// Stand-in for the CY framework (CY.Arayuz): the form fields, table columns and the table element Ui builds
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

public enum AlanGenisligi
{
    Tam,
    Yarim,
    Ceyrek
}

public sealed class SecimOgesi(string deger, string metin)
{
    public string Deger { get; } = deger;
    public string Metin { get; } = metin;
    public override string ToString() => Metin;
}

public sealed class MetinAlani : StackPanel
{
    public TextBox Kutu { get; } = new() { Padding = new Thickness(6, 4, 6, 4) };
    public string Deger => Kutu.Text;

    internal MetinAlani(string etiket, string deger, string yerTutucu, bool uzun)
    {
        Ui.Etiket(this, etiket, false);
        Kutu.Text = deger ?? "";
        if (uzun)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 64;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        Children.Add(Ui.YerTutucu(Kutu, yerTutucu));
    }
}

public class SayiAlani : StackPanel
{
    static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    readonly int basamak;
    public TextBox Kutu { get; } = new() { Padding = new Thickness(6, 4, 6, 4), TextAlignment = TextAlignment.Right };

    // Virgül varsa (ya da tam sayı alanıysa) Türkçe "1.234,5" okunur; yoksa "12.5" ondalık noktadır.
    public decimal? Deger
    {
        get
        {
            var t = Kutu.Text.Replace(" ", "");
            var k = t.Contains(',') || basamak == 0 ? TrKultur : CultureInfo.InvariantCulture;
            return decimal.TryParse(t, NumberStyles.Number, k, out var d) ? Math.Round(d, basamak) : (decimal?)null;
        }
    }

    internal SayiAlani(string etiket, decimal? deger, int basamak, string yerTutucu, bool zorunlu, string ipucu, string sembol)
    {
        this.basamak = Math.Max(0, basamak);
        Ui.Etiket(this, etiket, zorunlu);
        Kutu.Text = deger?.ToString(this.basamak == 0 ? "0" : "0." + new string('#', this.basamak), TrKultur) ?? "";
        var kutu = Ui.YerTutucu(Kutu, yerTutucu);
        if (sembol == null) Children.Add(kutu);
        else
        {
            var d = new DockPanel();
            var s = Ui.Yazi(sembol, true);
            s.Margin = new Thickness(6, 0, 0, 0);
            s.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(s, Dock.Right);
            d.Children.Add(s);
            d.Children.Add(kutu);
            Children.Add(d);
        }
        Ui.Not(this, ipucu);
    }
}

public sealed class ParaAlani : SayiAlani
{
    internal ParaAlani(string etiket, decimal? deger, bool zorunlu, string yerTutucu, string ipucu, string sembol)
        : base(etiket, deger, 2, yerTutucu, zorunlu, ipucu, sembol) { }
}

public sealed class OnayAlani : CheckBox
{
    public bool Deger => IsChecked == true;
}

public sealed class SecimAlani : StackPanel
{
    public ComboBox Kutu { get; } = new() { DisplayMemberPath = nameof(SecimOgesi.Metin), Padding = new Thickness(6, 4, 6, 4) };
    public string SeciliDeger => (Kutu.SelectedItem as SecimOgesi)?.Deger;

    // bosMetin boş bir seçenek ekler (SeciliDeger null); arama, seçeneği yazarak bulmayı sağlar.
    internal SecimAlani(string etiket, IEnumerable<SecimOgesi> secenekler, string secili, string bosMetin, bool zorunlu, bool arama)
    {
        Ui.Etiket(this, etiket, zorunlu);
        var bos = bosMetin == null ? null : new SecimOgesi(null, bosMetin);
        if (bos != null) Kutu.Items.Add(bos);
        foreach (var s in secenekler) Kutu.Items.Add(s);
        Kutu.SelectedItem = Kutu.Items.OfType<SecimOgesi>().FirstOrDefault(s => secili != null && s.Deger == secili) ?? bos;
        Kutu.IsEditable = arama;
        Children.Add(Kutu);
    }
}

public sealed class TarihAlani : StackPanel
{
    public DatePicker Kutu { get; } = new();
    public DateTime? Deger => Kutu.SelectedDate;

    internal TarihAlani(string etiket, DateTime? deger)
    {
        Ui.Etiket(this, etiket, false);
        Kutu.SelectedDate = deger;
        Children.Add(Kutu);
    }
}

// Sigdir: sağa yaslı sayı sütunu. Genislik: "Auto", "*", "1.6*" veya piksel. Sar: metni kaydırır.
public sealed record TabloSutunu(string Metin, bool Sigdir = false, string Genislik = "Auto", double MinGenislik = 0, bool Sar = false);

// Tablo: başlık satırı, satırlar (string → yazı, UIElement aynen, null → boş), isteğe bağlı alt satır.
// tikla: satıra tıklama (indeksle); acilis: satıra çift tık; zebra: sırayla gölgeli satırlar; vurgu: fare altındaki satır.
public sealed class TabloGorunumu : Border
{
    static readonly Brush Golge = Ui.Firca("gri", 0x0d), Vurgu = Ui.Firca("mavi", 0x16);
    readonly Grid izgara = new();
    readonly IReadOnlyList<TabloSutunu> sutunlar;

    internal TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object[]> satirlar, IReadOnlyList<object> alt, Action<int> tikla,
        string bosMetin, bool zebra, Action<int> acilis, bool vurgu)
    {
        this.sutunlar = sutunlar;
        foreach (var s in sutunlar) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = Olcu(s.Genislik), MinWidth = s.MinGenislik });
        Satir(sutunlar.Select(s => (object)Ui.Yazi(s.Metin, true, 12, true)).ToList());
        int i = 0;
        foreach (var satir in satirlar ?? [])
        {
            int no = i++;
            var (zemin, hucreler) = Satir(satir);
            if (zebra && no % 2 == 1) zemin.Background = Golge;
            var asil = zemin.Background;
            foreach (var h in hucreler)
            {
                if (vurgu)
                {
                    h.MouseEnter += (_, _) => zemin.Background = Vurgu;
                    h.MouseLeave += (_, _) => zemin.Background = asil;
                }
                if (tikla != null)
                {
                    h.Cursor = Cursors.Hand;
                    h.MouseLeftButtonUp += (_, _) => tikla(no);
                }
                if (acilis != null) h.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) acilis(no); };
            }
        }
        if (i == 0) Satir([Ui.Yazi(bosMetin, true, 13, false, true)], Math.Max(1, sutunlar.Count));
        if (alt != null) Satir(alt);
        Child = izgara;
    }

    static GridLength Olcu(string w) =>
        string.IsNullOrEmpty(w) || w.Equals("Auto", StringComparison.OrdinalIgnoreCase) ? GridLength.Auto
        : w.EndsWith('*') ? new GridLength(w.Length == 1 ? 1 : double.Parse(w[..^1], CultureInfo.InvariantCulture), GridUnitType.Star)
        : new GridLength(double.Parse(w, CultureInfo.InvariantCulture));

    (Border Zemin, List<Border> Hucreler) Satir(IReadOnlyList<object> degerler, int yayil = 1)
    {
        int r = izgara.RowDefinitions.Count;
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var zemin = new Border { BorderThickness = new Thickness(0, r == 0 ? 0 : 1, 0, 0) };
        zemin.SetResourceReference(BorderBrushProperty, "LineBrush");
        Ui.Yerlestir(izgara, zemin, r, 0, sutunlar.Count);
        var hucreler = new List<Border>();
        for (int c = 0; c < degerler.Count && c < Math.Max(1, sutunlar.Count); c++)
        {
            var s = c < sutunlar.Count ? sutunlar[c] : new TabloSutunu("");
            var oge = Ui.Oge(degerler[c], s.Sar || s.Genislik.EndsWith('*'));
            if (oge is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                if (s.Sigdir) fe.HorizontalAlignment = HorizontalAlignment.Right;
                else if (fe is not TextBlock) fe.HorizontalAlignment = HorizontalAlignment.Left;
            }
            if (oge is TextBlock t && s.Sigdir) t.TextAlignment = TextAlignment.Right;
            var h = new Border { Child = oge, Padding = new Thickness(8, 6, 8, 6), Background = Brushes.Transparent };
            Ui.Yerlestir(izgara, h, r, c, yayil);
            hucreler.Add(h);
        }
        return (zemin, hucreler);
    }
}
