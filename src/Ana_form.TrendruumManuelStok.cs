/*
 * Two menu click handlers start a Trendruum job for one store and supplier, reading the store
 * name, store id, supplier and API credentials from the clicked menu item's Tag. One handler sends
 * the supplier's products, and the other runs a comparative stock update. Each job runs on a
 * worker thread, and any exception it throws is masked and written to richTextBox1.
 */
using FuzzySharp;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Formatting = Newtonsoft.Json.Formatting;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async void TrendruumTedarikciItem_Click(object sender, EventArgs e)
        {
            // The handler returns without logging when the sender is not a menu item or has no
            // Tag.
            if (!(sender is ToolStripMenuItem mi) || mi.Tag == null) return;
            // The Tag is bound dynamically, so its members are looked up at run time, and a null
            // member gives a null string through ?.ToString().
            dynamic t = mi.Tag;
            string magazaAdi = (string)t.MagazaAdi?.ToString();
            string magazaId = (string)t.MagazaId?.ToString();
            string tedarikci = (string)t.Tedarikci?.ToString();
            string apiKey = (string)t.ApiKey?.ToString();
            string apiSecret = (string)t.ApiSecretKey?.ToString();

            try
            {
                // Task.Run keeps the UI thread free, and awaiting it rethrows the job's exception
                // here so the catch block logs it.
                await Task.Run(() => SendTrendruumProductsForTedarikciAsync(
                    magazaAdi, magazaId, tedarikci, apiKey, apiSecret, null, null, null));
            }
            catch (Exception ex)
            {
                // The exception message goes through GunlukMaskesi.Maskele before it reaches the
                // log box.
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[TRR][ERR] {Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message)}\n");
            }
        }

        private async void TrendruumManuelStok_Click(object sender, EventArgs e)
        {
            if (!(sender is ToolStripMenuItem mi) || mi.Tag == null) return;
            dynamic t = mi.Tag;
            string magazaAdi = (string)t.MagazaAdi?.ToString();
            string magazaId = (string)t.MagazaId?.ToString();
            string tedarikci = (string)t.Tedarikci?.ToString();
            string apiKey = (string)t.ApiKey?.ToString();
            string apiSecret = (string)t.ApiSecretKey?.ToString();

            try
            {
                // The single supplier is wrapped in a one-item list. The "[TRR-STOK]" prefix
                // matches the one on this handler's error line.
                await Task.Run(() => TrendruumKarsilastirmaliGuncelleAsync(
                    magazaAdi, magazaId, apiKey, apiSecret,
                    new System.Collections.Generic.List<string> { tedarikci },
                    true, false, "[TRR-STOK]"));
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[TRR-STOK][ERR] {Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message)}\n");
            }
        }
    }
}
