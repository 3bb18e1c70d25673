/*
 * Runs the timer jobs twice through Timer_islemleri with a task queue database and counting
 * callbacks. The checks are that the version callback fires once with "Güncel" and the ticker
 * refresh runs once. The three XML tasks must also be queued once each, in order, so the second
 * pass adds no duplicates.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

public class ZamanlayiciTests
{
    [Fact]
    public void Zamanlayici_surumu_kontrol_eder_kayan_yaziyi_yeniler_xml_gorevlerini_bir_kez_kuyruga_alir()
    {
        string klasor = Path.Combine(Path.GetTempPath(), "p1zaman_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        VeritabaniSemasi.Olustur(klasor);
        string gorevler = Path.Combine(klasor, "gorevler.sqlite");
        var surumler = new List<string>();
        int kayanYazi = 0;
        // The lambdas count ticker refreshes and record version results instead of updating a real
        // form.
        var islemler = new Timer_islemleri(new XmlServisi(gorevler),
            () => { kayanYazi++; return Task.CompletedTask; },
            v => { surumler.Add(v); return Task.CompletedTask; },
            new Label());

        // Ana formdaki gibi arayüz iş parçacığında çalışır (devamlar bu iş parçacığının mesaj kuyruğunda).
        for (int i = 0; i < 2; i++)
        {
            var kontrol = islemler.IslemleriKontrolEtAsync(CancellationToken.None);
            // Polling pumps messages until the pass ends; Wait then rethrows any exception from
            // it.
            GirisTests.Bekle(() => kontrol.IsCompleted);
            kontrol.Wait();
        }

        Assert.Equal(new[] { "Güncel" }, surumler);   // stand-in sürümü 2.3; saatte bir bakılır
        Assert.Equal(1, kayanYazi);
        using (var conn = new SQLiteConnection($"Data Source={gorevler};Version=3;"))
        using (var cmd = new SQLiteCommand("SELECT TaskType FROM TaskQueue WHERE Status = 'Sıraya Alındı' ORDER BY Id", conn))
        {
            conn.Open();
            var turler = new List<string>();
            using (var r = cmd.ExecuteReader()) while (r.Read()) turler.Add(r.GetString(0));
            // Exactly three queued rows in Id order, one per task type.
            Assert.Equal(new[] { "XmlGuncelleme", "XmlKontrol", "StokFiyatGuncelleme" }, turler);
        }
    }
}
