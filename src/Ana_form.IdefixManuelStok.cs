/*
 * Two menu-click handlers read store, supplier and API credential values from the clicked menu
 * item's Tag and pass them to background work; the second restricts the comparison update to that
 * one supplier and to stock only.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using FuzzySharp;
using System.ServiceModel.Syndication;
using Microsoft.Web.WebView2.Core;
using OpenAI.Chat;
using MySql.Data.MySqlClient;
using System.IO.Compression;
using System.Text.Json; 


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {

        private async void IdefixTedarikciItem_Click(object sender, EventArgs e)
        {
            // Without a ToolStripMenuItem sender carrying a Tag, the handler does nothing.
            if (!(sender is ToolStripMenuItem item) || item.Tag == null) return;
            // Members are bound at runtime, so a Tag lacking one throws; the ?. only covers
            // members that are null.
            dynamic row = item.Tag;
            string magazaAdi = row.MagazaAdi?.ToString();
            string magazaId = row.MagazaId?.ToString();
            string tedarikci = row.Tedarikci?.ToString();
            string apiKey = row.ApiKey?.ToString();
            string apiSecret = row.ApiSecretKey?.ToString();
            // Task.Run keeps the work off the UI thread; in this async void handler, an exception
            // from the awaited task is not returned to any caller.
            await Task.Run(() => SendIdefixProductsForTedarikciAsync(
                magazaAdi, magazaId, tedarikci, apiKey, apiSecret));
        }


        private async void IdefixManuelStok_Click(object sender, EventArgs e)
        {
            if (!(sender is ToolStripMenuItem item) || item.Tag == null) return;
            dynamic row = item.Tag;
            string magazaAdi = row.MagazaAdi?.ToString();
            string magazaId = row.MagazaId?.ToString();
            string tedarikci = row.Tedarikci?.ToString();
            string apiKey = row.ApiKey?.ToString();
            string apiSecret = row.ApiSecretKey?.ToString();
            // The single supplier is wrapped in a one-item list.
            await Task.Run(() => IdxMagazayiKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, apiKey
                , apiSecret, new List<string> { tedarikci }, KarsilastirmaTuru.Stok));
        }
    }
}
