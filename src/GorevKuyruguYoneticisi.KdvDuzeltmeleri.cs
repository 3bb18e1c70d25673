/*
 * Reads the correction pairs stored for one source name from the local SQLite table
 * import_duzeltmeler and returns them as a dictionary from the uncorrected kdv value to its
 * corrected form.
 */
using FuzzySharp;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using OpenAI.Chat;
using OpenAI.Moderations;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Windows.Forms;
using System.ClientModel;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class GorevKuyruguYoneticisi
    {
        
         
        /// <summary>
        /// Opens a new connection and runs the query on every call, and returns an empty dictionary
        /// when no rows match kaynakAdi.
        /// </summary>
        private Dictionary<string, string> LoadKdvCorrectionsOnce(string kaynakAdi)
        {
            var corrections = new Dictionary<string, string>();
            // The relative file path resolves against the process working directory, and
            // BusyTimeout lets the read wait up to 15000 ms on a lock instead of failing at once.
            const string sqlitePath = @"Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new System.Data.SQLite.SQLiteConnection(sqlitePath))
            {
                conn.Open();

                string query = @"
            SELECT kdv_xml_duzeltilmemis, kdv_xml_duzeltilmis
            FROM import_duzeltmeler
            WHERE kaynak_adi = @kaynakAdi
        ";

                using (var cmd = new System.Data.SQLite.SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var from = reader["kdv_xml_duzeltilmemis"]?.ToString();
                            var to = reader["kdv_xml_duzeltilmis"]?.ToString();

                            // Rows with a null or empty value in either column are skipped.
                            if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
                            {
                                // Keys are trimmed and assigned through the indexer, so " 18 " and
                                // "18" collide and the later row silently overwrites the earlier
                                // one.
                                corrections[from.Trim()] = to.Trim();
                            }
                        }
                    }
                }
            }

            return corrections;
        }
        
    }
}
