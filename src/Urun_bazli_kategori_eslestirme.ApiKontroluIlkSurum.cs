// Left out of the build (README: "Files left out of the build"). A first-commit member of
// Urun_bazli_kategori_eslestirme.N11MagazaListesi.cs, kept unchanged: it sets ApiDurumu and ApiDurumColor on N11StoreInfo and reads
// ApiKey, ApiSecret and result.Success, which no class holds; its caller uses CheckAllApis (Urun_bazli_kategori_eslestirme.ApiKontrolu.cs).
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// One task per store, all running at once. Each task sets its store's status and then
        /// marshals the list refresh to the UI thread.
        /// </summary>
        private async Task CheckAllStoreApisAsync()
        {
            AppendLog("[SİSTEM] Arka planda mağaza API kontrolleri başlatıldı...");

            var tasks = new List<Task>();
            foreach (var store in _storeCache)
            {
                tasks.Add(Task.Run(async () =>
                {
                    var result = await VerifyN11ApiAsync(store.ApiKey, store.ApiSecret);
                    if (result.Success)
                    {
                        store.ApiDurumu = "✅ Aktif";
                        store.ApiDurumColor = Color.Green;
                    }
                    else
                    {
                        store.ApiDurumu = "❌ Yetkisiz";
                        store.ApiDurumColor = Color.Red;
                    }

                    // UI güncelleme
                    this.Invoke(new Action(() => UpdateStoreInList(store)));
                }));
            }

            await Task.WhenAll(tasks);
            AppendLog("[SİSTEM] Tüm mağaza API kontrolleri tamamlandı.");
        }
    }
}
