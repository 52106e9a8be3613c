-- Sample data of the 001 example, once France is created: one of its stores and one of its companies.
INSERT INTO magasin (code_magasin, nom, no_pays) SELECT 50, 'Boutique Lille', no_pays FROM pays WHERE iso_3166a2 = 'fr';
INSERT INTO societe (nom, no_pays) SELECT 'Société Nord', no_pays FROM pays WHERE iso_3166a2 = 'fr';
