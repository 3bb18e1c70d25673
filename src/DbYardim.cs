/*
 * Runs work on the thread pool, opens SQLite and MySQL connections, and keeps one shared MySQL
 * connection. Every MySQL connection here takes its string from the OpencartMySql config entry, or
 * from the built-in default when that entry is missing.
 */
using System;
using System.Configuration;
using System.Data.SQLite;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Veritabanı işlerini arayüz iş parçacığından alan ve bağlantı açan yardımcılar.</summary>
    public static class DbYardim
    {
        public static Task ArkaPlanda(Action is_) => Task.Run(is_);

        public static Task<T> ArkaPlanda<T>(Func<T> is_) => Task.Run(is_);

        /// <summary>
        /// The connection is returned already open, and the caller owns and disposes it.
        /// </summary>
        public static SQLiteConnection SqliteAc(string connectionString)
        {
            var conn = new SQLiteConnection(connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>Mağazanın MySQL veritabanına (App.config: OpencartMySql) açık bir bağlantı.</summary>
        public static MySqlConnection MySqlAc()
        {
            // Each call opens a new connection separate from the shared one, so the caller must
            // dispose it.
            var conn = new MySqlConnection(GlobalConnection.ConnectionString);
            conn.Open();
            return conn;
        }
    }

    /// <summary>Mağazanın MySQL veritabanına paylaşılan bağlantı.</summary>
    public static class GlobalConnection
    {
        public static MySqlConnection MySqlConnection { get; private set; }

        public static string ConnectionString =>
            ConfigurationManager.ConnectionStrings["OpencartMySql"]?.ConnectionString
            ?? "Server=127.0.0.1;Port=3306;Database=opencart;Uid=opencart;Pwd=opencart;CharSet=utf8mb4;SslMode=None";

        public static void InitializeConnection()
        {
            // The connection object is created on the first call and reused afterwards. A closed
            // or broken one is reopened with the string it was created with.
            if (MySqlConnection == null)
                MySqlConnection = new MySqlConnection(ConnectionString);
            if (MySqlConnection.State != System.Data.ConnectionState.Open)
                MySqlConnection.Open();
        }

        /// <summary>Bağlantı ayarı değişince (Baglanti formu) paylaşılan bağlantıyı bırakır; sonraki açılış yeni ayarı kullanır.</summary>
        public static void YenidenKur()
        {
            CloseConnection();
            MySqlConnection = null;
        }

        public static void CloseConnection()
        {
            // The object is kept after closing, so InitializeConnection reopens it with its old
            // string. YenidenKur nulls it to force a new one.
            if (MySqlConnection != null && MySqlConnection.State != System.Data.ConnectionState.Closed)
                MySqlConnection.Close();
        }
    }
}
