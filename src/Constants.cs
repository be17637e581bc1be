/*
 * Holds fixed Guid values under readable names, grouped into nested static classes so callers
 * write Constants.DocumentState.Draft rather than a Guid literal. Each field is set from its
 * string when its class is first used. Nothing in this file reads or changes the values
 * afterwards.
 */
using System;

namespace Talneren.Approval.Bpm {
    public static class Constants {
        /// <summary>
        /// Each field parses a string literal with the Guid constructor, so a malformed literal
        /// throws when the class initializes, not where the field is used.
        /// </summary>
        public static Guid DocumentSchemaUid = new Guid("8B33B6B2-19F7-4222-9161-B4054B3FBB09");
        public static Guid AllEmployeesGroup = new Guid("a29a3ba5-4b0d-de11-9a51-005056c00008");

        /// <summary>
        /// Similar member names recur across groups with different values: Approved here is not the
        /// same Guid as ApprovalStatus.Approved or ActivityResult.Approved. Comparing against the
        /// wrong group silently never matches.
        /// </summary>
        public static class DocumentState {
            public static Guid Draft = new Guid("1FCD639A-E581-4E2E-815B-7A7EE341BAC1");
            public static Guid Approved = new Guid("02784128-0816-4321-9B83-145649EB13AB");
            public static Guid NeedWork = new Guid("582F3879-8507-4F9B-BD83-722BFB9DA7E5");
            public static Guid Approving = new Guid("C623C582-93F3-46FD-A375-3999336600F8");
            public static Guid Changes = new Guid("6B2BDEED-DF04-47B2-9FB0-36A62B33873C");
        }

        /// <summary>
        /// Completed and Canceled here differ from the same-named members of ActivityResult, so
        /// status and result must be checked against their own groups.
        /// </summary>
        public static class ActivityStatus {
            public static Guid NotStarted = new Guid("384D4B84-58E6-DF11-971B-001D60E938C6");
            public static Guid InWork = new Guid("394D4B84-58E6-DF11-971B-001D60E938C6");
            public static Guid Completed = new Guid("4BDBB88F-58E6-DF11-971B-001D60E938C6");
            public static Guid Canceled = new Guid("201CFBA8-58E6-DF11-971B-001D60E938C6");
        }

        /// <summary>
        /// Task here differs from ActivityCategory.Task, while Remarks shares its value with
        /// ActivityCategory.Remarks.
        /// </summary>
        public static class ActivityType {
            public static Guid Task = new Guid("FBE0ACDC-CFC0-DF11-B00F-001D60E938C6");
            public static Guid Remarks = new Guid("EACE1AFE-6CED-4A2F-87F0-9E254CADD984");
        }

        /// <summary>
        /// Outcomes come in pairs of a positive and a negative value (Approved and NotApproved,
        /// Signed and NotSigned, and so on). Completed and Canceled stand alone.
        /// </summary>
        public static class ActivityResult {
            public static Guid Completed = new Guid("632AFDD2-F616-4EA6-87D2-8ED38EED8AFF");
            public static Guid Canceled = new Guid("DBBF0E10-F46B-1410-6598-00155D043204");
            public static Guid Approved = new Guid("74782270-8C20-46D5-8EAB-08774C48187C");
            public static Guid NotApproved = new Guid("7BE848B4-95AF-4F53-92F2-11A63DA05D0C");
            public static Guid Familiarized = new Guid("3200C9ED-FC24-446D-ACE0-27EF14DFA2ED");
            public static Guid NotFamiliarized = new Guid("C567849F-EC9E-41B5-9019-EA2B5636E10C");
            public static Guid Signed = new Guid("3CCB0B98-6D79-4D3A-A799-0FB0D88FAAC5");
            public static Guid NotSigned = new Guid("C6130844-0F98-435F-8610-354CD17ECA61");
        }

        public static class ActivityCategory {
            public static Guid Approval = new Guid("2B1A1B42-7A57-4675-ACD8-45426FF2C57A");
            public static Guid Task = new Guid("F51C4643-58E6-DF11-971B-001D60E938C6");
            public static Guid Reading = new Guid("4E94B144-112E-4D56-8253-E728324B2BB7");
            /// <summary>
            /// Equal to ActivityType.Remarks, so a Guid compared against either field gives the
            /// same answer, and editing one without the other breaks that equality.
            /// </summary>
            public static Guid Remarks = new Guid("EACE1AFE-6CED-4A2F-87F0-9E254CADD984");
            public static Guid Signing = new Guid("8D886E6E-34F1-4D77-937D-30C44B217EBC");
        }

        /// <summary>
        /// Holds more states than ActivityResult, including NotStarted, InWork, Postponed and
        /// NotCompleted, which have no counterpart there.
        /// </summary>
        public static class ApprovalStatus {
            public static Guid NotStarted = new Guid("F5BC4F35-1DE4-4469-9DFC-92EDC830F2C5");
            public static Guid InWork = new Guid("3537CFD5-2EDF-4D17-9C52-63D807375C5F");
            public static Guid Approved = new Guid("C4D2AFC6-BBAB-4DE9-8649-144D33CAAC95");
            public static Guid NotApproved = new Guid("DF81F23A-4A8B-4BDC-B4E9-87238640B90F");
            public static Guid Postponed = new Guid("3DC7CE20-92B1-4635-A85F-687E5EB59CA0");
            public static Guid Completed = new Guid("6F417786-4F1D-4702-9D6C-F3A75FDBC875");
            public static Guid NotCompleted = new Guid("2806D631-CFA9-4ABE-9B52-CBFCFB6290E6");
            public static Guid Familiarized = new Guid("7E92897D-E022-4E1A-882C-8B144B59928B");
            public static Guid NotFamiliarized = new Guid("73DD42CD-256B-4946-9D85-BD52A858A399");
            public static Guid Signed = new Guid("9BED17A1-08E6-452F-86D9-98B81057A0CB");
            public static Guid NotSigned = new Guid("1BAD3E8E-4E69-4F58-B5C4-1BE7FE04A233");
        }

        public static class ElementType {
            public static Guid Approval = new Guid("30B16F92-17AE-4E7D-AD91-AF7C112D7FE0");
            public static Guid Reading = new Guid("71FFB774-CAE3-4BFA-8A68-C61512059829");
            public static Guid ToDo = new Guid("06C3781A-2AA6-4F5D-96ED-4B29D712E536");
            public static Guid Signing = new Guid("3F04D985-9DAD-4BE4-8F4D-5A4E62CED52E");
        }

        /// <summary>
        /// Three categories that sort a result into positive, negative or neutral.
        /// </summary>
        public static class ActivityResultCategory {
            public static Guid Positive = new Guid("1d2e48f2-c5fd-417d-9551-30e71f35df3d");
            public static Guid Negative = new Guid("4db33cbc-ba7c-4103-9887-6b39b8d36b77");
            public static Guid Neutral = new Guid("4fd40914-23a7-415d-bb56-14fed5092551");
        }

        /// <summary>
        /// The group has a single member.
        /// </summary>
        public static class NotificationType {
            public static Guid Notification = new Guid("685E7149-C015-4A4D-B4A6-2E5625A6314C");
        }
    }
}
