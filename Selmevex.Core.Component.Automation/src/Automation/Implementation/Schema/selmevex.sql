-- The automation database: recipes, temporary recipes, runs, automation servers and log entries, as
-- CoreRecipeFormat, CoreRunFormat, CoreServerDataContext (CoreServerFormat) and CoreLogEntryFormat read
-- and write them. PostgreSQL; running it again leaves an existing database as it is.

-- Recipes by id; a name is used once (a second recipe of the same name is refused).
create table if not exists recipes (
    recipe_pk uuid primary key,
    name varchar(255) not null,
    contents text,
    constraint recipes_name_unique unique (name)
);

-- Recipes made for one run (patched copies of a recipe), read back by id only.
create table if not exists temp_recipes (
    recipe_pk uuid primary key,
    name varchar(255),
    contents text
);

-- Runs of a recipe. Columns that CoreRunFormat reads without a null check are not null.
create table if not exists runs (
    run_pk uuid primary key,
    server_name varchar(100),
    run_status varchar(20) not null,
    run_queued_time timestamp not null,
    run_start timestamp not null,
    run_finish timestamp not null,
    recipe_fk uuid not null,
    recipe_name varchar(255) not null,
    delete_recipe boolean,
    delete_cadfile boolean,
    run_metadata text not null,
    run_priority varchar(20)
);
create index if not exists runs_run_start on runs (run_start);

-- Automation servers: the table and columns CoreServerDataContext maps (Server: Id, HostName,
-- AutomationUri, LastUpdated), in the lower case the SQL Server stand-in quotes them in.
create table if not exists servers (
    id uuid primary key,
    hostname varchar(100) not null,
    automationuri varchar(1000) not null,
    lastupdated timestamp not null
);

-- Log entries of the applications, each of a run when run_fk is set.
create table if not exists log_entries (
    log_entry_pk uuid primary key,
    run_fk uuid,
    entry_time timestamp not null,
    level integer not null,
    application varchar(50),
    machine_name varchar(100),
    topic varchar(255),
    message text
);
create index if not exists log_entries_run_fk on log_entries (run_fk);
