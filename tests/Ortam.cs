/*
 * Opens every test application on its own new database file with the sector's registered
 * behaviours; Demo also runs the registered demo loader on it.
 */
using CY.Veri;

namespace YukSeferPro.Tests;

/// <summary>Her test kendi taze veritabanında, sektörün kayıtlı davranışlarıyla çalışır.</summary>
public static class Ortam
{
    public static Uygulama Yeni()
    {
        var d = new Davranis();
        new YukSeferProSektoru().Davranislar(d);
        // A GUID folder per call keeps tests apart.
        string klasor = Path.Combine(Path.GetTempPath(), "ysp-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        return Uygulama.Ac(Path.Combine(klasor, "YukSeferPro.db"), d);
    }

    public static Uygulama Demo()
    {
        var app = Yeni();
        app.Davranis.DemoYukleyici!(app);
        return app;
    }
}
