// Stand-in for the CY framework (CY.Belge): a document writer that produces plain HTML, and Uret for (table, id, document).
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

/// <summary>İmza bloğu: başlık, altındaki satır ve isteğe bağlı imza görseli dosyası.</summary>
public sealed record Imza(string Baslik, string AltMetin, string Gorsel);

public static class BelgeBicim
{
    /// <summary>Veri metni: biçim karakterleri kaçışlanır, yazıldığı gibi basılır.</summary>
    public static string Kacis(string metin) => (metin ?? "").Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>Biçimden HTML'e: **kalın**, \n satır sonu, \x düz x; gerisi HTML kaçışlı.</summary>
    internal static string Html(string metin)
    {
        var sb = new StringBuilder();
        bool kalin = false;
        string s = metin ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length) sb.Append(Kodla(s[++i]));
            else if (c == '*' && i + 1 < s.Length && s[i + 1] == '*') { sb.Append(kalin ? "</b>" : "<b>"); kalin = !kalin; i++; }
            else if (c == '\n') sb.Append("<br>");
            else if (c != '\r') sb.Append(Kodla(c));
        }
        if (kalin) sb.Append("</b>");
        return sb.ToString();
    }

    static string Kodla(char c) => c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", _ => c.ToString() };

    internal static string Duz(string metin) => string.Concat((metin ?? "").Select(Kodla));

    internal static string Resim(string yol, string stil)
    {
        if (string.IsNullOrEmpty(yol) || !File.Exists(yol)) return "";
        string tur = Path.GetExtension(yol).ToLowerInvariant() switch { ".jpg" or ".jpeg" => "jpeg", ".gif" => "gif", ".bmp" => "bmp", ".webp" => "webp", _ => "png" };
        return $"<img src=\"data:image/{tur};base64,{Convert.ToBase64String(File.ReadAllBytes(yol))}\" style=\"{stil}\">";
    }
}

public class KutuYazici
{
    internal readonly StringBuilder H = new();

    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        H.Append("<table class=\"tanim\">");
        foreach (var (e, d) in satirlar) H.Append("<tr><th>").Append(BelgeBicim.Html(e)).Append("</th><td>").Append(BelgeBicim.Html(d)).Append("</td></tr>");
        H.Append("</table>");
    }

    public void Paragraf(string metin) => H.Append("<p>").Append(BelgeBicim.Html(metin)).Append("</p>");

    /// <summary>sagaYasli: sağa yaslı sütunların sırası.</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, int[] sagaYasli = null)
    {
        string Hucre(string etiket, int i, string m) => $"<{etiket}{(sagaYasli?.Contains(i) == true ? " class=\"sag\"" : "")}>{BelgeBicim.Html(m)}</{etiket}>";
        H.Append("<table class=\"liste\"><thead><tr>");
        for (int i = 0; i < basliklar.Count; i++) H.Append(Hucre("th", i, basliklar[i]));
        H.Append("</tr></thead><tbody>");
        foreach (var s in satirlar)
        {
            H.Append("<tr>");
            for (int i = 0; i < s.Count; i++) H.Append(Hucre("td", i, s[i]));
            H.Append("</tr>");
        }
        H.Append("</tbody></table>");
    }

    /// <summary>Görsel dosyasını gömer (en/boy pt); dosya yoksa hiçbir şey yapmaz.</summary>
    public void Gorsel(string yol, float genislik, float? yukseklik = null, Hiza hiza = Hiza.Sol)
    {
        var inv = CultureInfo.InvariantCulture;
        string img = BelgeBicim.Resim(yol, "width:" + genislik.ToString(inv) + "pt" + (yukseklik is { } y ? ";height:" + y.ToString(inv) + "pt" : ""));
        if (img.Length > 0) H.Append("<div class=\"gorsel\" style=\"text-align:").Append(hiza switch { Hiza.Orta => "center", Hiza.Sag => "right", _ => "left" }).Append("\">").Append(img).Append("</div>");
    }
}

public class SutunYazici
{
    internal readonly StringBuilder H = new();

    public void Kutu(string baslik, Action<KutuYazici> icerik)
    {
        var k = new KutuYazici();
        icerik(k);
        H.Append("<section class=\"kutu\"><h2>").Append(BelgeBicim.Html(baslik)).Append("</h2>").Append(k.H).Append("</section>");
    }
}

public sealed class BelgeYazici : SutunYazici
{
    public void IkiSutun(Action<SutunYazici> sol, Action<SutunYazici> sag)
    {
        SutunYazici a = new(), b = new();
        sol(a);
        sag(b);
        H.Append("<div class=\"iki\"><div>").Append(a.H).Append("</div><div>").Append(b.H).Append("</div></div>");
    }

    public void Not(string metin) => H.Append("<p class=\"not\">").Append(BelgeBicim.Html(metin)).Append("</p>");

    public void Imzalar(params Imza[] imzalar)
    {
        H.Append("<div class=\"imzalar\">");
        foreach (var i in imzalar)
            H.Append("<div class=\"imza\"><b>").Append(BelgeBicim.Html(i.Baslik)).Append("</b><div class=\"alan\">").Append(BelgeBicim.Resim(i.Gorsel, "max-height:60pt"))
                .Append("</div><small>").Append(BelgeBicim.Html(i.AltMetin)).Append("</small></div>");
        H.Append("</div>");
    }

    const string Stil = "body{font:10pt/1.4 'Segoe UI',Arial,sans-serif;margin:24px;color:#111}h1{font-size:16pt;margin:0}header{display:flex;justify-content:space-between;"
        + "border-bottom:2px solid #333;margin-bottom:12px;padding-bottom:6px}h2{font-size:11pt;margin:0 0 6px}.kutu{border:1px solid #bbb;border-radius:4px;padding:8px;margin:0 0 10px}"
        + ".iki{display:flex;gap:10px}.iki>div{flex:1}table{border-collapse:collapse;width:100%}th,td{text-align:left;vertical-align:top;padding:3px 6px}.tanim th{width:35%;color:#555;font-weight:normal}"
        + ".liste th{border-bottom:1px solid #333}.liste td{border-bottom:1px solid #ddd}.sag{text-align:right}.not{font-size:9pt;color:#444}.imzalar{display:flex;gap:40px;margin-top:30px}"
        + ".imza{flex:1}.imza .alan{height:64pt;border-bottom:1px solid #333}@media print{body{margin:0}}";

    /// <summary>(tablo, id) kaydının belgeKodu belgesi tam bir HTML sayfası olarak; verilemezse Hata.</summary>
    public static string Uret(Uygulama app, string tablo, long id, string belgeKodu)
    {
        if (!Sema.Tablolar.TryGetValue(tablo, out var t)) throw new Hata($"Bilinmeyen tablo: {tablo}.");
        if (!t.Belgeler.TryGetValue(belgeKodu, out var ad) || !app.Davranis.BelgeYazicilari.TryGetValue(belgeKodu, out var yaz))
            throw new Hata($"{t.Ad} için \"{belgeKodu}\" belgesi tanımlı değil.");
        var k = app.Bul(tablo, id) ?? throw new Hata($"{ad} hazırlanamadı: {t.Ad} içinde {id} numaralı kayıt bulunamadı.");
        string gorunum = app.GorunumAdi(tablo, id);
        if (app.Davranis.BelgeKosullari.TryGetValue(belgeKodu, out var kosul) && !kosul(k, app))
            throw new Hata($"{ad} bu kayıt için verilemez: {gorunum}" + (t.Alanlar.ContainsKey("durum") ? $" (durum: {app.Goster(tablo, "durum", k["durum"])})." : "."));
        var b = new BelgeYazici();
        yaz(b, k, app);
        static string D(string s) => BelgeBicim.Duz(s);
        return $"<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>{D(ad + " · " + gorunum)}</title><style>{Stil}</style></head><body>"
            + $"<header><div><h1>{D(ad)}</h1>{D(gorunum)}</div><div class=\"sag\"><b>{D(app.SektorAyarMetin("firma_adi", ""))}</b><br>{D(Tr.TarihSaatBicim(Tr.Simdi()))}</div></header>{b.H}</body></html>";
    }
}
