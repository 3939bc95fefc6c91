-- Stand-in seed database: the engine's settings/db.mdb as SQLite, for the Jet OLE DB stand-in in stubs/OleDb.
-- Only the tables and columns the layer's SQL names, with an INTEGER PRIMARY KEY id where rows are inserted.
-- Off Windows the build runs this through sqlite3 into build/Seed/settings/db.mdb. Rows follow the tables.

CREATE TABLE kullanicilar (kullanici_id INTEGER PRIMARY KEY, kullanici_ad TEXT, kullanici_soyad TEXT, kullanici_sicil TEXT, kullanici_tc TEXT, kullanici_cep TEXT, kullanici_adres TEXT, kullanici_ek1 TEXT, kullanici_ek2 TEXT, kullanici_ek3 TEXT, kullanici_ek4 TEXT);
CREATE TABLE isler (is_id INTEGER PRIMARY KEY, is_dosya_no TEXT, is_ek2 TEXT, is_birim TEXT, is_mahkeme TEXT, is_esas_no TEXT, is_suc TEXT, is_suc_tarihi TEXT, is_taraf_sayisi TEXT, is_gorev_tarihi TEXT, is_adliye TEXT, is_ucret TEXT, is_gider TEXT, is_durum TEXT);
CREATE TABLE taraflar (taraf_id INTEGER PRIMARY KEY, taraf_dosya_id INTEGER, taraf_ad_soyad TEXT, taraf_sifat TEXT, taraf_tc TEXT, taraf_dogum_yeri TEXT, taraf_baba TEXT, taraf_adres TEXT, taraf_anne TEXT, taraf_tel TEXT, taraf_il TEXT, taraf_ilce TEXT, taraf_dogum_tarihi TEXT, taraf_tip INTEGER, taraf_temsil TEXT, taraf_temsilci_ad TEXT, taraf_temsilci_tc TEXT, taraf_temsilci_adres TEXT);
CREATE TABLE uzlasma_teklif_formu (utf_id INTEGER PRIMARY KEY, utf_dosya_id INTEGER, utf_taraf_id INTEGER, utf_teklif TEXT);
CREATE TABLE Tablo1 (id INTEGER PRIMARY KEY, ek1 TEXT, ek2 TEXT, ek3 TEXT, ek4 TEXT, ek5 TEXT, ek6 TEXT, ek7 TEXT, ek8 TEXT);
CREATE TABLE Tablo5 (id INTEGER PRIMARY KEY, ek1 TEXT, ek2 TEXT, ek3 TEXT);
CREATE TABLE Sablonlar (sablon_id INTEGER PRIMARY KEY, sablon_tur TEXT, sablon_adi TEXT, sablon_aciklama TEXT, sablon_varsayilan TEXT, sablon_sahibi TEXT, sablon_url_adi TEXT);

-- The local user (Settings kullanici_id 1), no password set.
INSERT INTO kullanicilar (kullanici_id) VALUES (1);

-- The engine stand-in's rows: the three templates it fills (stubs/Engine/Templates) and a case with two parties.
INSERT INTO Sablonlar (sablon_id, sablon_tur, sablon_adi, sablon_aciklama, sablon_varsayilan, sablon_sahibi, sablon_url_adi) VALUES
 (1, 'Uzlaştırma Teklif Formu', 'docx', 'Tarafa gönderilen teklif formu', 'VARSAYILAN', '0', 'uzlasma_teklif_formu'),
 (2, 'Davet Mektubu', 'docx', 'Görüşmeye davet mektubu', 'VARSAYILAN', '0', 'davet_mektubu'),
 (3, 'Tebligat Üst Yazısı', 'docx', 'Tebligat belgelerinin üst yazısı', 'VARSAYILAN', '0', 'tebligat_ust_yazisi');
INSERT INTO isler (is_id, is_dosya_no, is_ek2, is_birim, is_mahkeme, is_esas_no, is_suc, is_suc_tarihi, is_taraf_sayisi, is_gorev_tarihi, is_adliye, is_ucret, is_gider, is_durum) VALUES
 (1, '2026/101', '1', 'Savcılık', '', '2026/4512', 'Basit yaralama', '02.11.2026', '2', '01.12.2026', 'Ankara Cumhuriyet Başsavcılığı', '1.234,5', '150', 'Devam ediyor');
INSERT INTO taraflar (taraf_id, taraf_dosya_id, taraf_ad_soyad, taraf_sifat, taraf_adres, taraf_tip) VALUES
 (1, 1, 'Ayşe Yılmaz', 'Müşteki', 'Kızılay Mah. 1. Sok. No 3 Çankaya / Ankara', 1),
 (2, 1, 'Mehmet Demir', 'Şüpheli', 'Bahçelievler Mah. 7. Cad. No 12 Çankaya / Ankara', 1);
