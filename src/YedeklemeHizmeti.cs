/*
 * Backs up the program's SQLite databases and a few extra files to a fixed Google Drive folder.
 * YedeklemeYapAsync first deletes old Drive backups, then takes a consistent copy of each database
 * with VACUUM INTO, zips the copies with the extra files in a temp folder, and uploads the zip.
 * Drive access goes through GoogleDriveHelper, and GetOrCreateBackupFolderAsync finds the target
 * folder by name for every operation. Most failures are logged to a desktop text file and reported
 * through the status callback or as null/false results rather than thrown.
 */
using Google.Apis.Drive.v3;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Upload;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class YedeklemeHizmeti
    {
        /// <summary>
        /// Appends to a file on the user's desktop; any failure while logging is ignored so logging
        /// can never break the backup flow.
        /// </summary>
        private void LogHata(string mesaj, Exception ex)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Yedek_Hata_Raporu.txt");
                string log = $"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}] {mesaj}\nDETAY: {ex.Message}\n-----------------------------------\n";
                File.AppendAllText(path, log);
            }

            catch { }
        }

        /// <summary>
        /// Relative path, resolved against the current working directory; it holds the
        /// yedekleme_hizmeti settings table.
        /// </summary>
        private readonly string _veritabaniYolu = "opencartdb.sqlite";

        // Yedeğe alınmayan (yeniden oluşturulabilen) veritabanları
        private static readonly string[] YedekDisiVeritabanlari = new string[]
        {
            "hb_envanter.sqlite",
            "ty_envanter.sqlite",
            "n11_karsilastirma.sqlite",
            "pazarama_karsilastirma.sqlite",
            "trendruum_karsilastirma.sqlite",
            "ty_karsilastirma.sqlite",
            "hb_karsilastirma.sqlite",
            "ciceksepeti_karsilastirma.sqlite",
            "idefix_karsilastirma.sqlite",
            "pttavm_karsilastirma.sqlite"
        };

        // Veritabanları dışında yedeğe eklenen dosyalar
        private static readonly string[] YedekEkDosyalari = new string[] { "xml_yayinlari.json" };

        /// <summary>
        /// Runs the blocking query on the thread pool. Only the exact text "Aktif" counts as
        /// enabled; a missing row or any error gives false.
        /// </summary>
        public async Task<bool> HizmetAktifMiAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Kendi özel veritabanı oluğumuzu kullanıyoruz
                    using (var conn = new SQLiteConnection($"Data Source={_veritabaniYolu};Version=3;"))
                    {
                        conn.Open();

                        using (var cmd = new SQLiteCommand("SELECT aktif_pasif FROM yedekleme_hizmeti WHERE hizmet_platformu = 'Google'", conn))
                        {
                            var sonuc = cmd.ExecuteScalar();
                            return sonuc != null && sonuc.ToString() == "Aktif";
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHata("Veritabanından Hizmet Durumu kontrol edilemedi.", ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Returns the newest created time in the backup folder, or null when Drive is not
        /// authenticated, the folder is empty, or any call fails.
        /// </summary>
        public async Task<DateTimeOffset?> SonYedekTarihiniGetirAsync()
        {
            try
            {
                var driveService = await GoogleDriveHelper.AuthenticateUserAsync();
                if (driveService == null) return null;

                string driveKlasorId = await GetOrCreateBackupFolderAsync();

                var request = driveService.Files.List();
                request.Q = $"'{driveKlasorId}' in parents and trashed=false";
                request.Fields = "files(createdTime)";

                var result = await request.ExecuteAsync();
                var sonDosya = result.Files.OrderByDescending(f => f.CreatedTimeDateTimeOffset).FirstOrDefault();

                return sonDosya?.CreatedTimeDateTimeOffset;
            }
            catch (Exception ex)
            {
                LogHata("Son yedek tarihi Drive'dan alınamadı.", ex);
                return null;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: cleanup, zip, upload. Errors are not thrown to the caller;
        /// they are logged and shown through durumGuncelle as a message starting with "Hata:".
        /// </summary>
        public async Task YedeklemeYapAsync(string programKlasoru, Action<string> durumGuncelle = null)
        {
            // One timestamp to the second names both the temp folder and the zip, so the finally
            // block can find and delete both.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string geciciKlasor = Path.Combine(Path.GetTempPath(), $"PazarApiYedek_{timestamp}");
            string zipDosyaAdi = Path.Combine(Path.GetTempPath(), $"PazarApiYedek_{timestamp}.zip");

            try
            {
                durumGuncelle?.Invoke("Yedekleme başlatılıyor...");

                // YER KAZANMA KURALI: Veritabanını zipleyip Drive'a atmadan ÖNCE temizlik yapıyoruz
                durumGuncelle?.Invoke("Drive'da yer açmak için eski yedekler temizleniyor...");
                // Runs before the new zip exists; its own errors are swallowed inside, so a failed
                // cleanup does not stop the backup.
                await EskiYedekleriTemizleAsync();

                // .sqlite dosyalarının tutarlı kopyaları alınıp tek tek Zip'e ekleniyor
                List<string> alinamayanlar = await VeritabanlariniZipleAsync(programKlasoru, geciciKlasor, zipDosyaAdi, durumGuncelle);

                durumGuncelle?.Invoke("Google Drive'a yükleniyor...");
                string driveKlasorId = await GetOrCreateBackupFolderAsync();
                var driveService = await GoogleDriveHelper.AuthenticateUserAsync();
                // Thrown here to reach the outer catch, which turns it into a status message.
                if (driveService == null) throw new Exception("Google Drive oturumu doğrulanamadı.");

                var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = Path.GetFileName(zipDosyaAdi),
                    Parents = new List<string>() { driveKlasorId }
                };

                using (var stream = new FileStream(zipDosyaAdi, FileMode.Open, FileAccess.Read))
                {
                    var createReq = driveService.Files.Create(fileMetadata, stream, "application/zip");
                    var progress = await createReq.UploadAsync();

                    // UploadAsync reports failure through the returned progress rather than
                    // throwing, so the status has to be checked here.
                    if (progress.Status == UploadStatus.Failed)
                    {
                        // SpesifikFriendly mesaj: Depolama alanı hatası olduğunu net belirtiyoruz.
                        if (progress.Exception != null && progress.Exception.Message.ToLower().Contains("quota"))
                        {
                            throw new Exception("Google Drive Depolama Alanınız Dolmuş! Eski yedekleri silmek bile yeterli yer açmadı. Lütfen Drive çöp kutunuzu boşaltın veya gereksiz dosyaları silin.");
                        }

                        throw progress.Exception ?? new Exception("Google Drive'a yükleme sırasında bilinmeyen bir hata oluştu.");
                    }
                }

                // Partial success: the zip was uploaded, but listed databases or extra files are
                // missing from it.
                if (alinamayanlar.Count > 0)
                {
                    durumGuncelle?.Invoke("Hata: Yedek yüklendi ama şu dosyalar alınamadı: " + string.Join(", ", alinamayanlar));
                }
                else
                {
                    durumGuncelle?.Invoke("Yedekleme başarıyla tamamlandı.");
                }
            }
            catch (Exception ex)
            {
                LogHata("Yedekleme işlemi başarısız oldu.", ex);
                durumGuncelle?.Invoke("Hata: Yedekleme Başarısız! (" + ex.Message + ")");
            }
            finally
            {
                try
                {
                    // Runs on success and failure, so no temp copy or zip stays in the temp
                    // directory.
                    if (Directory.Exists(geciciKlasor)) Directory.Delete(geciciKlasor, true);
                    if (File.Exists(zipDosyaAdi)) File.Delete(zipDosyaAdi);
                }
                catch { }
            }
        }

        // ESKİ YEDEKLERİ SİLEN ALGORİTMA
        // Ücretsiz alanı tıkatmamak için eski yedekleri uzaktan siliyoruz.
        // Eşik: en yeni yedek hariç 7 günden eski tüm yedekleri Drive'dan siler.
        public async Task EskiYedekleriTemizleAsync()
        {
            try
            {
                var driveService = await GoogleDriveHelper.AuthenticateUserAsync();
                if (driveService == null) return;

                // Drive'daki klasör id'sini buluyoruz.
                string driveKlasorId = await GetOrCreateBackupFolderAsync();

                // Klasördeki dosyaları çekip 7 günden eski olanları ayırıyoruz.
                var request = driveService.Files.List();
                request.Q = $"'{driveKlasorId}' in parents and trashed=false";
                request.Fields = "files(id, createdTime)";
                var result = await request.ExecuteAsync();

                DateTimeOffset sinirTarih = DateTimeOffset.Now.AddDays(-7);
                // Every file in the folder except the newest is checked, not only zips. A file
                // without a created time compares false, so it is kept.
                var silinecekDosyalar = result.Files
                    .OrderByDescending(d => d.CreatedTimeDateTimeOffset)
                    .Skip(1)
                    .Where(d => d.CreatedTimeDateTimeOffset < sinirTarih)
                    .ToList();

                // Listelenenleri tek tek siliyoruz.
                foreach (var dosya in silinecekDosyalar)
                {
                    try
                    {
                        await driveService.Files.Delete(dosya.Id).ExecuteAsync();
                    }
                    catch (Exception exInner) // Silinemeyen dosya loglanır, diğerlerine devam edilir.
                    {
                        LogHata($"Eski dosya (ID: {dosya.Id}) Drive'dan silinemedi.", exInner);
                    }
                }
            }
            catch (Exception ex)
            {
                // Bu method hata verse de dışarıdaki akış (UI) devam edecek (Try-Catch ile yutmak doğru).
                LogHata("Eski yedekleri temizleme rutininde hata.", ex);
            }
        }

        private async Task<List<string>> VeritabanlariniZipleAsync(string programKlasoru, string geciciKlasor, string zipDosyaAdi, Action<string> durumGuncelle)
        {
            var alinamayanlar = new List<string>();
            int alinan = 0;
            Directory.CreateDirectory(geciciKlasor);

            // Only top-level *.sqlite files are taken, excluding the rebuildable list
            // case-insensitively, and sorted by name so the progress numbering is stable.
            var veritabanlari = Directory.GetFiles(programKlasoru, "*.sqlite", SearchOption.TopDirectoryOnly)
                .Where(f => !YedekDisiVeritabanlari.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Create mode writes a new archive and needs a zip path that does not exist yet.
            using (var zip = ZipFile.Open(zipDosyaAdi, ZipArchiveMode.Create))
            {
                for (int i = 0; i < veritabanlari.Count; i++)
                {
                    string kaynak = veritabanlari[i];
                    string ad = Path.GetFileName(kaynak);
                    string geciciKopya = Path.Combine(geciciKlasor, ad);

                    durumGuncelle?.Invoke($"Veritabanı yedekleniyor ({i + 1}/{veritabanlari.Count}): {ad}");

                    try
                    {
                        bool kopyalandi;
                        try
                        {
                            // A failed copy only skips this database; it is recorded in
                            // alinamayanlar and the loop continues.
                            await Task.Run(() => TutarliKopyaAl(kaynak, geciciKopya));
                            kopyalandi = true;
                        }
                        catch (Exception ex)
                        {
                            LogHata("Şu veritabanı yedeklenemedi ve atlandı: " + kaynak, ex);
                            alinamayanlar.Add(ad);
                            kopyalandi = false;
                        }

                        if (kopyalandi)
                        {
                            // An error while adding the entry is not caught here; it leaves the
                            // method and fails the whole backup.
                            await Task.Run(() => zip.CreateEntryFromFile(geciciKopya, ad, CompressionLevel.Optimal));
                            alinan++;
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Each copy is deleted right after zipping, so at most one database
                            // copy sits in the temp folder at a time.
                            if (File.Exists(geciciKopya)) File.Delete(geciciKopya);
                        }
                        catch { }
                    }
                }

                // Extra files are optional: a missing one is skipped silently, an unreadable one
                // is logged and listed.
                foreach (string ekDosya in YedekEkDosyalari)
                {
                    string yol = Path.Combine(programKlasoru, ekDosya);
                    if (!File.Exists(yol)) continue;

                    byte[] icerik;
                    try
                    {
                        // ReadWrite and Delete sharing lets the file be read while another handle
                        // still has it open for writing.
                        using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var ms = new MemoryStream())
                        {
                            fs.CopyTo(ms);
                            icerik = ms.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHata("Şu dosya yedeklenemedi ve atlandı: " + yol, ex);
                        alinamayanlar.Add(ekDosya);
                        continue;
                    }

                    using (var girdi = zip.CreateEntry(ekDosya, CompressionLevel.Optimal).Open())
                    {
                        girdi.Write(icerik, 0, icerik.Length);
                    }
                }
            }

            // Checked after the archive is closed. Extra files do not count: with 3 databases
            // where all 3 copies fail, this throws even if xml_yayinlari.json was added.
            if (alinan == 0) throw new Exception("Hiçbir veritabanı yedeklenemedi.");

            return alinamayanlar;
        }

        // Açık bağlantılar varken de tutarlı bir kopya almak için VACUUM INTO kullanılıyor
        private static void TutarliKopyaAl(string kaynak, string hedef)
        {
            // VACUUM INTO fails when the target already holds data, so any leftover copy is
            // removed first.
            if (File.Exists(hedef)) File.Delete(hedef);

            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = kaynak,
                Version = 3,
                BusyTimeout = 15000
            };

            using (var conn = new SQLiteConnection(builder.ConnectionString))
            {
                conn.Open();

                // Writes a compacted snapshot of the database as one read transaction, so the copy
                // is consistent even while other connections use the source.
                using (var cmd = new SQLiteCommand("VACUUM INTO @hedef;", conn))
                {
                    cmd.Parameters.AddWithValue("@hedef", hedef);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #region Google Drive Metotları
        public async Task<bool> GoogleDriveBagliMiAsync()
        {
            return await GoogleDriveHelper.IsUserAuthenticatedAsync();
        }

        /// <summary>
        /// Searches all of Drive by folder name and returns the first match. Without one, it
        /// creates the folder with no parent, which puts it at the Drive root. Each caller runs
        /// this again and authenticates again.
        /// </summary>
        public async Task<string> GetOrCreateBackupFolderAsync()
        {
            var driveService = await GoogleDriveHelper.AuthenticateUserAsync();
            
            var listRequest = driveService.Files.List();
            listRequest.Q = "mimeType='application/vnd.google-apps.folder' and name='PazarApi Yedek' and trashed=false";
            listRequest.Fields = "files(id)";
            var result = await listRequest.ExecuteAsync();

            if (result.Files.Any())
            {
                return result.Files.First().Id;
            }

            var fileMetadata = new Google.Apis.Drive.v3.Data.File()
            {
                Name = "PazarApi Yedek",
                MimeType = "application/vnd.google-apps.folder"
            };

            var createRequest = driveService.Files.Create(fileMetadata);
            createRequest.Fields = "id";
            var file = await createRequest.ExecuteAsync();

            return file.Id;
        }
        #endregion
    }
}
