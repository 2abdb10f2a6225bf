-- The host's system database lists company TWO for this product; loading goes on in TWO.
use [DYNAMICS]
create table dbo.DB_Upgrade (db_name char(15) not null, PRODID smallint not null)
insert into dbo.DB_Upgrade values ('TWO', 8209)
use [TWO]
