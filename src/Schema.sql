-- The database of the approval package: the host's tables and settings that the package reads and
-- writes. Ids are uuid text, compared case-insensitively.

-- A task: an approval step's task, a group's parent task or the owner's rework task.
CREATE TABLE "Activity" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"DocumentId" TEXT COLLATE NOCASE,
	"ApprovalElementId" TEXT COLLATE NOCASE,
	"ParentId" TEXT COLLATE NOCASE,
	"OwnerId" TEXT COLLATE NOCASE,
	"OwnerGroupId" TEXT COLLATE NOCASE,
	"SubstitutedId" TEXT COLLATE NOCASE,
	"AuthorId" TEXT COLLATE NOCASE,
	"ControllerId" TEXT COLLATE NOCASE,
	"AccountId" TEXT COLLATE NOCASE,
	"StatusId" TEXT COLLATE NOCASE,
	"ResultId" TEXT COLLATE NOCASE,
	"TypeId" TEXT COLLATE NOCASE,
	"ActivityCategoryId" TEXT COLLATE NOCASE,
	"TemplatePathId" TEXT COLLATE NOCASE,
	"Title" TEXT NOT NULL DEFAULT '',
	"Description" TEXT NOT NULL DEFAULT '',
	"DetailedResult" TEXT NOT NULL DEFAULT '',
	"TemplateName" TEXT NOT NULL DEFAULT '',
	"StartDate" TEXT,
	"DueDate" TEXT,
	"CompletionTime" TEXT,
	"DurationInWorkHours" INTEGER NOT NULL DEFAULT 0,
	"ShowInScheduler" INTEGER NOT NULL DEFAULT 0,
	"RemindToOwner" INTEGER NOT NULL DEFAULT 0,
	"IsApprovalByLink" INTEGER NOT NULL DEFAULT 0
);

-- The results of a task, each in a category: positive, negative or neutral.
CREATE TABLE "ActivityResult" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Name" TEXT NOT NULL DEFAULT '',
	"CategoryId" TEXT COLLATE NOCASE
);

CREATE TABLE "Contact" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Name" TEXT NOT NULL DEFAULT '',
	"CalendarId" TEXT COLLATE NOCASE
);

CREATE TABLE "Calendar" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Name" TEXT NOT NULL DEFAULT '',
	"TimeZoneId" TEXT COLLATE NOCASE
);

-- A calendar's weekdays: DayOfWeek 0 (Sunday) to 6, Type 0 working or 1 rest.
CREATE TABLE "CalendarDay" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"CalendarId" TEXT COLLATE NOCASE,
	"DayOfWeek" INTEGER NOT NULL DEFAULT 0,
	"Type" INTEGER NOT NULL DEFAULT 0
);

-- A calendar's dates that differ from their weekday: Type 0 working or 1 rest.
CREATE TABLE "CalendarOffDay" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"CalendarId" TEXT COLLATE NOCASE,
	"Date" TEXT,
	"Type" INTEGER NOT NULL DEFAULT 0
);

-- The work periods (Start and End as HH:MM) of a weekday or of an off day.
CREATE TABLE "CalendarWorkPeriod" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"CalendarDayId" TEXT COLLATE NOCASE,
	"CalendarOffDayId" TEXT COLLATE NOCASE,
	"Start" TEXT NOT NULL DEFAULT '',
	"End" TEXT NOT NULL DEFAULT ''
);

CREATE TABLE "Document" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Number" TEXT NOT NULL DEFAULT '',
	"OwnerId" TEXT COLLATE NOCASE,
	"AccountId" TEXT COLLATE NOCASE,
	"StateId" TEXT COLLATE NOCASE,
	"TemplatePathId" TEXT COLLATE NOCASE,
	"TemplateName" TEXT NOT NULL DEFAULT '',
	"Date" TEXT,
	"IsApproved" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "Reminding" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"SubjectId" TEXT COLLATE NOCASE,
	"SubjectCaption" TEXT NOT NULL DEFAULT '',
	"Description" TEXT NOT NULL DEFAULT '',
	"ContactId" TEXT COLLATE NOCASE,
	"AuthorId" TEXT COLLATE NOCASE,
	"RemindTime" TEXT,
	"SysEntitySchemaId" TEXT COLLATE NOCASE,
	"NotificationTypeId" TEXT COLLATE NOCASE
);

CREATE TABLE "SocialMessage" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"EntitySchemaUId" TEXT COLLATE NOCASE,
	"EntityId" TEXT COLLATE NOCASE,
	"CreatedById" TEXT COLLATE NOCASE,
	"ModifiedById" TEXT COLLATE NOCASE,
	"Message" TEXT NOT NULL DEFAULT ''
);

-- Units of the organisation and users: SysAdminUnitTypeValue 0 organisation, 1 department, 2 manager, 3 team, 4 user, 6 functional role.
CREATE TABLE "SysAdminUnit" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Name" TEXT NOT NULL DEFAULT '',
	"ContactId" TEXT COLLATE NOCASE,
	"ParentRoleId" TEXT COLLATE NOCASE,
	"SysAdminUnitTypeValue" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "SysUserInRole" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"SysUserId" TEXT COLLATE NOCASE,
	"SysRoleId" TEXT COLLATE NOCASE
);

-- An absence on a calendar, with the deputy who takes the tasks.
CREATE TABLE "SmrAbsence" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"CalendarId" TEXT COLLATE NOCASE,
	"DeputyId" TEXT COLLATE NOCASE,
	"StartDate" TEXT,
	"EndDate" TEXT
);

-- A document role: ColumnName names the document's contact column without its Id.
CREATE TABLE "SmrRole" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Name" TEXT NOT NULL DEFAULT '',
	"ColumnName" TEXT NOT NULL DEFAULT ''
);

-- The steps of a document's route; history rows (IsHistory) hold earlier cycles under a parent row.
CREATE TABLE "SmrApprovalPath" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"DocumentId" TEXT COLLATE NOCASE,
	"ParentId" TEXT COLLATE NOCASE,
	"TempId" TEXT COLLATE NOCASE,
	"ContactId" TEXT COLLATE NOCASE,
	"GroupId" TEXT COLLATE NOCASE,
	"RoleId" TEXT COLLATE NOCASE,
	"StatusId" TEXT COLLATE NOCASE,
	"TypeId" TEXT COLLATE NOCASE,
	"SmrActivityCategoryId" TEXT COLLATE NOCASE,
	"SmrProcessUId" TEXT COLLATE NOCASE,
	"Index" INTEGER NOT NULL DEFAULT 0,
	"Duration" INTEGER NOT NULL DEFAULT 0,
	"Days" INTEGER NOT NULL DEFAULT 0,
	"Cycle" INTEGER NOT NULL DEFAULT 0,
	"Title" TEXT NOT NULL DEFAULT '',
	"Comment" TEXT NOT NULL DEFAULT '',
	"BlockId" TEXT NOT NULL DEFAULT '',
	"ElementId" TEXT NOT NULL DEFAULT '',
	"Deadline" TEXT,
	"FactDate" TEXT,
	"IsHistory" INTEGER NOT NULL DEFAULT 0,
	"IsTemplateRoute" INTEGER NOT NULL DEFAULT 0,
	"SmrIsProcessElement" INTEGER NOT NULL DEFAULT 0,
	"WaitAllBeforeStop" INTEGER NOT NULL DEFAULT 0,
	"WaitAllGroupMembers" INTEGER NOT NULL DEFAULT 0
);

-- The route diagram of a document (JSON) and its history versions.
CREATE TABLE "SmrApprovalPathV2" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"DocumentId" TEXT COLLATE NOCASE,
	"Config" TEXT NOT NULL DEFAULT '',
	"IsHistory" INTEGER NOT NULL DEFAULT 0,
	"Iteration" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "SmrApprovalProgress" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"SmrDocumentId" TEXT COLLATE NOCASE,
	"SmrDocumentStateId" TEXT COLLATE NOCASE
);

-- Processes that a route waits for.
CREATE TABLE "SmrProcessApprovalLog" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"SmrProcessUId" TEXT COLLATE NOCASE,
	"SmrDocumentId" TEXT COLLATE NOCASE,
	"SmrIsFromWorkflow" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "SmrEntityMainFile" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"EntityId" TEXT COLLATE NOCASE,
	"FileId" TEXT COLLATE NOCASE
);

CREATE TABLE "SmrFileVersion" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"FileId" TEXT COLLATE NOCASE,
	"IsMain" INTEGER NOT NULL DEFAULT 0,
	"IsApproved" INTEGER NOT NULL DEFAULT 0
);

-- Host settings: ValueTypeName Boolean, Integer, Guid or Text.
CREATE TABLE "SysSettings" (
	"Id" TEXT COLLATE NOCASE NOT NULL PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
	"Code" TEXT NOT NULL DEFAULT '',
	"ValueTypeName" TEXT NOT NULL DEFAULT '',
	"Value" TEXT NOT NULL DEFAULT ''
);

INSERT INTO "ActivityResult" ("Id", "Name", "CategoryId") VALUES
	('632afdd2-f616-4ea6-87d2-8ed38eed8aff', 'Completed', '1d2e48f2-c5fd-417d-9551-30e71f35df3d'),
	('dbbf0e10-f46b-1410-6598-00155d043204', 'Canceled', '4fd40914-23a7-415d-bb56-14fed5092551'),
	('74782270-8c20-46d5-8eab-08774c48187c', 'Approved', '1d2e48f2-c5fd-417d-9551-30e71f35df3d'),
	('7be848b4-95af-4f53-92f2-11a63da05d0c', 'NotApproved', '4db33cbc-ba7c-4103-9887-6b39b8d36b77'),
	('3200c9ed-fc24-446d-ace0-27ef14dfa2ed', 'Familiarized', '1d2e48f2-c5fd-417d-9551-30e71f35df3d'),
	('c567849f-ec9e-41b5-9019-ea2b5636e10c', 'NotFamiliarized', '4db33cbc-ba7c-4103-9887-6b39b8d36b77'),
	('3ccb0b98-6d79-4d3a-a799-0fb0d88faac5', 'Signed', '1d2e48f2-c5fd-417d-9551-30e71f35df3d'),
	('c6130844-0f98-435f-8610-354cd17eca61', 'NotSigned', '4db33cbc-ba7c-4103-9887-6b39b8d36b77');

INSERT INTO "SysSettings" ("Code", "ValueTypeName", "Value") VALUES
	('SmrIsNewRouteEnable', 'Boolean', '1'),
	('IsUseAbsenceHours', 'Boolean', '0');
