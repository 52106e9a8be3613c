-- Sales for the report example (002), on top of prestashop_sample.sql: the T-shirt's three
-- articles (sizes S, M, L) sold in the two shops.
INSERT INTO vente (no_vente, no_magasin, no_article, quantite, montant, date_vente) VALUES
  (1, 10, 1000, 1, 24.00, '2026-01-05'), (2, 10, 1000, 1, 24.00, '2026-01-06'), (3, 10, 1001, 1, 24.00, '2026-01-06'),
  (4, 10, 1002, 1, 26.40, '2026-01-07'), (5, 11, 1000, 1, 20.00, '2026-01-05'), (6, 11, 1001, 2, 48.00, '2026-01-08'),
  (7, 11, 1002, 1, 30.00, '2026-01-09');
