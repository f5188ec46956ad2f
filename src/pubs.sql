create table authors (au_id varchar(11) primary key, au_lname varchar(40) not null, contract bit not null);
insert into authors values ('101-11-1001', 'Varga', 0), ('202-22-2002', 'Okafor', 1), ('303-33-3003', 'Lind', 0), ('404-44-4004', 'Rossi', 1);
create table jobs (job_id smallint primary key, job_desc varchar(50) not null);
insert into jobs values (1, 'Editor'), (2, 'Designer'), (3, 'Publisher');
go
create procedure update_authors_and_getresults as
update authors set contract = 1;
select * from authors;
go
