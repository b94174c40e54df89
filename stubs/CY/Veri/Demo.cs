// Stand-in for the CY framework (CY.Veri): synthetic demo values from a seeded random (same demo every load).
using System.Globalization;
using System.Numerics;

namespace CY.Veri;

public static class Demo
{
    const int Tohum = 20260312;
    [ThreadStatic] static Random? _r;
    static Random R => _r ??= new Random(Tohum);

    static readonly string[] Adlar = { "Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "Murat", "Emre", "Burak", "Ayşe", "Fatma", "Zeynep", "Elif", "Emine", "Selin", "Derya", "Gökhan", "Serkan", "Oğuz" };
    static readonly string[] Soyadlar = { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Koç", "Kurt", "Özkan", "Şimşek", "Polat" };
    static readonly string[] Alanlar = { "gmail.com", "hotmail.com", "outlook.com", "yandex.com" };

    /// <summary>Üreteci baştan başlatır (Davranis.Demo her yüklemeden önce çağırır).</summary>
    internal static void Sifirla() => _r = new Random(Tohum);

    /// <summary>min ile max arası (ikisi dahil).</summary>
    public static int Sayi(int min, int max) => (int)R.NextInt64(min, (long)max + 1);

    public static decimal Ondalik(decimal min, decimal max, int basamak)
        => Math.Round(min + (max - min) * (decimal)R.NextDouble(), basamak, MidpointRounding.AwayFromZero);

    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[R.Next(secenekler.Count)];

    static string Rakamlar(int adet) => string.Concat(Enumerable.Range(0, adet).Select(_ => (char)('0' + R.Next(10))));

    /// <summary>10 haneli, VKN sağlama hanesi geçerli.</summary>
    public static string Vkn()
    {
        var d = (Sayi(1, 9) + Rakamlar(8)).Select(c => c - '0').ToArray();
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int v = (d[i] + 9 - i) % 10;
            int v2 = v * (1 << (9 - i)) % 9;
            toplam += v != 0 && v2 == 0 ? 9 : v2;
        }
        return string.Concat(d) + (10 - toplam % 10) % 10;
    }

    /// <summary>11 haneli, T.C. kimlik no kuralına uyan.</summary>
    public static string Tckn()
    {
        var d = (Sayi(1, 9) + Rakamlar(8)).Select(c => c - '0').ToList();
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        d.Add(((tek * 7 - cift) % 10 + 10) % 10);
        d.Add(d.Sum() % 10);
        return string.Concat(d);
    }

    public static string Telefon() => "05" + Sec(new[] { "30", "32", "33", "35", "36", "42", "43", "44", "52", "53", "54", "55" }) + Rakamlar(7);
    public static string SabitTelefon(string alanKodu) => "0" + alanKodu.TrimStart('0') + Sayi(2, 4) + Rakamlar(6);

    /// <summary>"TR" + geçerli mod-97 kontrol hanesi + 22 hane.</summary>
    public static string Iban()
    {
        string bban = Sec(new[] { "00010", "00012", "00015", "00046", "00062", "00064", "00067", "00111" }) + "0" + Rakamlar(16);
        int kontrol = 98 - (int)(BigInteger.Parse(bban + "292700", CultureInfo.InvariantCulture) % 97);
        return "TR" + kontrol.ToString("00", CultureInfo.InvariantCulture) + bban;
    }

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>"ahmet.yilmaz@gmail.com" biçiminde.</summary>
    public static string Eposta(string adSoyad)
    {
        string yerel = string.Concat(adSoyad.Trim().Replace('İ', 'i').Replace('I', 'ı').ToLowerInvariant()
            .Select(c => c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', ' ' => '.', _ => c })
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.'));
        return (yerel.Length == 0 ? "kullanici" : yerel) + "@" + Sec(Alanlar);
    }
}
