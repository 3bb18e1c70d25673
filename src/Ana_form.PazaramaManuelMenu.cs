/*
 * Menu handlers that start a manual Pazarama update for one store. Each handler reads the store
 * name, id, supplier and API keys from the clicked menu item's Tag. It then runs the shared
 * comparison update on a worker thread. The two handlers differ only in the final flag they pass
 * (true for the stock item, false for the price item) and in their error prefix.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Opencart_Pazaryeri_Entegrasyonu.Ana_form;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async void PazaramaManuelStok_Click(object sender, EventArgs e)
        {
            var menuItem = sender as ToolStripMenuItem;
            // Clicks from items without a Tag are ignored, so no update starts.
            if (menuItem?.Tag == null)
                return;

            // Each Tag property is read dynamically and converted with ?.ToString(), so a null
            // property becomes a null string instead of throwing.
            dynamic bilgi = menuItem.Tag;
            string magazaAdi = bilgi.MagazaAdi?.ToString();
            string magazaId = bilgi.MagazaId?.ToString();
            string tedarikci = bilgi.Tedarikci?.ToString();
            string apiKey = bilgi.ApiKey?.ToString();
            string apiSecretKey = bilgi.ApiSecretKey?.ToString();

            try
            {
                // Task.Run keeps the update off the UI thread, and awaiting it rethrows any
                // failure into the catch below.
                await Task.Run(() => PzMagazayiKarsilastirmaliGuncelleAsync(
                    magazaAdi, magazaId, apiKey, apiSecretKey,
                    new List<string> { tedarikci }, true));
            }
            catch (Exception ex)
            {
                // The error is logged rather than rethrown, because an exception escaping an async
                // void handler has no caller to observe it.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ-STOK][ERR] " + ex.Message + "\n");
            }
        }

        private async void PazaramaManuelFiyat_Click(object sender, EventArgs e)
        {
            try
            {
                var menuItem = sender as ToolStripMenuItem;
                if (menuItem?.Tag == null)
                    return;

                dynamic bilgi = menuItem.Tag;
                string magazaAdi = bilgi.MagazaAdi?.ToString();
                string magazaId = bilgi.MagazaId?.ToString();
                string tedarikci = bilgi.Tedarikci?.ToString();
                string apiKey = bilgi.ApiKey?.ToString();
                string apiSecretKey = bilgi.ApiSecretKey?.ToString();

                // Same call as the stock handler except for the false flag.
                await Task.Run(() => PzMagazayiKarsilastirmaliGuncelleAsync(
                    magazaAdi, magazaId, apiKey, apiSecretKey,
                    new List<string> { tedarikci }, false));
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ-FIYAT][ERR] " + ex.Message + "\n");
            }
        }
    }
}
