create table if not exists prstamp(value integer);
create table if not exists prshows(id integer primary key, name text, room integer,
    firstdateandhour text, -- 'yyyy-MM-dd HH:mm:ss'
    repeatnumber integer,
    excludedates text,     -- 'yyyy-MM-dd;yyyy-MM-dd'
    ltext text, stext text, resa text, picture1 blob);
