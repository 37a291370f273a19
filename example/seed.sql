-- Rows of two companies on the source stand.
INSERT INTO departments (company_id, code, name) VALUES
    ('11111111-1111-1111-1111-111111111111', 'a-sales', 'Продажи'),
    ('11111111-1111-1111-1111-111111111111', 'a-stock', 'Склад'),
    ('22222222-2222-2222-2222-222222222222', 'b-sales', 'Продажи');
INSERT INTO notes (company_id, author_id, body, created_at) VALUES
    ('11111111-1111-1111-1111-111111111111', 'aaaaaaaa-0000-0000-0000-000000000001', 'старая заметка', '2020-01-01'),
    ('11111111-1111-1111-1111-111111111111', 'aaaaaaaa-0000-0000-0000-000000000001', 'новая заметка', NOW()),
    ('22222222-2222-2222-2222-222222222222', 'aaaaaaaa-0000-0000-0000-000000000002', 'заметка Б', NOW());
INSERT INTO currencies (code, name) VALUES ('RUB', 'Рубль'), ('EUR', 'Евро');
INSERT INTO audit_log (company_id, message) VALUES ('11111111-1111-1111-1111-111111111111', 'вход');
