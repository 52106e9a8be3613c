-- Sample data of the PrestaShop example (site 1): two warehouses (stores 10 and 11, 10 being the
-- reference store), two brands, three published products (the T-shirt in two colours and three
-- sizes, its red colour with a photo), stock in both stores and a promotion on the red S T-shirt.
INSERT INTO si_site (no_si_site, checkpoint) VALUES (1, NULL);
INSERT INTO pays (no_pays, pays) VALUES (1, 'France');
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, adresse2, code_postal, ville, no_pays, tel1, tel2) VALUES
  (10, 1, 'Boutique Web', '1 rue A', '', '75001', 'Paris', 1, '0102030405', '0607080910'),
  (11, 2, 'Dépôt', '2 rue B', 'Bât C', '69001', 'Lyon', 1, '', '');
INSERT INTO photo (no_photo, md5, size, data) SELECT 100, md5(b), length(b), encode(b, 'base64') FROM (SELECT 'image T-shirt rouge'::bytea AS b) AS p;
INSERT INTO listesequencephoto (no_listesequencephoto, no_sequencephoto, no_photo, index) VALUES (1, 500, 100, 1);
INSERT INTO marque (no_marque, nom) VALUES (1, 'Acme'), (2, 'Brandy');
INSERT INTO rayon (no_rayon, libelle) VALUES (1, 'Vêtements');
INSERT INTO famille (no_famille, no_rayon, libelle) VALUES (1, 1, 'Hauts');
INSERT INTO sous_famille (no_sous_famille, no_famille, libelle) VALUES (1, 1, 'T-shirts');
INSERT INTO categorie1 (no_categorie1, libelle) VALUES (1, 'Homme');
INSERT INTO categorie2 (no_categorie2, libelle) VALUES (1, 'Été');
INSERT INTO categorie3 (no_categorie3, libelle) VALUES (1, 'Coton');
INSERT INTO categorie4 (no_categorie4, libelle) VALUES (1, 'Basique');
INSERT INTO niveau1 (no_niveau1, libelle) VALUES (16384, '-'), (1, 'Rouge'), (2, 'Bleu');
INSERT INTO niveau2 (no_niveau2, libelle) VALUES (16384, '-');
INSERT INTO niveau3 (no_niveau3, libelle) VALUES (16384, '-');
INSERT INTO niveau4 (no_niveau4, libelle) VALUES (16384, '-');
INSERT INTO collection (no_collection, libelle) VALUES (1, 'Été 2026');
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (1, 'S', 1), (2, 'M', 2), (3, 'L', 3);
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (1, 1, 1, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date_debut, date_fin) VALUES (1, 1, 0.2, '2000-01-01', '2100-01-01');
INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_categorie1, no_categorie2, no_categorie3, no_categorie4, no_sous_famille, no_groupe_taxe, poids, volume, ecotaxeht) VALUES
  (1, 'TSH', 'T-shirt', 1, 1, 1, 1, 1, 1, 1, 250, ARRAY[100, 200, 300], 0.10),
  (2, 'PUL', 'Pull', 2, 1, 1, 1, 1, 1, 1, 500, NULL, 0),
  (3, 'CAS', 'Casquette', 1, 1, 1, 1, 1, 1, 1, 80, NULL, 0);
INSERT INTO critmod (no_critmod, no_modele, no_niveau1, no_collection, no_sequencephoto) VALUES
  (1, 1, 1, 1, 500), (2, 1, 2, 1, NULL), (3, 2, 16384, 1, NULL), (4, 3, 16384, 1, NULL);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pva, pa, stock, qrev) VALUES
  (1000, 1, 1, 10, 24.00, 10.00, 5, 1), (1001, 1, 2, 10, 24.00, 10.00, 3, 0), (1002, 1, 3, 10, 26.40, 11.00, 2, 0),
  (1003, 2, 1, 10, 24.00, 10.00, 4, 0), (1004, 3, 2, 10, 60.00, 25.00, 6, 0), (1005, 4, 1, 10, 12.00, 5.00, 9, 0),
  (1100, 1, 1, 11, 24.00, 10.00, 7, 0), (1101, 3, 2, 11, 60.00, 25.00, 2, 1);
INSERT INTO code (no_code, code, type) VALUES
  (1, 'TSH-R-S', 0), (2, 'TSH-R-M', 0), (3, 'TSH-R-L', 0), (4, 'TSH-B-S', 0), (5, 'PUL-M', 0), (6, 'CAS-S', 0), (7, '3600000000011', 1);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES
  (1, 1, 1, 1), (2, 2, 1, 2), (3, 3, 1, 3), (4, 4, 2, 1), (5, 5, 3, 2), (6, 6, 4, 1), (7, 7, 1, 1);
INSERT INTO si_critmod (no_critmod, no_si_site, published) VALUES (1, 1, 1), (2, 1, 1), (3, 1, 1), (4, 1, 1);
INSERT INTO si_modele (no_modele, no_si_site, libelle) VALUES (1, 1, 'T-shirt col rond');
INSERT INTO si_marque (no_marque, no_si_site, libelle, description) VALUES (1, 1, '', 'Marque Acme');
INSERT INTO soldeentete (no_soldeentete, code, internet, promotion) VALUES (1, '', true, true);
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date2, date_fin) VALUES (1, 1, 10, CURRENT_DATE - 2, CURRENT_DATE + 3, CURRENT_DATE + 10);
INSERT INTO soldeprix (no_soldeprix, no_soldemagasin, no_article, p1, p2) VALUES (1, 1, 1000, 0.2, 0.3);
-- The keys above were given by hand: each sequence moves past them.
DO $$ DECLARE r record; BEGIN
  FOR r IN SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = 'public' AND column_default LIKE 'nextval%' LOOP
    EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, %L), COALESCE((SELECT MAX(%I) FROM %I), 0) + 1, false)', r.table_name, r.column_name, r.column_name, r.table_name);
  END LOOP;
END $$;
