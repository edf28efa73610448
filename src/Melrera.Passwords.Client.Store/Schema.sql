-- Vault schema v1. SchemaMigrator splits this script on semicolons, so none may appear inside
-- strings or comments. Ids are 16-byte blobs, times are text.

CREATE TABLE meta (
    k TEXT PRIMARY KEY NOT NULL,
    v TEXT NOT NULL
);

CREATE TABLE vaults (
    vault_id BLOB PRIMARY KEY NOT NULL,
    kind TEXT NOT NULL,
    name_enc BLOB NOT NULL,
    epoch INTEGER NOT NULL,
    dek_wrap BLOB NOT NULL,
    revision INTEGER NOT NULL,
    role TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE items (
    item_id BLOB PRIMARY KEY NOT NULL,
    vault_id BLOB NOT NULL,
    parent_version_id BLOB,
    version_id BLOB NOT NULL,
    epoch INTEGER NOT NULL,
    account_key BLOB,
    app_fingerprint BLOB NOT NULL,
    deleted INTEGER NOT NULL,
    envelope BLOB NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE INDEX items_vault ON items (vault_id);

CREATE TABLE item_versions (
    version_id BLOB PRIMARY KEY NOT NULL,
    item_id BLOB NOT NULL,
    vault_id BLOB NOT NULL,
    account_key BLOB,
    epoch INTEGER NOT NULL,
    app_fingerprint BLOB NOT NULL,
    deleted INTEGER NOT NULL,
    envelope BLOB NOT NULL,
    server_ts TEXT NOT NULL
);

CREATE INDEX item_versions_item ON item_versions (item_id);

CREATE TABLE sync_state (
    vault_id BLOB PRIMARY KEY NOT NULL,
    revision INTEGER NOT NULL,
    last_ack_op_id BLOB,
    dirty INTEGER NOT NULL
);

CREATE TABLE pending_ops (
    op_id BLOB PRIMARY KEY NOT NULL,
    payload BLOB NOT NULL,
    created_at TEXT NOT NULL
);
