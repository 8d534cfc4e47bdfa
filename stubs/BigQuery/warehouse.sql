-- Warehouse DDL for the PostgreSQL stand-in of BigQuery; {dataset} and {audit_dataset} are put in at start.
select pg_advisory_xact_lock(7461626);

create schema if not exists {dataset};
create schema if not exists {audit_dataset};
create schema if not exists platforms_view;
create schema if not exists core_eu_view;

-- Ids are Guids as 32 hex digits (format N). Totals are not null: PostgreSQL sorts nulls first in desc.
create table if not exists {dataset}.facets (
	id text primary key,
	name text not null,
	locality_id text not null,
	language_id text not null,
	gtin text,
	words text[] not null default '{}',
	cuts text[] not null default '{}',
	features text[] not null default '{}',
	cuts_markup_percent double precision not null default 0,
	total_amount_1m bigint not null default 0,
	total_amount_3m bigint not null default 0,
	total_amount_6m bigint not null default 0,
	class_id text,
	automatic_class_id text,
	automatic_class_decision_value numeric(38, 9),
	expertly_predicted_first_id text,
	expertly_predicted_second_id text,
	legacy_brand_id text,
	legacy_tag_ids text[] not null default '{}',
	updated_at timestamptz
);

create or replace view {dataset}.facets_top as
select * from {dataset}.facets;

-- A cut (its name is its id) with the features the app links to it.
create or replace view {dataset}.cuts_with_features as
select cut_id as name, array_agg(distinct feature_id) as features
from public.cut_feature
group by cut_id;

create or replace view {dataset}.feature_suggestions as
select distinct feature as name, language_id
from {dataset}.facets, unnest(features) as feature;

create or replace view {dataset}.word_suggestions as
select distinct word as name, language_id
from {dataset}.facets, unnest(words) as word;

create table if not exists {audit_dataset}.cut_changes (
	class_id text,
	language_id text,
	cut text,
	change_type text not null,
	created_at timestamptz not null
);

create table if not exists {audit_dataset}.feature_changes (
	class_id text,
	language_id text,
	feature text,
	change_type text not null,
	created_at timestamptz not null
);

create table if not exists {audit_dataset}.word_changes (
	class_id text,
	language_id text,
	word text,
	change_type text not null,
	created_at timestamptz not null
);

create table if not exists {audit_dataset}.gtin_changes (
	class_id text,
	language_id text,
	gtin text,
	change_type text not null,
	created_at timestamptz not null
);

create table if not exists {audit_dataset}.expertly_assigned_class_changes (
	facet_id text not null,
	expertly_assigned_class_id text,
	created_at timestamptz not null
);

create table if not exists platforms_view.brand_view (
	brand_id text primary key,
	brand_name text not null
);

create table if not exists core_eu_view.tag_view (
	id text primary key,
	name text not null
);
