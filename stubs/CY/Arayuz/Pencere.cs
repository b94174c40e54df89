// Stand-in for the CY framework (CY.Arayuz): the main window — navigation, lists, details, the record form, panels, pages, reports.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

internal sealed class AnaPencere : Window
{
    internal static AnaPencere Etkin;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Dictionary<string, string> Roller = new() { ["yonetici"] = "Yönetici", ["operasyon"] = "Operasyon", ["muhasebe"] = "Muhasebe", ["sofor"] = "Şoför" };

    sealed record Ekran(string Baslik, string Tablo, Func<object> Ciz);

    internal readonly Uygulama App;
    readonly TextBlock baslik = Ui.Yazi("", false, 20, true), altBaslik = Ui.Yazi("", true, 13), durum = Ui.Yazi("", false, 12.5);
    readonly StackPanel aksiyonlar = Ui.Yatay(8);
    readonly ScrollViewer govde = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24) };
    readonly Stack<Ekran> gecmis = new();
    Ekran acik;

    internal AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        Etkin = this;
        App = app;
        var m = sektor.Marka;
        Title = m.Ad + " " + m.Surum + " · " + app.SektorAyarMetin("firma_adi", "");
        Width = 1360; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.WhiteSmoke;

        var ad = Ui.Yazi(m.Ad, false, 18, true);
        ad.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var nav = Ui.Dikey(2, ad, Ui.Yazi(m.Slogan, true, 11.5, false, true), Ui.Yazi(app.SektorAyarMetin("firma_adi", ""), false, 12, true, true),
            Ui.Yazi(app.Kimlik.AdSoyad + " · " + app.Kimlik.Rol, true, 11.5));
        void Grup(string grup, IEnumerable<(string Metin, Action Git)> ogeler)
        {
            nav.Children.Add(new Border { Height = 14 });
            nav.Children.Add(Ui.Yazi(grup.ToUpper(new CultureInfo("tr-TR")), true, 11, true));
            foreach (var (metin, git) in ogeler)
            {
                var b = Ui.Buton(metin, "hayalet", "", git);
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                nav.Children.Add(b);
            }
        }
        var dv = app.Davranis;
        Grup("Genel", [("Pano", Pano)]);
        if (dv.Sayfalar.Count > 0) Grup("Sayfalar", dv.Sayfalar.Keys.Select(k => (Etiket(k), (Action)(() => Sayfa(k, new Dictionary<string, string>(), false)))));
        if (dv.Raporlar.Count > 0) Grup("Raporlar", dv.Raporlar.Keys.Select(k => (Etiket(k), (Action)(() => Sayfa(k, new Dictionary<string, string>(), true)))));
        // Kalem tabloları ayrıca listelenmez: kalem ancak ana kaydıyla (kurallarıyla) kaydedilir.
        Grup("Kayıtlar", Sema.Tablolar.Where(p => !(p.Key.EndsWith("_kalem") && Sema.Tablolar.ContainsKey(p.Key[..^6])))
            .Select(p => (p.Value.Ad, (Action)(() => Liste(p.Key, null)))));
        if (app.Kimlik.Rol == "yonetici") Grup("Yönetim", [("Kullanıcılar", Kullanicilar), ("Ayarlar", Ayarlar)]);

        var ust = new DockPanel { Margin = new Thickness(24, 16, 24, 8) };
        var geri = Ui.Buton("‹ Geri", "hayalet", "geri", Geri);
        DockPanel.SetDock(geri, Dock.Left);
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        aksiyonlar.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(geri);
        ust.Children.Add(aksiyonlar);
        ust.Children.Add(Ui.Dikey(2, baslik, altBaslik));

        var alt = new Border { Child = durum, Padding = new Thickness(24, 6, 24, 6), BorderThickness = new Thickness(0, 1, 0, 0), Background = Brushes.White };
        alt.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var sol = new ScrollViewer { Content = nav, Width = 240, Padding = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White };
        var kok = new DockPanel();
        DockPanel.SetDock(sol, Dock.Left);
        DockPanel.SetDock(alt, Dock.Bottom);
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(sol);
        kok.Children.Add(alt);
        kok.Children.Add(ust);
        kok.Children.Add(govde);
        Content = kok;

        app.Bildirim += (tur, mesaj) => Dispatcher.Invoke(() =>
        {
            durum.Text = mesaj;
            if (tur is "uyari" or "hata") durum.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            else durum.Foreground = tur == "basari" ? Brushes.ForestGreen : Brushes.Black;
        });
        KayitIslemleri.Yenileyici = (tablo, _) => { if (acik != null && (acik.Tablo == tablo || acik.Tablo == "*")) Yenile(); };
        KayitIslemleri.Uyarici = mesaj => MessageBox.Show(this, mesaj, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        Pano();
    }

    // ---- ekran ----
    void Goster(Ekran e)
    {
        if (acik != null) gecmis.Push(acik);
        acik = e;
        Yenile();
    }

    void Geri()
    {
        if (gecmis.Count == 0) return;
        acik = gecmis.Pop();
        Yenile();
    }

    void Yenile()
    {
        baslik.Text = acik.Baslik;
        altBaslik.Text = "";
        aksiyonlar.Children.Clear();
        object o;
        try { o = acik.Ciz(); }
        catch (Exception ex)
        {
            if (ex is not Hata) App.GunlukYaz(ex.ToString());
            o = Ui.Uyari(ex.Message, "hata");
        }
        if (o is SayfaIcerigi s)
        {
            altBaslik.Text = s.AltBaslik ?? "";
            foreach (var a in s.Aksiyonlar) aksiyonlar.Children.Add(a);
            o = s.Icerik;
        }
        govde.Content = o as UIElement ?? Ui.Bos("Gösterilecek bir şey yok.", "kutu");
        govde.ScrollToTop();
    }

    internal void Hedef(string hedef, IDictionary<string, string> p) => Sayfa(hedef[2..], p, hedef.StartsWith("r:"));

    void Pano() => Goster(new Ekran("Pano", "*", () =>
    {
        var y = Ui.Dikey(16);
        foreach (var f in App.Davranis.Panolar.Values) if (f(App) is UIElement u) y.Children.Add(u);
        return y.Children.Count > 0 ? y : Ui.Bos("Pano boş.", "kutu");
    }));

    internal void Sayfa(string kod, IDictionary<string, string> p, bool rapor)
    {
        if (!(rapor ? App.Davranis.Raporlar : App.Davranis.Sayfalar).TryGetValue(kod, out var ciz)) { App.Bildir("uyari", "Sayfa bulunamadı: " + kod); return; }
        var b = new SayfaBaglami(p, Yenile);
        Goster(new Ekran(Etiket(kod), "*", () => ciz(App, b)));
    }

    internal static string Etiket(string ad) => ad.Length == 0 ? ad : char.ToUpper(ad[0], new CultureInfo("tr-TR")) + ad[1..].Replace('_', ' ').Replace('-', ' ');

    // Şemadaki etiket, yoksa sütun adından.
    static string Etiket(string tablo, string ad) => Sema.Etiket(tablo, ad) ?? Etiket(ad);

    // *_id sütununun gösterdiği tablo: adın bittiği en uzun tablo adı (dorse → arac); kullanici_id → kullanici (şemada değil).
    static string Baglanti(string alan)
    {
        if (!alan.EndsWith("_id")) return null;
        string a = alan[..^3];
        return a.EndsWith("dorse") ? "arac" : a == "kullanici" ? a : Sema.Tablolar.Keys.Where(t => a == t || a.EndsWith("_" + t)).OrderByDescending(t => t.Length).FirstOrDefault();
    }

    object Deger(string tablo, string alan, object v, bool tikla)
    {
        if (v == null || v is string { Length: 0 }) return "";
        if (Sema.Secenekler(tablo, alan).Count > 0) return App.Goster(tablo, alan, v);
        if (Baglanti(alan) is { } h && Cevir.Tam(v) is var id and > 0)
        {
            string ad = App.GorunumAdi(h, id);
            return tikla && Sema.Tablolar.ContainsKey(h) ? Ui.Baglanti(ad, () => Ac(h, id)) : ad;
        }
        if (v is string m && m.Length is 10 or 19 && m[4] == '-' && m[7] == '-') return m.Length == 10 ? Tr.TarihBicim(m) : Tr.TarihSaatBicim(m);
        return v is decimal or double or float ? Tr.SayiBicim(v, 2) : Cevir.Metin(v);
    }

    IEnumerable<string> Alanlar(string tablo) =>
        Sema.Tablolar[tablo].Alanlar.Keys.Concat((App.Davranis.Sanallar.GetValueOrDefault(tablo) ?? []).Select(s => s.Alan)).Distinct();

    internal void Liste(string tablo, object filtre) => Goster(new Ekran(Sema.Tablolar[tablo].Ad, tablo, () =>
    {
        var dv = App.Davranis;
        var k = (dv.ListeKosullari.TryGetValue(tablo, out var lk) ? lk(App) : null) ?? new Kosul();
        var suzgec = SayfaBaglami.Ozellikler(filtre).ToList();
        foreach (var (a, v) in suzgec) k[a] = v;
        var satirlar = App.Listele(tablo, k, "id DESC", 500);
        satirlar.ForEach(r => App.SanalEkle(tablo, r));
        var sanal = (dv.Sanallar.GetValueOrDefault(tablo) ?? []).Select(s => s.Alan);
        var alanlar = Sema.Tablolar[tablo].Alanlar.Keys.Take(7).Concat(sanal).Distinct().ToList();
        var renk = dv.SatirRenkleri.GetValueOrDefault(tablo);
        var tbl = Ui.Tablo([new TabloSutunu("", false, "12"), .. alanlar.Select(a => new TabloSutunu(Etiket(tablo, a)))],
            satirlar.Select(r => (object[])[renk?.Invoke(r, App) is { } c ? Ui.Rozet(" ", c, true) : null, .. alanlar.Select(a => Deger(tablo, a, r[a], false))]),
            null, i => Ac(tablo, satirlar[i].Id));
        var s = new SayfaIcerigi(Ui.GenisTablo(tbl, 900))
        {
            AltBaslik = satirlar.Count + " kayıt" + (suzgec.Count > 0 ? " · " + string.Join(", ", suzgec.Select(p => Etiket(tablo, p.Ad) + ": " + Deger(tablo, p.Ad, p.Deger, false))) : ""),
        };
        if (App.Kimlik.Izin(tablo, "yaz"))
            s.Aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () => { if (Form(tablo, null, filtre) is { } id) Ac(tablo, id); }));
        return s;
    }));

    internal void Ac(string tablo, long id) => Goster(new Ekran(Sema.Tablolar[tablo].Ad, tablo, () =>
    {
        var dv = App.Davranis;
        var t = Sema.Tablolar[tablo];
        var k = App.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        App.SanalEkle(tablo, k);
        var y = Ui.Dikey(16, Ui.Kart(Ui.TanimListesi(Alanlar(tablo).Select(a => (Etiket(tablo, a), Deger(tablo, a, k[a], true))).ToArray())));
        // Kalemler (<tablo>_kalem): salt okunur tablo; kalem ana kayıtla kaydedilir.
        if (Sema.Tablolar.TryGetValue(tablo + "_kalem", out var kt))
        {
            var ka = kt.Alanlar.Keys.Where(a => a != tablo + "_id").ToList();
            y.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(ka.Select(a => new TabloSutunu(Etiket(kt.Kod, a))).ToList(),
                App.Kalemler(tablo, id).Select(r => ka.Select(a => Deger(kt.Kod, a, r[a], true)).ToArray())), 700), kt.Ad));
        }
        foreach (var ek in dv.DetayEkleri.GetValueOrDefault(tablo) ?? []) if (ek(k, App) is UIElement u) y.Children.Add(u);
        var s = new SayfaIcerigi(y) { AltBaslik = App.GorunumAdi(tablo, id) };
        for (int i = 0; i < t.Islemler.Count; i++)
        {
            var (ad, sayfa) = t.Islemler[i];
            if (dv.IslemKosullari.TryGetValue((tablo, i), out var ik) && !ik(k, App)) continue;
            s.Aksiyonlar.Add(Ui.Buton(ad, "ikincil", "hedef", () => Sayfa(sayfa, new Dictionary<string, string> { ["v"] = tablo, ["id"] = id.ToString(Inv) }, false)));
        }
        foreach (var (kod, ad) in t.Belgeler)
            if (!dv.BelgeKosullari.TryGetValue(kod, out var bk) || bk(k, App))
                s.Aksiyonlar.Add(Ui.Buton(ad, "hayalet", "belge", () => Gezgin.Yazdir(tablo, id, kod)));
        if (App.Kimlik.Izin(tablo, "yaz"))
        {
            s.Aksiyonlar.Add(Ui.Buton("Düzenle", "ana", "kaydet", () => Form(tablo, id, null)));
            s.Aksiyonlar.Add(Ui.Buton("Sil", "tehlike", "sil", () => Sil(tablo, id)));
        }
        return s;
    }));

    // Onaydan sonra App.Sil (SilOnce/SilSonra kurallarıyla); ret durum satırında, başarıda önceki ekrana dönülür (Geri yeniden çizer).
    void Sil(string tablo, long id)
    {
        string ad = Sema.Tablolar[tablo].Ad + ": " + App.GorunumAdi(tablo, id);
        if (MessageBox.Show(this, ad + " silinsin mi?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!KayitIslemleri.Dene(App, () => App.Sil(tablo, id))) return;
        App.Bildir("basari", ad + " silindi.");
        Geri();
    }

    // Hesaplar (yalnız yönetici): ad, e-posta, rol; "Yeni kullanıcı" App.KullaniciOlustur ile.
    void Kullanicilar() => Goster(new Ekran("Kullanıcılar", "kullanici", () =>
    {
        var satirlar = App.Listele("kullanici", null, "ad_soyad ASC");
        var s = new SayfaIcerigi(Ui.GenisTablo(Ui.Tablo([new TabloSutunu("Ad soyad"), new TabloSutunu("E-posta"), new TabloSutunu("Rol")],
            satirlar.Select(k => (object[])[k.Metin("ad_soyad"), k.Metin("eposta"), Roller.GetValueOrDefault(k.Metin("rol"), k.Metin("rol"))])), 700), satirlar.Count + " kullanıcı");
        s.Aksiyonlar.Add(Ui.Buton("Yeni kullanıcı", "ana", "ekle", YeniKullanici));
        return s;
    }));

    void YeniKullanici()
    {
        var ad = Ui.Metin("Ad soyad");
        var eposta = Ui.Metin("E-posta");
        var sifre = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        var rol = Ui.Secim("Rol", Roller.Select(p => new SecimOgesi(p.Key, p.Value)).ToList(), null, null, true, false);
        var hata = Baslat.HataSatiri();
        Window w = null;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            if (ad.Deger.Trim().Length == 0 || !eposta.Deger.Contains('@') || sifre.Password.Length < 6 || rol.SeciliDeger == null)
                hata.Text = "Ad soyad, e-posta, en az 6 karakterli şifre ve rol gerekli.";
            else if (Baslat.Dene(App, hata, () => App.KullaniciOlustur(ad.Deger.Trim(), eposta.Deger.Trim(), sifre.Password, rol.SeciliDeger))) w.DialogResult = true;
        });
        kaydet.IsDefault = true;
        w = Baslat.Pencere("Yeni kullanıcı", Ui.Dikey(12, ad, eposta, Baslat.Etiketli("Şifre", sifre), rol, hata, Ui.Yatay(8, kaydet, Ui.Buton("Vazgeç", "ikincil", "", () => w.Close()))));
        w.Owner = this;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (w.ShowDialog() != true) return;
        App.Bildir("basari", "Kullanıcı eklendi: " + ad.Deger.Trim() + " (" + Roller[rol.SeciliDeger] + ").");
        KayitIslemleri.Duyur("kullanici");
    }

    // Sektör ayarları (şemanın "_ayarlar"ı): girilmemişse varsayılan gösterilir; değişen değer App.AyarYaz ile yazılır, boş bırakılan yazılmaz.
    void Ayarlar() => Goster(new Ekran("Ayarlar", null, () =>
    {
        var alanlar = Sema.Ayarlar.Values.Select(a =>
        {
            object v = App.SektorAyar(a.Ad, a.Varsayilan);
            string e = a.Etiket ?? Etiket(a.Ad);
            UIElement oge = a.Tur switch
            {
                "evet" => Ui.OnayKutusu(e, Cevir.Ondalik(v) != 0),
                "tam" or "ondalik" => Ui.Sayi(e, Cevir.Ondalik(v), a.Tur == "tam" ? 0 : 2),
                _ => Ui.Metin(e, Cevir.Metin(v)),
            };
            return (a.Ad, Ilk: Cevir.Metin(v), Oge: oge);
        }).ToList();
        var s = new SayfaIcerigi(Ui.Kart(Ui.Form(alanlar.Select(a => (a.Oge, AlanGenisligi.Yarim)).ToArray())));
        s.Aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            foreach (var (ad, ilk, oge) in alanlar)
            {
                object d = oge switch { OnayAlani o => o.Deger, SayiAlani n => n.Deger, MetinAlani m => m.Deger.Trim(), _ => null };
                if (Cevir.Metin(d) is { Length: > 0 } yeni && yeni != ilk) App.AyarYaz(ad, d);
            }
            App.Bildir("basari", "Ayarlar kaydedildi.");
            Yenile();
        }));
        return s;
    }));

    // Şema sütunlarından kayıt formu; kaydedilen id'yi, iptal edilirse null döndürür.
    internal long? Form(string tablo, long? id, object onDeger)
    {
        var t = Sema.Tablolar[tablo];
        var k = id is { } i ? App.Bul(tablo, i) : new Kayit();
        if (k == null) return null;
        foreach (var (a, v) in SayfaBaglami.Ozellikler(onDeger)) k[a] = v;
        var alanlar = new List<(string Ad, Func<object> Oku, UIElement Oge, string Ilk)>();
        foreach (var (ad, sa) in t.Alanlar)
        {
            string e = Etiket(tablo, ad);
            object v = k[ad];
            var sec = Sema.Secenekler(tablo, ad);
            string hedef = Baglanti(ad);
            Func<object> oku;
            UIElement oge;
            if (sec.Count > 0 || hedef != null)
            {
                var ogeler = sec.Count > 0 ? sec.Select(p => new SecimOgesi(p.Key, p.Value))
                    : App.Listele(hedef, new Kosul(), "id DESC", 500).Select(r => new SecimOgesi(r.Id.ToString(Inv), App.GorunumAdi(hedef, r.Id)));
                var s = Ui.Secim(e, ogeler.ToList(), v == null ? null : Cevir.Metin(v), "—");
                oku = () => s.SeciliDeger is not { Length: > 0 } d ? null : hedef != null ? (object)Cevir.Tam(d) : d;
                oge = s;
            }
            else if (sa.Tur is "tam" or "ondalik")
            {
                var s = Ui.Sayi(e, v == null ? null : Cevir.Ondalik(v), sa.Tur == "tam" ? 0 : 2);
                oku = () => s.Deger is not { } d ? null : sa.Tur == "tam" ? (object)(long)d : d;
                oge = s;
            }
            else
            {
                var s = Ui.Metin(e, Cevir.Metin(v));
                oku = () => s.Deger.Length == 0 ? null : s.Deger;
                oge = s;
            }
            alanlar.Add((ad, oku, oge, Cevir.Metin(oku())));
        }
        var hata = Baslat.HataSatiri();
        long? sonuc = null;
        Window w = null;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            var veri = new Kayit();
            foreach (var (ad, oku, _, ilk) in alanlar)
                if (id == null || Cevir.Metin(oku()) != ilk) veri[ad] = oku();
            if (Baslat.Dene(App, hata, () => sonuc = App.Kaydet(tablo, veri, id))) w.DialogResult = true;
        });
        kaydet.IsDefault = true;
        var govdeForm = new ScrollViewer { Content = Ui.Form(alanlar.Select(a => (a.Oge, AlanGenisligi.Yarim)).ToArray()), MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        w = Baslat.Pencere((id == null ? "Yeni kayıt · " : "Düzenle · ") + t.Ad, Ui.Dikey(12, govdeForm, hata, Ui.Yatay(8, kaydet, Ui.Buton("Vazgeç", "ikincil", "", () => w.Close()))), 760);
        w.Owner = this;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (w.ShowDialog() != true) return null;
        App.Bildir("basari", t.Ad + ": " + App.GorunumAdi(tablo, sonuc.Value) + " kaydedildi.");
        KayitIslemleri.Duyur(tablo, sonuc.Value);
        return sonuc;
    }
}
