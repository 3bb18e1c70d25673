-- The shop's own MySQL (OpenCart) database that Site_siparisleri, Siparis_detay and Musteriler read
-- and write through GlobalConnection / DbYardim.MySqlAc (App.config "OpencartMySql"): the tables and
-- columns the code uses. Safe to run again (IF NOT EXISTS / INSERT IGNORE); stubs/start.sh loads it
-- into MariaDB as root.
CREATE DATABASE IF NOT EXISTS opencart CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'opencart'@'localhost' IDENTIFIED BY 'opencart';
CREATE USER IF NOT EXISTS 'opencart'@'127.0.0.1' IDENTIFIED BY 'opencart';
GRANT ALL PRIVILEGES ON opencart.* TO 'opencart'@'localhost';
GRANT ALL PRIVILEGES ON opencart.* TO 'opencart'@'127.0.0.1';
USE opencart;

CREATE TABLE IF NOT EXISTS oc_customer (
    customer_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    firstname VARCHAR(32) NOT NULL DEFAULT '',
    lastname VARCHAR(32) NOT NULL DEFAULT '',
    email VARCHAR(96) NOT NULL DEFAULT '',
    telephone VARCHAR(32) NOT NULL DEFAULT '',
    date_added DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS oc_order_status (
    order_status_id INT NOT NULL,
    language_id INT NOT NULL DEFAULT 1,
    name VARCHAR(32) NOT NULL,
    PRIMARY KEY (order_status_id, language_id)
);

CREATE TABLE IF NOT EXISTS oc_order (
    order_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    customer_id INT NOT NULL DEFAULT 0,
    firstname VARCHAR(32) NOT NULL DEFAULT '',
    lastname VARCHAR(32) NOT NULL DEFAULT '',
    email VARCHAR(96) NOT NULL DEFAULT '',
    telephone VARCHAR(32) NOT NULL DEFAULT '',
    payment_city VARCHAR(128) NOT NULL DEFAULT '',
    payment_method VARCHAR(128) NOT NULL DEFAULT '',
    shipping_firstname VARCHAR(32) NOT NULL DEFAULT '',
    shipping_lastname VARCHAR(32) NOT NULL DEFAULT '',
    shipping_address_1 VARCHAR(128) NOT NULL DEFAULT '',
    shipping_city VARCHAR(128) NOT NULL DEFAULT '',
    shipping_zone VARCHAR(128) NOT NULL DEFAULT '',
    shipping_method VARCHAR(128) NOT NULL DEFAULT '',
    comment TEXT,
    total DECIMAL(15,4) NOT NULL DEFAULT 0,
    order_status_id INT NOT NULL DEFAULT 0,
    date_added DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    date_modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS oc_order_product (
    order_product_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    order_id INT NOT NULL,
    product_id INT NOT NULL DEFAULT 0,
    name VARCHAR(255) NOT NULL DEFAULT '',
    model VARCHAR(64) NOT NULL DEFAULT '',
    quantity INT NOT NULL DEFAULT 1,
    price DECIMAL(15,4) NOT NULL DEFAULT 0,
    total DECIMAL(15,4) NOT NULL DEFAULT 0,
    tax DECIMAL(15,4) NOT NULL DEFAULT 0,
    KEY order_id (order_id)
);

-- The order statuses an OpenCart install comes with.
INSERT IGNORE INTO oc_order_status (order_status_id, language_id, name) VALUES
    (1, 1, 'Beklemede'), (2, 1, 'Hazırlanıyor'), (3, 1, 'Kargoya Verildi'), (5, 1, 'Tamamlandı'),
    (7, 1, 'İptal Edildi'), (11, 1, 'İade Edildi');
