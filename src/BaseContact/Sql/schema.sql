-- Partners of every application. Columns are the properties of ResPartnerEntity in snake case.
CREATE TABLE IF NOT EXISTS res_partner (
    id uuid PRIMARY KEY,
    application_id uuid NOT NULL,
    code text, name text, display_name text, title text, "function" text, type text,
    company_id uuid, company_name text, date timestamptz,
    parent_id uuid, parent_name text, ref text, ref_name text,
    tz text, lang text, language_name text, vat text, website text, comment text,
    credit_limit numeric, debit_limit numeric, barcode text,
    customer boolean, supplier boolean, employee boolean, is_company boolean,
    industry_id uuid, color integer, partner_share boolean,
    commercial_partner_id uuid, commercial_company_name text,
    message_main_attachment_id uuid, message_main_attachment_path text, message_bounce integer,
    additional_info text, picking_warn text, picking_warn_msg text, team_id uuid,
    last_time_entries_checked timestamptz,
    invoice_warn text, invoice_warn_msg text, sale_warn text, sale_warn_msg text,
    purchase_warn text, purchase_warn_msg text, website_id uuid,
    email text, mobile text, phone_number text, fax text, is_synchronized boolean,
    country_id uuid, country_code text, country_name text, state_id uuid,
    province text, province_name text, district text, district_name text, ward text, ward_name text,
    street text, street2 text, zip text, geo_location text, geo_location_image text,
    checkin_date timestamptz, check_in_address text, check_in_status text,
    check_in_user_id uuid, check_in_username text, confirm_user_id uuid, confirm_username text,
    keyword text, "order" integer, description text,
    metadata_content_objs text,
    is_active boolean NOT NULL DEFAULT true,
    is_deleted boolean NOT NULL DEFAULT false,
    created_on_date timestamptz NOT NULL,
    created_by_user_id uuid,
    last_modified_on_date timestamptz NOT NULL,
    last_modified_by_user_id uuid
);

CREATE INDEX IF NOT EXISTS ix_res_partner_application ON res_partner (application_id, is_deleted);
