CREATE TABLE config (
    shop_id TEXT PRIMARY KEY,
    auth_code TEXT NOT NULL,
    active INTEGER NOT NULL,
    evmetor_prod_type TEXT
);

CREATE TABLE member (
    shop_id TEXT NOT NULL,
    card_id TEXT NOT NULL,
    vip_name TEXT,
    PRIMARY KEY (shop_id, card_id)
);

CREATE TABLE member_yun (
    shop_id TEXT NOT NULL,
    card_id TEXT NOT NULL,
    vip_name TEXT,
    PRIMARY KEY (shop_id, card_id)
);
