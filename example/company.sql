-- Company TWO, after src/Schema.sql: settings pointing at the provider stand-in, two checkbooks,
-- three card payments of 100 with 40 used, and the operation numbering.
insert into dbo.MEEP_Config_SETP values ('http://127.0.0.1:14331/', 'example/in')
insert into dbo.MEEP_ConfigCheckbook_SETP values ('OPERATING', 1, 0, 0), ('CARDS', 2, 0, 0)
insert into dbo.MEEP_Payment values
 (1, 7, 6, 'VCH001', 2, 'PMT001', 1001, '2026-11-30', 100, 'VEND01', 'PRIMARY', 1, 0, 40, 100, 0, '2027-01-31', 0, '')
,(2, 7, 6, 'VCH002', 2, 'PMT002', 1002, '2026-11-30', 100, 'VEND01', 'PRIMARY', 1, 0, 40, 100, 0, '2027-01-31', 0, '')
,(3, 7, 6, 'VCH003', 2, 'PMT003', 1003, '2026-11-30', 100, 'VEND02', 'PRIMARY', 1, 0, 40, 100, 0, '2027-01-31', 0, '')
insert into dbo.ME_RecordNumbering values ('VCCOperation', 1)
