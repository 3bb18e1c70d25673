/*
 * Fills comboBox5 with store name and ID pairs for the marketplace chosen in comboBox6, and
 * provides a SQLite write helper that retries while the database is busy or locked. Changing the
 * platform first clears the dependent comboBox5 and comboBox4 and resets
 * _kopyaMagazaListesiPlatformu, then awaits one loader per platform. Each loader shown here
 * fetches JSON, passes its platform name to KopyaPlatformuMu after the awaits and stops if that
 * returns false. Otherwise it rebuilds comboBox5 and records the platform in
 * _kopyaMagazaListesiPlatformu.
 */
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : System.Windows.Forms.Form
    {
        /// <summary>
        /// Runs one non-query, retrying only on Busy or Locked result codes or a "database is
        /// locked" message, with attemptDelayMs between tries, until overallTimeoutMs has passed.
        /// With the defaults of 60000 and 200, that is at most about 300 retries. Thread.Sleep
        /// blocks the calling thread for each delay.
        /// </summary>
        private void ExecuteNonQueryWithRetry(System.Data.SQLite.SQLiteConnection conn, string sql, System.Action<System.Data.SQLite.SQLiteCommand> addParameters, int overallTimeoutMs = 60000, int attemptDelayMs = 200)
        {
            System.Diagnostics.Stopwatch sure = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // A new command is built on each attempt, so addParameters runs again on an
                    // empty parameter collection and must be safe to call more than once.
                    using (System.Data.SQLite.SQLiteCommand komut = new System.Data.SQLite.SQLiteCommand(sql, conn))
                    {
                        addParameters(komut);
                        komut.ExecuteNonQuery();
                    }
                }
                catch (System.Data.SQLite.SQLiteException ex) when (ex.ResultCode == System.Data.SQLite.SQLiteErrorCode.Busy || ex.ResultCode == System.Data.SQLite.SQLiteErrorCode.Locked || ex.Message.Contains("database is locked"))
                {
                    // The timer is checked only after a failure. Any other SQLite error or
                    // exception type skips this catch and reaches the caller on the first attempt.
                    if (sure.ElapsedMilliseconds > overallTimeoutMs)
                    {
                        // A bare throw rethrows the last busy or locked exception with its
                        // original stack trace.
                        throw;
                    }
                    System.Threading.Thread.Sleep(attemptDelayMs);
                    continue;
                }
                // Reached only after ExecuteNonQuery returns without throwing.
                break;
            }
        }

        /// <summary>
        /// Does nothing when the selection is cleared. The text of the selected item decides which
        /// loader runs.
        /// </summary>
        private async void comboBox6_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (comboBox6.SelectedItem == null)
            {
                return;
            }
            string secilenPlatform = comboBox6.SelectedItem.ToString();
            // The marker is cleared before loading, so the list for the old platform no longer
            // counts as loaded while the new request is pending.
            _kopyaMagazaListesiPlatformu = null;
            comboBox5.Items.Clear();
            comboBox5.SelectedIndex = -1;
            // DataSource is cleared before Items.Clear because WinForms does not allow changes to
            // Items while a DataSource is bound.
            comboBox4.DataSource = null;
            comboBox4.Items.Clear();
            comboBox4.SelectedIndex = -1;
            // Names are compared exactly, including the dotted capital İ in "İdefix". Any other
            // text only shows a warning and leaves both combo boxes empty.
            if (secilenPlatform == "Trendyol")
            {
                await LoadMagazaAdlariVeIdIntoComboBox5();
            }
            else if (secilenPlatform == "Hepsiburada")
            {
                await LoadHepsiburadaMagazaAdlariVeIdIntoComboBox5();
            }
            else if (secilenPlatform == "Ptt Avm")
            {
                await LoadPttavmMagazaAdlariIntoComboBox5();
            }
            else if (secilenPlatform == "Pazarama")
            {
                await LoadPazaramaMagazaAdlariIntoComboBox5();
            }
            else if (secilenPlatform == "İdefix")
            {
                await LoadIdefixMagazaAdlariIntoComboBox5();
            }
            else if (secilenPlatform == "Trendruum")
            {
                await LoadTrendruumMagazaAdlariIntoComboBox5();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Bilinmeyen platform: " + secilenPlatform, "Hata", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

        private async System.Threading.Tasks.Task LoadMagazaAdlariVeIdIntoComboBox5()
        {
            string url = "https://www.magaza-sunucusu.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza_adlari.php";
            try
            {
                // All default headers on the shared client are removed before the Bearer token is
                // set, so every later request through the same client carries only this header
                // set.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                // The POST has no body. The token header alone identifies the caller.
                System.Net.Http.HttpResponseMessage yanit = await client.PostAsync(url, null);
                // A non-success status throws HttpRequestException, which the first catch below
                // handles.
                yanit.EnsureSuccessStatusCode();
                string icerik = await yanit.Content.ReadAsStringAsync();
                // This check runs after both awaits because comboBox6 can change while the request
                // is pending. When it fails, the response is discarded without touching comboBox5.
                if (!KopyaPlatformuMu("Trendyol"))
                {
                    return;
                }
                dynamic sonuc = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(icerik);
                if (sonuc.success == true)
                {
                    comboBox5.Items.Clear();
                    // Each element of magazalar must have magaza_adi and magaza_id. Each one
                    // becomes a KeyValuePair of name and ID. A missing field throws partway
                    // through, leaving the items added so far, and the general catch reports it.
                    foreach (dynamic magaza in (System.Collections.IEnumerable)sonuc.magazalar)
                    {
                        comboBox5.Items.Add(new System.Collections.Generic.KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }
                    // This is set only after every item has been added. An error thrown earlier
                    // leaves the marker null.
                    _kopyaMagazaListesiPlatformu = "Trendyol";
                    if (comboBox5.Items.Count > 0)
                    {
                        comboBox5.SelectedIndex = 0;
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Trendyol mağaza bilgileri alınamadı.", "Bilgi", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Error messages are also suppressed when the platform no longer matches, so a
                // late failure does not pop up over another platform's list.
                if (!KopyaPlatformuMu("Trendyol"))
                {
                    return;
                }
                System.Windows.Forms.MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            catch (System.Exception ex)
            {
                if (!KopyaPlatformuMu("Trendyol"))
                {
                    return;
                }
                System.Windows.Forms.MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        private async System.Threading.Tasks.Task LoadHepsiburadaMagazaAdlariVeIdIntoComboBox5()
        {
            try
            {
                // A new manager wraps the form's shared client on each call. Its raw JSON is
                // parsed with the same success and magazalar shape as the Trendyol response.
                HepsiburadaMagazaManager magazaYoneticisi = new HepsiburadaMagazaManager(client);
                string icerik = await magazaYoneticisi.FetchRawHepsiburadaMagazaDetailsAsync();
                if (!KopyaPlatformuMu("Hepsiburada"))
                {
                    return;
                }
                // Parsing happens only after the platform check, so a stale response is never
                // deserialized.
                dynamic sonuc = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(icerik);
                if (sonuc.success == true)
                {
                    comboBox5.Items.Clear();
                    foreach (dynamic magaza in (System.Collections.IEnumerable)sonuc.magazalar)
                    {
                        comboBox5.Items.Add(new System.Collections.Generic.KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }
                    _kopyaMagazaListesiPlatformu = "Hepsiburada";
                    if (comboBox5.Items.Count > 0)
                    {
                        comboBox5.SelectedIndex = 0;
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Hepsiburada mağaza bilgileri alınamadı.", "Bilgi", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // As in the Trendyol loader, failures for a platform that is no longer selected
                // are dropped silently.
                if (!KopyaPlatformuMu("Hepsiburada"))
                {
                    return;
                }
                System.Windows.Forms.MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            catch (System.Exception ex)
            {
                if (!KopyaPlatformuMu("Hepsiburada"))
                {
                    return;
                }
                System.Windows.Forms.MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }
    }
}
