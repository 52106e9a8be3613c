-- Sample data of the message example: two profiles with their mail address; Alice also receives
-- the system alerts.
INSERT INTO profil (utilisateur, email, alertes) VALUES ('alice', 'alice@example.test', true), ('bruno', 'bruno@example.test', false);
