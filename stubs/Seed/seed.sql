-- Stand-in seed database: the engine's settings/db.mdb as SQLite, for the Jet OLE DB stand-in in stubs/OleDb.
-- Only the tables and columns the layer's SQL names, with an INTEGER PRIMARY KEY id where rows are inserted.
-- Off Windows the build runs this through sqlite3 into build/Seed/settings/db.mdb. Rows follow the tables.

CREATE TABLE kullanicilar (kullanici_id INTEGER PRIMARY KEY, kullanici_ad TEXT, kullanici_soyad TEXT, kullanici_sicil TEXT, kullanici_tc TEXT, kullanici_cep TEXT, kullanici_adres TEXT, kullanici_ek1 TEXT, kullanici_ek2 TEXT, kullanici_ek3 TEXT, kullanici_ek4 TEXT);
CREATE TABLE isler (is_id INTEGER PRIMARY KEY, is_dosya_no TEXT, is_ek2 TEXT);
CREATE TABLE taraflar (taraf_id INTEGER PRIMARY KEY, taraf_dosya_id INTEGER, taraf_ad_soyad TEXT, taraf_sifat TEXT);
CREATE TABLE uzlasma_teklif_formu (utf_id INTEGER PRIMARY KEY, utf_dosya_id INTEGER, utf_taraf_id INTEGER, utf_teklif TEXT);
CREATE TABLE Tablo1 (id INTEGER PRIMARY KEY, ek1 TEXT, ek2 TEXT, ek3 TEXT, ek4 TEXT, ek5 TEXT, ek6 TEXT, ek7 TEXT, ek8 TEXT);
CREATE TABLE Tablo5 (id INTEGER PRIMARY KEY, ek1 TEXT, ek2 TEXT, ek3 TEXT);
CREATE TABLE Sablonlar (sablon_id INTEGER PRIMARY KEY, sablon_tur TEXT, sablon_adi TEXT, sablon_aciklama TEXT, sablon_varsayilan TEXT, sablon_sahibi TEXT, sablon_url_adi TEXT);

-- The local user (Settings kullanici_id 1), no password set.
INSERT INTO kullanicilar (kullanici_id) VALUES (1);
