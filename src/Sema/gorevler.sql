-- gorevler.sqlite: the task queue (XmlServisi adds tasks, GorevKuyruguYoneticisi runs them).
-- VeritabaniSemasi.Olustur() runs this file at start; each table is created only when missing.
-- Helpers of other parts: append your tables below.
CREATE TABLE IF NOT EXISTS TaskQueue (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TaskType TEXT NOT NULL,
    Payload TEXT,
    Status TEXT NOT NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    ProcessedAt DATETIME,
    ErrorMessage TEXT
);
