-- Sample data of the loyalty example: France (codeiso fr-FR), Jean Dupont with a mail, an address
-- and a card of the program's type holding 120 points and a barcode, Paul Martin with neither mail
-- nor phone, and a mailing to Jean.
INSERT INTO pays (no_pays, pays, codeiso) VALUES (1949696, 'france', 'fr-FR'), (1949697, 'belgique', 'fr-BE');
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (1, '3 rue des Lilas', '59000', 'Lille', 1949696);
INSERT INTO membre (no_membre, nom, prenom, sexe, tel1, mail, jj1, mm1, aa1, memo, no_adresses) VALUES
  (1, 'Dupont', 'Jean', 1, '0612345678', 'jean.dupont@example.test', 5, 3, 1980, 'client fidèle', 1),
  (2, 'Martin', 'Paul', 1, '', '', 0, 0, 0, '', 1);
INSERT INTO typecarte (no_typecarte, libelle) VALUES (1, 'Carte Fidélité;Carte Or');
INSERT INTO carte (no_carte, no_membre, no_typecarte, n_point) VALUES (1, 1, 1, 120);
INSERT INTO code (no_code, code, type) VALUES (900, '2990000000017', 2);
INSERT INTO codecarte (no_carte, no_code) VALUES (1, 900);
INSERT INTO mailingmembre (no_mailing, no_membre) VALUES (1, 1);
