/*
 * Checks Google Drive backup from a bare program folder. The token folder is removed first, so the
 * service reports no connection until sign-in succeeds. Two old zip files are placed in the backup
 * folder, dated eight and six days back. The backup must then report success, upload a zip of the
 * folder's sqlite files, delete only the older file and record a last-backup time within five
 * minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Drive.v3;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

/// <summary>
/// Not in the shared collection: this test uses its own folder and never changes the working
/// folder.
/// </summary>
public class YedeklemeTests
{
    [Fact]
    public async Task Yedekleme_veritabanini_zipleyip_Drivea_yukler_yedi_gunden_eski_yedegi_siler()
    {
        string kok = Path.Combine(Path.GetTempPath(), "p1yedek_" + Guid.NewGuid().ToString("N"));
        string program = Path.Combine(kok, "program");
        Directory.CreateDirectory(program);
        // Uploaded files are read back from this folder as the file Id plus ".bin".
        Environment.SetEnvironmentVariable("DRIVE_STANDIN_DIR", Path.Combine(kok, "drive"));
        VeritabaniSemasi.Olustur(program);
        var hizmet = new YedeklemeHizmeti();

        // Kullanıcı Google hesabına bağlanır (Google girişi: stand-in; tarayıcı adımı: stubs/xdg-open).
        if (Directory.Exists(GoogleDriveHelper.TokenKlasoru)) Directory.Delete(GoogleDriveHelper.TokenKlasoru, true);
        Assert.False(await hizmet.GoogleDriveBagliMiAsync());
        Assert.NotNull(await GoogleDriveHelper.AuthenticateUserAsync());
        Assert.True(await hizmet.GoogleDriveBagliMiAsync());

        string klasor = await hizmet.GetOrCreateBackupFolderAsync();
        var drive = new DriveService();
        // Creates an old backup with a backdated creation time; the name "_eski" keeps it apart
        // from the new upload.
        Func<int, Task<Google.Apis.Drive.v3.Data.File>> yedekKoy = gun => drive.Files.Create(new Google.Apis.Drive.v3.Data.File
        {
            Name = "PazarApiYedek_eski.zip",
            Parents = new List<string> { klasor },
            CreatedTimeDateTimeOffset = DateTimeOffset.Now.AddDays(-gun)
        }).ExecuteAsync();
        // Eight days is past the seven-day limit and must be deleted, while six days must be kept.
        var sekizGunluk = await yedekKoy(8);
        var altiGunluk = await yedekKoy(6);

        var mesajlar = new List<string>();
        await hizmet.YedeklemeYapAsync(program, mesajlar.Add);

        Assert.Equal("Yedekleme başarıyla tamamlandı.", mesajlar.Last());
        var liste = drive.Files.List();
        liste.Q = $"'{klasor}' in parents and trashed=false";
        var dosyalar = (await liste.ExecuteAsync()).Files;
        Assert.DoesNotContain(dosyalar, f => f.Id == sekizGunluk.Id);
        Assert.Contains(dosyalar, f => f.Id == altiGunluk.Id);
        // Only the new upload matches this prefix, because both old files are named
        // "PazarApiYedek_eski.zip".
        var yeni = Assert.Single(dosyalar, f => f.Name.StartsWith("PazarApiYedek_2"));
        using (var zip = ZipFile.OpenRead(Path.Combine(kok, "drive", yeni.Id + ".bin")))
            Assert.Equal(Directory.GetFiles(program, "*.sqlite").Select(Path.GetFileName).OrderBy(n => n), zip.Entries.Select(e => e.Name).OrderBy(n => n));
        // .Value throws if no backup date is recorded.
        Assert.True((DateTimeOffset.Now - (await hizmet.SonYedekTarihiniGetirAsync()).Value).TotalMinutes < 5);
    }
}
