/*
 * Runs periodic maintenance jobs each time IslemleriKontrolEtAsync is called. It queues XML and
 * stock/price tasks on XmlServisi, refreshes the scrolling text and the version label through
 * callbacks given by the caller, checks and runs the daily backup, prunes old update rows from the
 * local SQLite database, and starts the XML publishing job. Each job is throttled by comparing
 * DateTime.Now with its own last-run time, kept in the sonCalismaZamani dictionary or in dedicated
 * fields, so frequent calls run only the jobs whose interval has passed. Backup status goes to a
 * label and its tooltip, marshalled to the UI thread when needed.
 */
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class Timer_islemleri
    {
        private readonly XmlServisi _xmlServisi;
        private bool isFetching;
        /// <summary>
        /// Last run time per job key. Each check reads and updates only its own key, so these keys
        /// must match the strings used in the check methods exactly, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, DateTime> sonCalismaZamani;
        /// <summary>
        /// Starts at MinValue, so the first call to the entry point runs the backup check at once.
        /// </summary>
        private DateTime sonGoogleDriveKontrolZamani = DateTime.MinValue;
        private readonly Func<Task> _kayanYaziGuncelleCallback;
        private readonly Func<string, Task> _updateVersionLabelCallback;
        private readonly YedeklemeHizmeti _yedeklemeHizmeti = new YedeklemeHizmeti();
        

        private readonly Label _label9;


        private readonly System.Windows.Forms.ToolTip _yedeklemeToolTip = new System.Windows.Forms.ToolTip();
        public Timer_islemleri(
            XmlServisi xmlServisi,
            Func<Task> kayanYaziGuncelleCallback,
            Func<string, Task> updateVersionLabelCallback,
            Label label9)
        {
            _xmlServisi = xmlServisi;
            _kayanYaziGuncelleCallback = kayanYaziGuncelleCallback;
            _updateVersionLabelCallback = updateVersionLabelCallback;
            _label9 = label9; 

            // MinValue makes those jobs due on the first call. DeleteUpdateRecords starts at Now,
            // so the first cleanup runs only after an hour has passed.
            sonCalismaZamani = new Dictionary<string, DateTime>
            {
                { "XmlGuncelleme", DateTime.MinValue },
                { "XmlKontrol", DateTime.MinValue },
                { "StokFiyatGuncelleme", DateTime.MinValue },
                { "KayanYaziGuncelleme", DateTime.MinValue },
                { "VersiyonKontrolu", DateTime.MinValue },
                { "DeleteUpdateRecords", DateTime.Now }
            };
        }

        /// <summary>
        /// Checks run one after another in this order, and each is awaited. A slow job delays the
        /// ones after it, and an exception from one skips the rest for this call. Only
        /// XmlYayiniKontrolEt passes the token on to further code.
        /// </summary>
        public async Task IslemleriKontrolEtAsync(CancellationToken token)
        {
            await XmlGuncellemeIsleminiKontrolEt(token);
            await XmlKontrolIsleminiKontrolEt(token);
            await StokFiyatGuncellemesiniKontrolEt(token);
            await KayanYaziIsleminiKontrolEt(token);
            await VersiyonKontrolunuYapAsync(token);
            await GoogleDriveYedeklemeKontrolEtAsync(token);
            await DeleteUpdateRecordsKontrolEt(token);
            XmlYayiniKontrolEt(token);

        }
        /// <summary>
        /// Seeded 58 minutes in the past, so the first publish runs about two minutes after
        /// construction and then hourly. For example, created at 10:00 the value is 09:02, and the
        /// 60-minute test first passes at 10:02.
        /// </summary>
        private DateTime sonXmlYayinKontrolu = DateTime.Now.AddMinutes(-58);

        private void XmlYayiniKontrolEt(CancellationToken token)
        {
            if ((DateTime.Now - sonXmlYayinKontrolu).TotalMinutes < 60)
                return;
            // The timestamp is set before the job starts. The job is started with Task.Run and not
            // awaited, so it runs in the background, and a failure inside it neither reaches this
            // method nor resets the timer.
            sonXmlYayinKontrolu = DateTime.Now;
            Task.Run(() => Opencart_Pazaryeri_Entegrasyonu.Services.XmlYayinServisi.ArkaPlanAsync(token));
        }

        private async Task XmlKontrolIsleminiKontrolEt(CancellationToken token)
        {
            // Runs once at least 60 seconds have passed. The timestamp is updated only after
            // EnqueueTaskAsync returns, so if it throws, the job stays due on the next call.
            if ((DateTime.Now - sonCalismaZamani["XmlKontrol"]).TotalSeconds >= 60)
            {
                string deger = "{ \"Xml Güncellemeleri Kontrol Edildi\" }";
                await _xmlServisi.EnqueueTaskAsync("XmlKontrol", deger);
                sonCalismaZamani["XmlKontrol"] = DateTime.Now;
            }
        }

        private async Task XmlGuncellemeIsleminiKontrolEt(CancellationToken token)
        {
            if ((DateTime.Now - sonCalismaZamani["XmlGuncelleme"]).TotalSeconds >= 60)
            {
                string deger = "{ \"Xml Güncelleme İşlemleri Yapıldı\" }";
                await _xmlServisi.EnqueueTaskAsync("XmlGuncelleme", deger);
                sonCalismaZamani["XmlGuncelleme"] = DateTime.Now;
            }
        }

        private async Task StokFiyatGuncellemesiniKontrolEt(CancellationToken token)
        {
            if ((DateTime.Now - sonCalismaZamani["StokFiyatGuncelleme"]).TotalSeconds >= 960) // 16 Dakika = 960
            {
                string deger = "{ \"Stok ve Fiyatlar Güncellendi\" }";
                await _xmlServisi.EnqueueTaskAsync("StokFiyatGuncelleme", deger);
                sonCalismaZamani["StokFiyatGuncelleme"] = DateTime.Now;
            }
        }

        private async Task KayanYaziIsleminiKontrolEt(CancellationToken token)
        {
            if ((DateTime.Now - sonCalismaZamani["KayanYaziGuncelleme"]).TotalHours >= 1)
            {
                await _kayanYaziGuncelleCallback();
                sonCalismaZamani["KayanYaziGuncelleme"] = DateTime.Now;
            }
        }

        private async Task VersiyonKontrolunuYapAsync(CancellationToken token)
        {
            if ((DateTime.Now - sonCalismaZamani["VersiyonKontrolu"]).TotalHours >= 1)
            {
                // Compares against the version literal passed here. The label callback receives
                // one of three status strings.
                await CheckVersionAsync("2.3");
                sonCalismaZamani["VersiyonKontrolu"] = DateTime.Now;
            }
        }

        private async Task CheckVersionAsync(string currentVersion)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string versionCheckUrl = @"https://updates.example/opencart_pazaryeri_entegrasyonu/version_check/version_check.txt";
                    string onlineVersion = await client.GetStringAsync(versionCheckUrl);

                    // The downloaded text is trimmed so a trailing newline in the file does not
                    // make an equal version look different. Case is ignored.
                    if (onlineVersion.Trim().Equals(currentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        await _updateVersionLabelCallback("Güncel");
                    }
                    else
                    {
                        await _updateVersionLabelCallback("Güncel Değil");
                    }
                }
            }
            catch
            {
                // Any failure, such as no network or a non-success HTTP status thrown by
                // GetStringAsync, reports Hata instead of propagating, so the remaining checks
                // still run.
                await _updateVersionLabelCallback("Hata");
            }
        }

        private async Task GoogleDriveYedeklemeKontrolEtAsync(CancellationToken token)
        {
            if ((DateTime.Now - sonGoogleDriveKontrolZamani).TotalHours >= 1)
            {
                // The timestamp is set before the awaits, so if any backup call throws, the check
                // is still not retried until an hour later.
                sonGoogleDriveKontrolZamani = DateTime.Now;

                bool hizmetAktifMi = await _yedeklemeHizmeti.HizmetAktifMiAsync();
                bool oturumAcikMi = await _yedeklemeHizmeti.GoogleDriveBagliMiAsync();
                // The time is taken once here and reused in every message the backup callback
                // reports, so all progress lines show the check time rather than each message's
                // own time.
                string saat = $"[{DateTime.Now:HH:mm}]";

                if (hizmetAktifMi && oturumAcikMi)
                {
                    var sonYedekTarihi = await _yedeklemeHizmeti.SonYedekTarihiniGetirAsync();

                    // A backup is due when none was ever made or the last one is a full day or
                    // more old. For example, a backup 20 hours ago gives about 0.83 days, so only
                    // the up-to-date status is shown.
                    bool yedeklemeGerekli = !sonYedekTarihi.HasValue ||
                                            (DateTimeOffset.Now - sonYedekTarihi.Value).TotalDays >= 1;

                    if (yedeklemeGerekli)
                    {
                        string calisanDizin = Application.StartupPath;

                        
                        await _yedeklemeHizmeti.YedeklemeYapAsync(calisanDizin, (mesaj) =>
                        {
                            // Messages starting with Hata show a short red warning on the label,
                            // while the full text goes to the tooltip.
                            if (mesaj.StartsWith("Hata"))
                            {
                                LabelYazdir(saat + " 🔴 Yedekleme Başarısız! (Detay için fareyi bekletin)", $"{saat} {mesaj}", Color.Red);
                            }
                            else
                            {
                                LabelYazdir(saat + " " + mesaj, $"{saat} {mesaj}", Color.Black);
                            }
                        });
                    }
                    else
                    {
                        LabelYazdir(saat + " Yedek güncel.", $"{saat} Son yedek güncel. Saatlik kontrol edilir. Günlük yedeklenir.", Color.Green);
                    }
                }
                else
                {
                    // When both flags are false, only the disabled-service warning is shown,
                    // because it is tested first.
                    if (!hizmetAktifMi)
                    {
                        LabelYazdir($"{saat} 🔴 DİKKAT: Yedekleme KAPALI!", $"{saat} 🔴 DİKKAT: Yedekleme KAPALI! Olası bir çökmeye karşı lütfen ayarlardan Aktif edin.", Color.Red);
                    }
                    else if (!oturumAcikMi)
                    {
                        LabelYazdir($"{saat} 🔴 DİKKAT: Drive oturumu kapalı!", $"{saat} 🔴 DİKKAT: Google Drive oturumu açık değil! Yedekleme yapılamıyor. Lütfen giriş yapın.", Color.Red);
                    }
                }
            }
        }
        /// <summary>
        /// Sets the short text and colour on the label and the long text as its tooltip. Off the UI
        /// thread it uses Invoke, which blocks until the UI thread has applied the change.
        /// </summary>
        private void LabelYazdir(string kisaMesaj, string uzunMesaj, Color renk)
        {
            // Ekranda görünen kısa yazı
            if (_label9.InvokeRequired)
            {
                _label9.Invoke(new Action(() =>
                {
                    _label9.Text = kisaMesaj;
                    _label9.ForeColor = renk;
                    _yedeklemeToolTip.SetToolTip(_label9, uzunMesaj); // Uzun mesaj buraya
                }));
            }
            else
            {
                _label9.Text = kisaMesaj;
                _label9.ForeColor = renk;
                _yedeklemeToolTip.SetToolTip(_label9, uzunMesaj); // Uzun mesaj buraya
            }
        }
        private static readonly object _sqliteLock = new object();

        private async Task DeleteUpdateRecordsKontrolEt(CancellationToken token)
        {
            // Prunes both update types once an hour, one after another. Each call takes and
            // releases the shared semaphore on its own.
            if ((DateTime.Now - sonCalismaZamani["DeleteUpdateRecords"]).TotalHours >= 1)
            {
                string[] updateTypes = { "Fiyat Güncelleme", "Stok Güncelleme" };

                foreach (var updateType in updateTypes)
                {
                    await DeleteUpdateRecordsAsync(updateType);
                }

                sonCalismaZamani["DeleteUpdateRecords"] = DateTime.Now;
            }
        }

        public async Task DeleteUpdateRecordsAsync(string updateType)
        {
            // The semaphore from GlobalLocks serialises database access with other code that uses
            // it. It is released in finally on every path.
            await GlobalLocks.SQLiteSemaphore.WaitAsync();

            try
            {
                // The data source is relative, so the file is resolved against the process working
                // directory. WAL mode and a 60000 ms busy timeout let the delete wait for other
                // connections instead of failing at once.
                string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";

                using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // Deletes rows of the given field whose value is set and whose date is at
                    // least an hour old. SQLite's 'now' is UTC, so tarih is compared with one hour
                    // before the current UTC time.
                    string sql = @"
                DELETE FROM guncelleme_yap
                WHERE guncellenecek_deger IS NOT NULL
                  AND guncellenecek_alan = @updateType
                  AND datetime(tarih) <= datetime('now', '-1 hour')
            ";

                    using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@updateType", updateType);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (System.Data.SQLite.SQLiteException ex) when (ex.Message.Contains("database is locked"))
            {
                // Lock errors are logged with their own prefix. No exception leaves this method,
                // so the caller still updates the hourly timestamp.
                LogHata("DeleteUpdateRecordsAsync - Database is locked hatası: " + ex.Message);
            }
            catch (Exception ex)
            {
                LogHata("DeleteUpdateRecordsAsync - Diğer hata: " + ex.Message);
            }
            finally
            {
                GlobalLocks.SQLiteSemaphore.Release();
            }
        }



        private void LogHata(string mesaj)
        {
            try
            {
                // Appends to hatalar.txt in the working directory. Any write failure is swallowed,
                // so logging never throws to the caller.
                File.AppendAllText("hatalar.txt", $"[{DateTime.Now}] {mesaj}{Environment.NewLine}");
            }
            catch
            {
            }
        }

    }
}
