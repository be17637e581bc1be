-- A small sample: three contacts and a document owned by the first of them.
INSERT INTO "Contact" ("Id", "Name") VALUES
	('a0000000-0000-4000-8000-000000000001', 'Anna Owner'),
	('a0000000-0000-4000-8000-000000000002', 'Boris Approver'),
	('a0000000-0000-4000-8000-000000000003', 'Vera Approver');

INSERT INTO "Document" ("Id", "Number", "OwnerId", "StateId") VALUES
	('d0000000-0000-4000-8000-000000000001', 'D-1', 'a0000000-0000-4000-8000-000000000001', '1fcd639a-e581-4e2e-815b-7a7ee341bac1');
