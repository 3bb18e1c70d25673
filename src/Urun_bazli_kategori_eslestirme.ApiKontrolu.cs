/*
 * Checks every cached store's N11 API credentials concurrently, records each store's active flag,
 * logs a green or red line per store and refreshes that store's entry in the store checklist on
 * the UI thread.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using FuzzySharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        public async Task CheckAllApis()
        {
            AppendLog("API durumu kontrol ediliyor...");
            
            // Select is lazy, so the per-store checks only start when Task.WhenAll enumerates this
            // sequence.
            var tasks = _storeCache.Select(async store =>
            {
                try
                {
                    var result = await VerifyN11ApiAsync(store.AppKey, store.AppSecret);
                    store.IsApiActive = result.IsActive;
                    
                    if (result.IsActive)
                    {
                        AppendStyledLog($"[API-AKTİF] {store.MagazaAdi} bağlantısı başarılı.", Color.ForestGreen);
                    }
                    else
                    {
                        AppendStyledLog($"[API-PASİF] {store.MagazaAdi} hatası: {result.ErrorMessage}", Color.Firebrick);
                    }

                    // Continuations may resume off the UI thread, so the list update is marshalled
                    // with BeginInvoke there.
                    if (checkedListBoxMagazalar.InvokeRequired)
                        checkedListBoxMagazalar.BeginInvoke(new Action(() => UpdateStoreInList(store)));
                    else
                        UpdateStoreInList(store);
                }
                catch (Exception ex)
                {
                    // A failing store is only logged; its IsApiActive and list entry stay
                    // unchanged, and the other checks go on.
                    AppendStyledLog($"[API-HATA] {store.MagazaAdi} kontrol edilemedi: {ex.Message}", Color.Firebrick);
                }
            });

            // Completes once every store's check has finished.
            await Task.WhenAll(tasks);
        }
    }
}
