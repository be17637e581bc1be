/*
 * Creates and closes the activities of a document approval route. For a route element,
 * CreateRouteActivities picks the assignees (heads of a role, members of a group or one contact),
 * gives each absent assignee's task to the last deputy in the chain, and builds one Activity
 * entity per assignee with a category and title set by the element type. GetStartTime and
 * GetAdditionalTime derive start and due times by walking the assignee's work calendar past rest
 * weekdays, off days and, with IsUseAbsenceHours on, breaks. Other methods add an owner task for
 * processing comments, cancel an element's activities and complete one activity.
 */
using BPMSoft.Core;
using BPMSoft.Core.Configuration;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talneren.Calendar.BpmCrm;
using Talneren.Calendar.Core;

namespace Talneren.Approval.Bpm
{
	/// <summary>
	/// Each instance is bound to the document and connection given to the constructor, so route,
	/// cancel and complete calls all act on that document's activities. Apart from these two
	/// references it keeps no state between calls.
	/// </summary>
	public class ActivityFactory : IActivityFactory
    {
		/// <summary>
		/// Supplies the id, number, owner, template and account written into each activity, and the
		/// document id passed to the role-head lookup.
		/// </summary>
		private readonly IDocument _document;
		/// <summary>
		/// Used for queries, system settings and the current user's culture and contact; the
		/// entities themselves are created through the application's system user connection.
		/// </summary>
		private readonly BPMSoft.Core.UserConnection _userConnection;

        /// <summary>
        /// Stores both dependencies without checks; a null document or connection shows up only
        /// when a method first dereferences it.
        /// </summary>
        public ActivityFactory(IDocument document, BPMSoft.Core.UserConnection userConnection)
        {
            _document = document;
            _userConnection = userConnection;
        }

        #region LocalizationMessages

        /// <summary>
        /// Picks the title prefix from the current user's culture: only a two-letter language name
        /// of "ru" gives the Russian text, and any other culture gives the English one. The
        /// trailing space lets callers append the document number directly, so number 42 gives
        /// "Approve the document 42".
        /// </summary>
        private string GetLocalizedCreateApprovalActivityTitle()
        {
            if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru")
                return @"Согласовать документ ";
            else
                return @"Approve the document ";
        }

        /// <summary>
        /// Same culture rule as the approval title; both route builders use it for Reading
        /// elements.
        /// </summary>
        private string GetLocalizedCreateReadingActivityTitle()
        {
            if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru")
                return "Ознакомиться с документом ";
            else
                return "Read the document ";
        }

        /// <summary>
        /// Same culture rule; used only for the comment-processing task created by
        /// CreateToWorkActivity.
        /// </summary>
        private string GetLocalizedCreateToWorkActivityTitle()
        {
            if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru")
                return "Отработать замечания по документу ";
            else
                return "Process comments on document ";
        }

        /// <summary>
        /// Same culture rule; used for Signing elements by both route builders.
        /// </summary>
        private string GetLocalizedSignAnAgreementActivityTitle()
        {
            if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru")
                return "Подписать договор ";
            else
                return "Sign an agreement ";
        }

        /// <summary>
        /// Same culture rule; used when an Execution or other element type has no title of its own.
        /// </summary>
        private string GetLocalizedDefaultExecutionActivityTitle()
        {
            if (_userConnection.CurrentUser.Culture.TwoLetterISOLanguageName == "ru")
                return "Исполнить работу по документу ";
            else
                return "Perform the work on document  ";
        }

        #endregion

        /// <summary>
        /// Resolves the assignees of one route element and returns one activity entity per
        /// assignee. The element's role, group and contact are tested in that order, and only the
        /// first one that is not Guid.Empty is used; if all three are empty the list comes back
        /// empty. With isProcess true the child activities are returned unsaved, while a group
        /// parent is still saved in this method.
        /// </summary>
        public ICollection<Entity> CreateRouteActivities(IApprovalElement element, bool isProcess = false)
        {
            var result = new List<Entity>();
            // Provides the role-head, group-member and role-name lookups used below.
            var admin = new AdministrationService(_userConnection);
            if (element.Role.Id != Guid.Empty)
            {
                // Heads are looked up for the role in the context of this document, and each head
                // gets a separate activity.
                var leaders = admin.GetHeadsOfUser(element.Role.Id, _document.Id);
                // A role with no heads stops the step before any activity is created. The message
                // is the fixed key "NoLeaders", and Source carries the role name so that a caller
                // can report which role failed.
                if (leaders.Count == 0)
                    throw new Exception("NoLeaders") { Source = admin.GetRoleName(element.Role.Id) };
                foreach (var leader in leaders)
                {
                    result.Add(CreateRouteActivity(element, leader, isProcess));
                }
            }
            else if (element.Group.Id != Guid.Empty)
            {
                // Every member of the group becomes an assignee; an empty group yields no child
                // activities.
                var contacts = admin.GetContactsInGroup(element.Group.Id);
                if (element.WaitAllGroupMembers)
                {
                    // The parent gets the group id in place of a contact. Unless isProcess is set,
                    // CreateParentActivity saves it before any child is created.
                    var parent = CreateParentActivity(element, element.Group.Id, isProcess);

                    foreach (var contact in contacts)
                    {
                        // The parent's primary key links each child activity through its ParentId
                        // column.
                        result.Add(CreateRouteActivity(element, contact, isProcess, parent.PrimaryColumnValue));
                    }
                    // The parent's due date is taken from the latest member due date. An empty
                    // group leaves the parent without one.
                    var latestActivity = result.OrderByDescending(activity => activity.GetColumnValue("DueDate")).FirstOrDefault();
                    if (latestActivity != null)
                        parent.SetColumnValue("DueDate", latestActivity.GetTypedColumnValue<DateTime>("DueDate"));
                    // Saved again here so that the due date reaches the database. This save runs
                    // even when isProcess is true.
                    parent.Save(false, true);
                }
                else
                {
                    // Without waiting for all members, each member gets an independent activity
                    // with no parent.
                    foreach (var contact in contacts)
                    {
                        result.Add(CreateRouteActivity(element, contact, isProcess));
                    }
                }
            }
            else if (element.Contact.Id != Guid.Empty)
            {
                // A null contact id makes CreateRouteActivity fall back to element.Contact.Id.
                result.Add(CreateRouteActivity(element, null, isProcess));
            }

            return result;
        }

        /// <summary>
        /// Reads the calendar assigned to a contact, with no-lock hints applied to the query.
        /// GetStartTime uses this method; GetAdditionalTime uses GetCalendarIdForContact, which
        /// runs the same query without the hints.
        /// </summary>
        private Guid GetCalendarId(Guid contactId)
        {
            var selectQuery = (Select)new Select(_userConnection)
                .From("Contact")
                .Column("CalendarId")
                .Where("Id").IsEqual(Column.Parameter(contactId));
            selectQuery.SpecifyNoLockHints();
            var result = selectQuery.ExecuteScalar<Guid>();
            return result;
        }

        /// <summary>
        /// Reads the time zone id of a calendar with the same no-lock query pattern as
        /// GetCalendarId.
        /// </summary>
        private Guid GetCalendarTimeZoneId(Guid calendarId)
        {
            var selectQuery = (Select)new Select(_userConnection)
                .From("Calendar")
                .Column("TimeZoneId")
                .Where("Id").IsEqual(Column.Parameter(calendarId));
            selectQuery.SpecifyNoLockHints();
            var result = selectQuery.ExecuteScalar<Guid>();
            return result;
        }

        /// <summary>
        /// Finds the deputy of a contact who is absent at startDate. Absences in SmrAbsence are
        /// matched through the calendar that the contact's row points to, so an absence on that
        /// calendar counts for every contact sharing it. A row counts only if startDate lies within
        /// its StartDate..EndDate range, both ends inclusive, and its DeputyId names an existing
        /// contact. The first row the reader yields is returned, with no ordering applied, or
        /// Guid.Empty when no row matches.
        /// </summary>
        private Guid GetDeputy(Guid ownerId, DateTime startDate)
        {
            #region Query

            var select = (Select)new Select(_userConnection)
                .Column("sa", "DeputyId")
                    .From("SmrAbsence").As("sa")
                .InnerJoin("Contact").As("ct")
                    .On("sa", "CalendarId").IsEqual("ct", "CalendarId")
                .InnerJoin("Contact").As("ct2")
                    .On("sa", "DeputyId").IsEqual("ct2", "Id")
                .Where("ct", "Id").IsEqual(Column.Parameter(ownerId))
                    .And("sa", "EndDate").IsGreaterOrEqual(Column.Parameter(startDate))
                    .And("sa", "StartDate").IsLessOrEqual(Column.Parameter(startDate));

            #endregion
            // The executor is disposed before returning, so the connection is released on both the
            // found and the not-found path.
            using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (IDataReader dr = select.ExecuteReader(dbExecutor))
                {
                    if (dr.Read())
                    {
                        return dr.GetGuid(0);
                    }
                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Sets the approval path row whose Id equals recordId to contactId. Callers pass the
        /// element id, so afterwards the route record itself points at the deputy.
        /// </summary>
        private void UpdateApprovalPath(Guid contactId, Guid recordId)
        {
            Update update = (Update)new Update(_userConnection, "SmrApprovalPath")
                .Set("ContactId", Column.Parameter(contactId))
                .Where("Id").IsEqual(Column.Parameter(recordId));
            update.Execute();
        }

        /// <summary>
        /// Builds the summary activity for a group element that waits for all members. The
        /// contactId argument carries the group id and is written to OwnerGroupId. No OwnerId or
        /// DueDate is set here; CreateRouteActivities fills in the due date afterwards. The entity
        /// is saved only when isProcess is false.
        /// </summary>
        private Entity CreateParentActivity(IApprovalElement element, Guid? contactId = null, bool isProcess = false)
        {
            Guid newContactId = (contactId == null) ? element.Contact.Id : contactId.Value;
            // The Activity object only supplies the new id written to the entity's Id column.
            var activity = new Activity(Guid.NewGuid(), _document, new Contact(newContactId), "", "", element);

            // Follows the deputy chain: if the deputy is also absent, their deputy is used, and so
            // on. ownerDeputy ends as the last non-empty link before the chain ends or comes back to
            // a contact already on it, or Guid.Empty when the owner is present.
            var deputyId = GetDeputy(newContactId, DateTime.UtcNow);
            var chain = new HashSet<Guid> { newContactId, deputyId };
            Guid ownerDeputy;
            do
            {
                ownerDeputy = deputyId;
                deputyId = GetDeputy(deputyId, DateTime.UtcNow);
            }
            while (deputyId != Guid.Empty && chain.Add(deputyId));
            deputyId = ownerDeputy;

            Guid activityCategoryId;
            string title;
            // Approval, Signing and Reading get fixed categories. Any other type, Execution
            // included, takes the element's own category if set, else Task, and the element's
            // title if it is not empty, else the default prefix plus the document number.
            switch (element.ElementType)
            {
                case ElementType.Approval:
                    {
                        activityCategoryId = Constants.ActivityCategory.Approval;
                        title = GetLocalizedCreateApprovalActivityTitle() + _document.Number;
                        break;
                    }
                case ElementType.Signing:
                    {
                        activityCategoryId = Constants.ActivityCategory.Signing;
                        title = GetLocalizedSignAnAgreementActivityTitle() + _document.Number;
                        break;
                    }
                case ElementType.Reading:
                    {
                        activityCategoryId = Constants.ActivityCategory.Reading;
                        title = GetLocalizedCreateReadingActivityTitle() + _document.Number;
                        break;
                    }
                default:
                    {
                        if (element.ActivityCategoryId != Guid.Empty)
                            activityCategoryId = element.ActivityCategoryId;
                        else
                            activityCategoryId = Constants.ActivityCategory.Task;
                        title = element.Title;
                        if (string.IsNullOrEmpty(title))
                            title = GetLocalizedDefaultExecutionActivityTitle() + _document.Number;
                        break;
                    }
            }

            var activitySchema = _userConnection.EntitySchemaManager.GetInstanceByName("Activity");
            // Created through the system user connection rather than the current user's.
            // SetDefColumnValues runs before the explicit values, so every column set below
            // overrides its default.
            Entity newActivity = activitySchema.CreateEntity(_userConnection.AppConnection.SystemUserConnection);
            newActivity.UseAdminRights = false;
            newActivity.SetDefColumnValues();
            newActivity.SetColumnValue("Id", activity.Id);
            newActivity.SetColumnValue("DocumentId", _document.Id);
            newActivity.SetColumnValue("StatusId", Constants.ActivityStatus.NotStarted);
            newActivity.SetColumnValue("TypeId", Constants.ActivityType.Task);
            newActivity.SetColumnValue("ActivityCategoryId", activityCategoryId);
            newActivity.SetColumnValue("AuthorId", _document.Owner.Id);
            newActivity.SetColumnValue("ApprovalElementId", element.Id);
            newActivity.SetColumnValue("ShowInScheduler", true);
            newActivity.SetColumnValue("RemindToOwner", false);
            newActivity.SetColumnValue("Title", title);
            if (_document.TemplateId != Guid.Empty)
            {
                newActivity.SetColumnValue("TemplatePathId", _document.TemplateId);
            }
            // The start is stamped in UTC without consulting a calendar, unlike child activities,
            // whose start comes from GetStartTime.
            var startTime = DateTime.UtcNow;
            newActivity.SetColumnValue("StartDate", startTime);
            // The element's duration is copied as it is, without conversion through any work
            // calendar.
            newActivity.SetColumnValue("DurationInWorkHours", element.Duration);
            newActivity.SetColumnValue("OwnerGroupId", newContactId);
            // The account is optional on the document; when it is null, AccountId keeps its
            // default.
            if (_document.Account != null)
                newActivity.SetColumnValue("AccountId", _document.Account.Id);
            // With isProcess true the caller receives the entity unsaved.
            if (!isProcess)
                newActivity.Save(false, true);

            return newActivity;
        }

        /// <summary>
        /// Creates one activity for one assignee of a route element; a null contactId means the
        /// element's own contact. If a deputy is found, the deputy becomes the owner, the original
        /// assignee is kept in SubstitutedId and on element.Substituted, and start and due come
        /// from the deputy's calendar. Otherwise the assignee owns the activity and their own
        /// calendar is used. The entity is saved unless isProcess is true.
        /// </summary>
        private Entity CreateRouteActivity(IApprovalElement element, Guid? contactId = null, bool isProcess = false, Guid? parentId = null)
        {
            Guid newContactId = (contactId == null)? element.Contact.Id : contactId.Value;
            var activity = new Activity(Guid.NewGuid(), _document, new Contact(newContactId), "", "", element);

			// Trace of the deputy walk: owner A is absent with deputy B, B is absent with deputy
			// C, and C is present. The set starts as {A, B}. The first pass keeps B and finds C,
			// which is new, so a second pass keeps C and finds Guid.Empty, ending with C. If C's
			// deputy were A, adding A would fail and C would still be kept, so a cycle ends the
			// walk.
			var deputyId = GetDeputy(newContactId, DateTime.UtcNow);
            var chain = new HashSet<Guid> { newContactId, deputyId };
            Guid ownerDeputy;
            do
            {
                ownerDeputy = deputyId;
                deputyId = GetDeputy(deputyId, DateTime.UtcNow);
            }
            while (deputyId != Guid.Empty && chain.Add(deputyId));
            // Only the final link of the chain is used from here on; intermediate deputies are not
            // recorded on the activity.
            deputyId = ownerDeputy;

            Guid activityCategoryId;
            string title;
            // The Execution branch and the default branch give the same result: the element's
            // category or Task, and its title or the default prefix plus the document number.
            switch (element.ElementType)
            {
                case ElementType.Approval:
                    {
                        activityCategoryId = Constants.ActivityCategory.Approval;
                        title = GetLocalizedCreateApprovalActivityTitle() + _document.Number;
                        break;
                    }
                case ElementType.Reading:
                    {
                        activityCategoryId = Constants.ActivityCategory.Reading;

						title = GetLocalizedCreateReadingActivityTitle() + _document.Number;
                        break;
                    }
                case ElementType.Signing:
                    {
                        activityCategoryId = Constants.ActivityCategory.Signing;

                        title = GetLocalizedSignAnAgreementActivityTitle() + _document.Number;
                        break;
                    }
                case ElementType.Execution:
                    {
                        if (element.ActivityCategoryId != Guid.Empty)
                            activityCategoryId = element.ActivityCategoryId;
                        else
                            activityCategoryId = Constants.ActivityCategory.Task;
                        title = element.Title;
                        if (string.IsNullOrEmpty(title))
                            title = GetLocalizedDefaultExecutionActivityTitle() + _document.Number;
                        break;
                    }
                default:
                    {
                        if (element.ActivityCategoryId != Guid.Empty)
                            activityCategoryId = element.ActivityCategoryId;
                        else
                            activityCategoryId = Constants.ActivityCategory.Task;
                        title = element.Title;
                        if (string.IsNullOrEmpty(title))
                            title = GetLocalizedDefaultExecutionActivityTitle() + _document.Number;
                        break;
                    }
            }

            var activitySchema = _userConnection.EntitySchemaManager.GetInstanceByName("Activity");
			Entity newActivity = activitySchema.CreateEntity(_userConnection.AppConnection.SystemUserConnection);
			newActivity.UseAdminRights = false;
			newActivity.SetDefColumnValues();
			newActivity.SetColumnValue("Id", activity.Id);
			newActivity.SetColumnValue("DocumentId", _document.Id);
			newActivity.SetColumnValue("StatusId", Constants.ActivityStatus.NotStarted);
			newActivity.SetColumnValue("TypeId", Constants.ActivityType.Task);
			newActivity.SetColumnValue("ActivityCategoryId", activityCategoryId);
			newActivity.SetColumnValue("AuthorId", _document.Owner.Id);
			newActivity.SetColumnValue("ApprovalElementId", element.Id);
			newActivity.SetColumnValue("ShowInScheduler", true);
			// Unlike the parent activity, the assignee of a route activity is reminded.
			newActivity.SetColumnValue("RemindToOwner", true);
			newActivity.SetColumnValue("Title", title);
			if (_document.TemplateId != Guid.Empty)
			{
				newActivity.SetColumnValue("TemplatePathId", _document.TemplateId);
			}
			if (parentId != Guid.Empty)
			{
				newActivity.SetColumnValue("ParentId", parentId);
			}

			// A non-empty deputy means the assignee is absent at the current moment.
			if (deputyId != Guid.Empty)
			{
				// The start and due times use the deputy's calendar.
				var startTime = GetStartTime(deputyId);
                
                newActivity.SetColumnValue("StartDate", startTime);

				// Item1 is the elapsed hours from startTime to the due moment, and Item2 is the
				// working hours within that span. element.Days whole working days are counted
				// before element.Duration hours are added.
				var dueTimes = GetAdditionalTime(deputyId, element.Duration, startTime, element.Days);

				// DueDate is the start plus elapsed hours, not plus working hours, so breaks, rest
				// days and off days push it later. DurationInWorkHours records only the working
				// part.
				newActivity.SetColumnValue("DueDate", startTime.AddHours(dueTimes.Item1));
				newActivity.SetColumnValue("DurationInWorkHours", dueTimes.Item2);

				// This changes the element passed in, so callers holding it see the original
				// assignee after this call.
				element.Substituted = new Contact(newContactId);

				// Only a non-group element has its approval path row reassigned to the deputy; for
				// group members the path row is left as it is.
				if (element.Group.Id == Guid.Empty)
				{
					UpdateApprovalPath(deputyId, element.Id);
				}

				newActivity.SetColumnValue("SubstitutedId", newContactId);
				newActivity.SetColumnValue("OwnerId", deputyId);
                newContactId = deputyId;
			}
			else
			{
                // Without a deputy, the assignee's own calendar sets the start and due times.
                var startTime = GetStartTime(newContactId);
                
                newActivity.SetColumnValue("StartDate", startTime);

                var dueTimes = GetAdditionalTime(newContactId, element.Duration, startTime, element.Days);

				newActivity.SetColumnValue("DueDate", startTime.AddHours(dueTimes.Item1));
				newActivity.SetColumnValue("DurationInWorkHours", dueTimes.Item2);
                newActivity.SetColumnValue("OwnerId", newContactId);
			}
			if (_document.Account != null)
				newActivity.SetColumnValue("AccountId", _document.Account.Id);
			// Saved here unless isProcess is set, in which case the caller gets the entity
			// unsaved.
			if (!isProcess)
				newActivity.Save(false, true);

			return newActivity;
		}

        /// <summary>
        /// Returns when work can start for a contact, in local time. A contact without a calendar
        /// starts immediately. With the IsUseAbsenceHours setting off, only the weekly day types
        /// matter: a working weekday returns now, and any other day returns midnight of the next
        /// working weekday.
        /// </summary>
        public DateTime GetStartTime(Guid contactId)
        {
            // The cast requires the setting to hold a boolean; a null value throws here.
            bool isUseAbsenceHours = (bool)SysSettings.GetValue(_userConnection, "IsUseAbsenceHours");
            Guid calendarId = GetCalendarId(contactId);
            if (calendarId == Guid.Empty) { return DateTime.Now; }
            else
            {
                CalendarStorage calendarStorage = new CalendarStorage(_userConnection);
                ICalendar calendar = calendarStorage.Load(calendarId);
                if (isUseAbsenceHours)
                {
                    // The calendar utility is asked for the work period around the current local
                    // time. The current moment is returned when IsWorkDate accepts it; otherwise
                    // the period's StartDate is returned.
                    CalendarUtils utils = new CalendarUtils(calendar);
                    var workHours = utils.GetWorkPeriod(DateTime.Now);
                    if (workHours.IsWorkDate(DateTime.Now))
                    {
                        return DateTime.Now;
                    }
                    else
                        return workHours.StartDate;
                }
                else
                {
                    // Indexing by (int)DayOfWeek below relies on this sorted list holding one
                    // entry per weekday with Sunday first, so position 0 is Sunday and 6 is
                    // Saturday.
                    var days = calendar.Days.OrderBy(d => d.DayOfWeek).ToList();
                    DateTime nextWorkDayDate = DateTime.Now.Date;
                    if (days[(int)nextWorkDayDate.DayOfWeek].Type == TypeOfDay.Working) { return DateTime.Now; }
                    else
                    {
                        // Example: on a Saturday, with Saturday and Sunday non-working, the loop
                        // steps to Sunday and then to Monday and returns Monday at 00:00.
                        while (days[(int)nextWorkDayDate.DayOfWeek].Type != TypeOfDay.Working)
                        {
                            // Перебираем дни, пока не найдем рабочий день (у которого Type = Working)
                            nextWorkDayDate = nextWorkDayDate.AddDays(1);
                        }
                        return nextWorkDayDate;
                    }
                }
            }
        }

        /// <summary>
        /// Возвращает количество часов для заданного количества дней
        /// </summary>
        public int GetHoursByDays(int days)
        {
            // Counts the whole hours left today, truncated, plus 24 for each further day. Example:
            // at 14:20 the span to 23:59:59 is 9 h 39 min 59 s, which gives 9; with days = 3 the
            // result is 9 + 48 = 57.
            DateTime date1 = DateTime.Now;
            // End of today is taken as 23:59:59, one second before the next midnight.
            DateTime date2 = date1.Date.AddDays(1).AddSeconds(-1);
            // Разница между датами в часах
            int diffHours = (int)(date2 - date1).TotalHours;
            // Количество оставшихся часов
            int leftHours = (days - 1) * 24;
            return diffHours + leftHours;
        }

        /// <summary>
        /// Возвращает количество фактического срока и количество рабочих часов для заполнения в activity с учетом дней
        /// </summary>
        public (double, double) GetAdditionalTime(Guid contactId, double elementDuration, DateTime startTime, int days = 0)
        {
            // Computes two values from startTime for a contact: Item1 is the elapsed hours until
            // the due moment, and Item2 is the working hours in that span. First, days whole
            // working days are counted; then elementDuration working hours are consumed. With
            // IsUseAbsenceHours on, a day's work periods and the breaks between them apply. With
            // it off, a working day counts as open from the cursor until 23:59:59. Rest weekdays
            // and full off days are skipped in both modes.
            bool isUseAbsenceHours = (bool)SysSettings.GetValue(_userConnection, "IsUseAbsenceHours");
            double resultAmount = 0; // Фактический срок
            double workingAmount = 0; // Количество рабочего времени
            Guid calendarId = GetCalendarIdForContact(_userConnection, contactId);
            // Without a calendar, each day counts as 24 hours and the duration is added as it is;
            // days = 2 and duration = 4 give (52, 52).
            if (calendarId == Guid.Empty) { return ((double)days * 24 + elementDuration, (double)days * 24 + elementDuration); }
            else
            {
                CalendarStorage calendarStorage = new CalendarStorage(_userConnection);
                ICalendar targetCalendar = calendarStorage.Load(calendarId);
                // Same weekday indexing rule as in GetStartTime: a position in this list matches
                // (int)DayOfWeek.
                var targetCalendarDays = targetCalendar.Days.OrderBy(d => d.DayOfWeek).ToList();
                // Cursor state: the date and time of day being examined, plus the weekday index of
                // that date. endResolvedtimeInterval keeps the original time of day for the branch
                // where absence hours are off.
                var startResolvedDateInterval = startTime.Date;
                var startResolvedTimeInterval = startTime.TimeOfDay;
                var endResolvedtimeInterval = startTime.TimeOfDay;
                var activeDayOfWeek = (int)startTime.DayOfWeek;

                // Проверяем текущий день, чтобы не включать часы этого дня, если он нерабочий.
                var startDayIntervals = GetFactualTimeIntervals(startResolvedDateInterval, targetCalendar);
                // A single non-working interval is what GetFactualTimeIntervals returns for an off
                // day whose WorkPeriods are null, so such a start day is stepped over before
                // counting begins.
                if (startDayIntervals != null && startDayIntervals.Count == 1 && !startDayIntervals[0].isWorkingTime)
                {
                    bool isWorkDayFound = false;
                    var tempDate = startResolvedDateInterval;
                    var tempDayOfWeek = activeDayOfWeek;
                    // Walks forward to the first day that is not a full off day, not a rest
                    // weekday and not another blank off day. resultAmount gains the hours between
                    // the two midnights: 24 when the next day qualifies, or 72 when stepping from
                    // a Friday off day over a rest weekend to Monday. The cursor time resets to
                    // 00:00.
                    while (!isWorkDayFound)
                    {
                        tempDate = tempDate.AddDays(1);
                        tempDayOfWeek = (tempDayOfWeek + 1) % 7;

                        bool isOffDay = CheckFullOffDay(tempDate, targetCalendar);
                        bool isRestDay = targetCalendarDays[tempDayOfWeek].Type == TypeOfDay.Rest;

                        if (!isOffDay && !isRestDay)
                        {
                            var tempIntervals = GetFactualTimeIntervals(tempDate, targetCalendar);
                            if (tempIntervals == null || (tempIntervals.Count != 1 || tempIntervals[0].isWorkingTime))
                            {
                                isWorkDayFound = true;
                                startResolvedDateInterval = tempDate;
                                activeDayOfWeek = tempDayOfWeek;
                                startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                                resultAmount += (startResolvedDateInterval.AddDays(0) - startTime.Date).TotalHours;
                            }
                        }
                    }
                }

                // Day-counting phase: it runs only for a positive days value and stops once
                // localDays reaches days.
                if (days > 0)
                {
                    int localDays = 0;

                    while (localDays < days)
                    {
                        // Проверяем, является ли день рабочим
                        bool isCurrentDayOffDay = CheckFullOffDay(startResolvedDateInterval, targetCalendar);
                        // A day counts only if it is neither a full off day nor a rest weekday.
                        // The counter is raised before the last-day checks, which may lower it
                        // again.
                        if (!isCurrentDayOffDay && targetCalendarDays[activeDayOfWeek].Type != TypeOfDay.Rest)
                        {
                            // Если это рабочий день.
                            localDays += 1;
                            // On the last counted day the cursor moves to the end of that day's
                            // work. If no duration is set, the result is returned at once.
                            if (localDays == days)
                            {
                                if (isUseAbsenceHours)
                                {
                                    var tempIntervals = GetFactualTimeIntervals(startResolvedDateInterval, targetCalendar);
                                    var maxEndInterval = new TimeSpan(0, 0, 0);
                                    if (tempIntervals != null)
                                    {
                                        // A blank off day on what would be the last day does not
                                        // count: the counter drops back, 24 hours are added to the
                                        // elapsed total and the next day is tried.
                                        if (tempIntervals.Count == 1 && !tempIntervals[0].isWorkingTime)
                                        {
                                            localDays -= 1;
                                            resultAmount += 24;
                                            startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                                            activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);
                                            startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                                            continue;
                                        }
                                        // maxEndInterval becomes the latest end among working
                                        // intervals. Example: periods 09:00-13:00 and 14:00-18:00
                                        // give 18:00.
                                        foreach (var interval in tempIntervals)
                                        {
                                            if (interval.isWorkingTime && interval.end > maxEndInterval)
                                            {
                                                maxEndInterval = interval.end;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without off-day periods for the date, the weekday
                                        // template supplies the working intervals instead.
                                        var targetDayIntervals = GetAllDayInterval(targetCalendarDays[activeDayOfWeek]).OrderBy(ti => ti.start);
                                        foreach (var interval in targetDayIntervals)
                                        {
                                            if (interval.isWorkingTime && interval.end > maxEndInterval)
                                            {
                                                maxEndInterval = interval.end;
                                            }
                                        }
                                    }
                                    // Example: with a start at 19:00, work ending at 18:00 and
                                    // days = 1, the start day stays uncounted. With no duration
                                    // the due moment is then 18:00 on the next working day, 23
                                    // hours after the start.
                                    if (startResolvedDateInterval == startTime.Date && startResolvedTimeInterval > maxEndInterval)
                                    {
                                        // Мы в том же дне геренации интервалов, в котором стартует элемент, выбираем промежуток времени неработы позже, чем стартовое время элемента
                                        // поэтому мы откатываемся назад
                                        localDays -= 1;
                                    }
                                    else
                                    {
                                        // Если мы в том же самом дне, разница между endInterval и интервалом неактивности в начале работ

                                        // и между startInterval если мы в дне без неактивности
                                        workingAmount += (maxEndInterval - startResolvedTimeInterval).TotalHours;
                                        startResolvedTimeInterval = maxEndInterval;

                                        if (days > 0 && elementDuration == 0)
                                        {
                                            // The due moment is the last work end of the counted
                                            // day, and the elapsed hours are measured from the
                                            // original startTime.
                                            var endTime = startResolvedDateInterval.Add(startResolvedTimeInterval);
                                            return ((endTime - startTime).TotalHours, workingAmount);
                                            
                                        }
                                    }
                                }
                                else
                                {
                                    // With absence hours off, the last counted day runs to
                                    // 23:59:59, and its working hours are measured from the
                                    // original start time of day rather than the cursor. A 10:00
                                    // start gives just under 14 hours for that day.
                                    startResolvedTimeInterval = new TimeSpan(23, 59, 59);
                                    workingAmount += (startResolvedTimeInterval - endResolvedtimeInterval).TotalHours;

                                    if (days > 0 && elementDuration == 0)
                                    {
                                        var endTime = startResolvedDateInterval.Add(startResolvedTimeInterval);
                                        return ((endTime - startTime).TotalHours, workingAmount);
                                    }
                                }
                            }
                        }
                        // Moves to the next day while more days must be counted, or when the
                        // current day did not count because it is an off day or a rest weekday.
                        if (localDays < days || isCurrentDayOffDay || targetCalendarDays[activeDayOfWeek].Type == TypeOfDay.Rest)
                        {
                            // Следующий день
                            startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                            activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);

                            // With absence hours on, the day entered adds working hours from its
                            // off-day periods or, failing those, its weekday template. A blank off
                            // day instead adds 24 elapsed hours and goes back to the top of the
                            // loop without touching the cursor time.
                            if (isUseAbsenceHours)
                            {
                                var tempIntervals = GetAllDayInterval(targetCalendarDays[activeDayOfWeek]).OrderBy(ti => ti.start);
                                var tempDayIntervals = GetFactualTimeIntervals(startResolvedDateInterval, targetCalendar);
                                var maxEndInterval = new TimeSpan(0, 0, 0);
                                if (tempDayIntervals != null && tempDayIntervals.Count == 1 && !tempDayIntervals[0].isWorkingTime)
                                {
                                    resultAmount += 24;
                                    continue;
                                }
                                else if (tempDayIntervals != null && tempDayIntervals.Count > 0)
                                {
                                    foreach (var interval in tempDayIntervals)
                                    {
                                        if (interval.isWorkingTime)
                                        {
                                            workingAmount += (interval.end - interval.start).TotalHours;
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var interval in tempIntervals)
                                    {
                                        if (interval.isWorkingTime)
                                        {
                                            // Template durations are whole hours, truncated, so a
                                            // 09:00-12:30 period adds 3 here.
                                            workingAmount += interval.duration;
                                            if (interval.end > maxEndInterval) maxEndInterval = interval.end;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With absence hours off, every day entered adds 24 working hours,
                                // whatever its type.
                                workingAmount += 24;
                            }
                            // The cursor time resets to midnight only while more days remain;
                            // otherwise it keeps its last value.
                            if (localDays < days) startResolvedTimeInterval = new TimeSpan(0, 0, 0);


                            // The elapsed total grows by 24 when the day just left was a full off
                            // day or the weekday just entered is a rest day.
                            if (isCurrentDayOffDay || targetCalendarDays[activeDayOfWeek].Type == TypeOfDay.Rest)
                            {
                                resultAmount += 24;
                            }
                        }
                    }
                }

                // Если была указана длительность на исполнение.
                if (elementDuration > 0)
                {
                    // Duration phase: consumes elementDuration working hours from the cursor left
                    // by the earlier phases and returns as soon as the last hour fits, with Item1
                    // measured from the original startTime. Without a duration, the accumulated
                    // elapsed and working totals are returned as they stand.
                    double tempDurationDue = elementDuration;

                    while (tempDurationDue > 0)
                    {
                        // Если день выходной или отдых.
                        if (CheckFullOffDay(startResolvedDateInterval, targetCalendar) || targetCalendarDays[activeDayOfWeek].Type == TypeOfDay.Rest)
                        {
                            // A full off day or rest weekday is skipped whole, and the cursor
                            // moves to 00:00 of the next day.
                            resultAmount += 24;
                            startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                            activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);
                            startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                        }
                        else
                        {
                            /* Если системная настройка "Учитывать в сроках прерывания рабочего времени [IsUseAbsenceHours]" включена,
                             * то в результат включаются и периоды неактивности и фиксированный конец дня. */
                            if (isUseAbsenceHours)
                            {
                                // Получаем имеющиеся интервалы неактивности.
                                var tempIntervalsInDay = GetFactualTimeIntervals(startResolvedDateInterval, targetCalendar);
                                bool isContinue = false;
                                bool isNextDay = false;
                                if (tempIntervalsInDay != null && tempIntervalsInDay.Count == 1 && !tempIntervalsInDay[0].isWorkingTime)
                                {
                                    // Пропускаем выходной.
                                    resultAmount += 24;
                                    startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                                    activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);
                                    startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                                }
                                else
                                {
                                    // Собираем интервалы без неактивности и неактивности.
                                    var tempIntervals = new List<(TimeSpan, TimeSpan, bool)>(); // Start, End, true - рабочее время / false - неактивность.
                                    // The off-day work periods become a day timeline: a leading
                                    // gap from 00:00, each period, the gaps between periods and a
                                    // trailing gap to 23:59:59. Example: periods 10:00-12:00 and
                                    // 13:00-17:00 give a gap 00:00-10:00, work 10:00-12:00, a gap
                                    // 12:00-13:00, work 13:00-17:00 and a gap 17:00-23:59:59.
                                    if (tempIntervalsInDay != null && tempIntervalsInDay.Count > 0)
                                    {
                                        // В случае, если запрошенных интервалов на день больше одного, то проходим по ним и собираем интервалы.
                                        if (tempIntervalsInDay.First().start > new TimeSpan(0, 0, 0))
                                        {
                                            tempIntervals.Add((new TimeSpan(0, 0, 0), tempIntervalsInDay.First().start, false));
                                        }
                                        for (int i = 0; i < tempIntervalsInDay.Count; i++)
                                        {
                                            tempIntervals.Add((tempIntervalsInDay[i].start, tempIntervalsInDay[i].end, true));
                                            if (i < tempIntervalsInDay.Count - 1 && tempIntervalsInDay[i].end < tempIntervalsInDay[i + 1].start)
                                            {
                                                tempIntervals.Add((tempIntervalsInDay[i].end, tempIntervalsInDay[i + 1].start, false));
                                            }
                                        }
                                        if (tempIntervalsInDay.Last().end < new TimeSpan(23, 59, 59))
                                        {
                                            tempIntervals.Add((tempIntervalsInDay.Last().end, new TimeSpan(23, 59, 59), false));
                                        }
                                    }
                                    else
                                    {
                                        // В случае, если заранее запрошенного списка интервалов на день нет, проходим по списку всех интервалов в выбранном типе дня.
                                        var tempAllDayIntervals = GetAllDayInterval(targetCalendarDays[activeDayOfWeek]);
                                        // The weekday template is sorted by start because
                                        // GetAllDayInterval lists working periods before gaps.
                                        tempIntervals = tempAllDayIntervals.Select(ti => (ti.start, ti.end, ti.isWorkingTime)).OrderBy(ti => ti.Item1).ToList();
                                    }

                                    // Trace with work 09:00-13:00 and 14:00-18:00, a 12:00 cursor
                                    // and 3 hours due. The 09:00-13:00 interval gives 1 hour and
                                    // moves the cursor to 13:00:01. The 13:00-14:00 gap adds 1
                                    // elapsed hour and moves the cursor to 14:00:01. The
                                    // 14:00-18:00 interval holds 4 hours after rounding to whole
                                    // minutes, so the last 2 fit and the result ends at 16:00:01.
                                    foreach (var targetDayInterval in tempIntervals)
                                    {
                                        if (startResolvedTimeInterval <= targetDayInterval.Item2 && startResolvedTimeInterval >= targetDayInterval.Item1)
                                        {
                                            // Если текущее значение времени находится внутри интервала targetDayInterval.

                                            if (targetDayInterval.Item3) // Eсли targetDayInterval - рабочее время.
                                            {
                                                // Minutes are rounded before conversion to hours,
                                                // which removes the one-second steps added between
                                                // intervals.
                                                var intervalHours = Math.Round((targetDayInterval.Item2 - startResolvedTimeInterval).TotalMinutes) / 60;

                                                // If the rest of the due time fits in this interval,
                                                // the due moment is found and both values are
                                                // returned.
                                                if (intervalHours >= tempDurationDue)
                                                {
                                                    workingAmount += tempDurationDue;
                                                    startResolvedTimeInterval = startResolvedTimeInterval.Add(TimeSpan.FromHours(tempDurationDue));
                                                    var result = startResolvedDateInterval.Add(startResolvedTimeInterval);
                                                    return ((result - startTime).TotalHours, workingAmount);
                                                }

                                                workingAmount += intervalHours;
                                                tempDurationDue -= intervalHours;
                                                startResolvedTimeInterval = targetDayInterval.Item2;
                                                isContinue = true;
                                            }
                                            else // Если targetDayInterval - неактивность.
                                            {
                                                // Time spent in a gap adds only to the elapsed
                                                // total; it does not reduce the hours still due.
                                                var intervalHours = Math.Round((targetDayInterval.Item2 - startResolvedTimeInterval).TotalMinutes) / 60;

                                                resultAmount += intervalHours;
                                                startResolvedTimeInterval = targetDayInterval.Item2;
                                            }

                                            // An interval that reaches 23:59:59 ends the day: the
                                            // cursor moves to 00:00 of the next day, and the next
                                            // pass rebuilds the timeline for that day.
                                            if (targetDayInterval.Item2 == new TimeSpan(23, 59, 59))
                                            {
                                                // В случае если было завершено исполнение цикла выполнения задачи, 
                                                // параметр startResolvedDateInterval сдвигается на следующий выбранный день недели,
                                                // выбранное начальное время перепрыгивает на 0 и соответственно вычисляется в данном контексте.
                                                startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                                                activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);
                                                startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                                                isNextDay = true;
                                                break;
                                            }
                                            else
                                            {
                                                // Если результат больше по времени, нежели временной интервал полученного фрагмента времени, но меньше чем конец дня,
                                                // мы сдвигаем startResolvedTimeInterval на конечное значение targetDayInterval.
                                                startResolvedTimeInterval = targetDayInterval.Item2.Add(new TimeSpan(0,0,1));
                                            }
                                        }
                                        else if (startResolvedTimeInterval < targetDayInterval.Item1)
                                        {
                                            // Это сработает, если время станет между интервалами.
                                            // В этоv случае мы добавляем к результату, разницу между местом начала и окончанием текущего интервала.

                                            var intervalHours = Math.Round((targetDayInterval.Item1 - startResolvedTimeInterval).TotalMinutes) / 60;
                                            // The cursor jumps forward to the interval start and
                                            // the loop breaks, so the outer loop rebuilds the
                                            // timeline and retries from that start.
                                            resultAmount += intervalHours;
                                            startResolvedTimeInterval = targetDayInterval.Item1;
                                            isContinue = true;
                                            break;
                                        }
                                    }

                                    // If no interval moved the cursor, for example because the
                                    // weekday template has no intervals, the day is finished and
                                    // the next one starts at 00:00.
                                    if (!isContinue && !isNextDay)
                                    {
                                        // Если варианты интервалов, как полностью на весь день либо отдельные фрагменты полностью пройдены, 
                                        // то параметр startResolvedDateInterval сдвигается на следующий выбранный день недели,
                                        // выбранное начальное время перепрыгивает на 0.
                                        startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                                        activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);
                                        startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                                    }
                                }

                            }
                            else
                            {
                                // Если системная настройка "Учитывать в сроках прерывания рабочего времени" выключена, то при переходе
                                // на следующий день стартовое значение времени всегда будет new TimeSpan(0, 0, 0).

                                var tempDateSpan = new TimeSpan(23, 59, 59).Subtract(startResolvedTimeInterval);
                                // With absence hours off, a working day is open until 23:59:59.
                                // Example: a 10:00 cursor leaves about 14 hours, so a 5-hour
                                // duration ends at 15:00 the same day, which returns (5, 5) when
                                // 10:00 was also the start.
                                double workingRemains = tempDateSpan.TotalHours;
                                if (workingRemains >= tempDurationDue)
                                {
                                    workingAmount += tempDurationDue;
                                    startResolvedTimeInterval = startResolvedTimeInterval.Add(TimeSpan.FromHours(tempDurationDue));
                                    var result = startResolvedDateInterval.Add(startResolvedTimeInterval);
                                    return ((result - startTime).TotalHours, workingAmount);
                                }

                                // A duration longer than the rest of the day uses the whole day
                                // and carries the remainder to 00:00 of the next day. Example: 20
                                // hours from 10:00 take about 14 on the first day and about 6 on
                                // the next, ending at about 06:00.
                                workingAmount += workingRemains;
                                tempDurationDue -= workingRemains;
                                startResolvedDateInterval = startResolvedDateInterval.AddDays(1);
                                activeDayOfWeek = ((activeDayOfWeek == 6) ? 0 : activeDayOfWeek + 1);
                                startResolvedTimeInterval = new TimeSpan(0, 0, 0);
                            }
                        }
                    }
                    // count due as duration Difference
                    var endTime = startResolvedDateInterval.Add(startResolvedTimeInterval);
                    // Reached only if the remaining duration drops to zero or below without an
                    // early return.
                    return ((endTime - startTime).TotalHours, workingAmount);

                }
                else
                    return (resultAmount, workingAmount);
            }
        }
        
        /// <summary>
        /// Expands a weekday template into intervals. A rest day becomes one non-working interval
        /// from 00:00 to 23:59:59. A working day becomes its sorted work periods, the breaks
        /// between them, a leading gap before the first period and a trailing gap after the last.
        /// The list is not ordered by start, so callers sort it. A non-rest day without work
        /// periods yields an empty list. Durations are whole hours, truncated.
        /// </summary>
        public List<TimeInterval> GetAllDayInterval(IDayInCalendar day)
        {
            var dayWorkPeriods = day.WorkPeriods;
            var result = new List<TimeInterval>();
            
            if (day.Type == TypeOfDay.Rest)
            {
                result.Add(new TimeInterval {
                    isWorkingTime = false,
                    start = new TimeSpan(0, 0, 0), 
                    end = new TimeSpan(23, 59, 59),
                    duration = 24
                });
            }
            else if (dayWorkPeriods.Count > 0)
            {
                // Sorting makes the first and last elements the earliest and latest periods, which
                // the gap steps below depend on.
                dayWorkPeriods = dayWorkPeriods.OrderBy(w => w.Start).ToList();
                
                foreach (var period in dayWorkPeriods)
                {
                    result.Add(new TimeInterval { 
                        isWorkingTime = true,
                        start = period.Start,
                        end = period.End,
                        duration = (int)(period.End - period.Start).TotalHours
                    });
                }
                
                // Проставляем перерывы между рабочими периодами, если они есть.
                if (result.Count > 1)
                {
                    // Example: periods 09:00-13:00 and 14:00-18:00 add one break from 13:00 to
                    // 14:00 with duration 1, and an 18:00 end gives a trailing gap with duration
                    // 5. The edge gaps are added only when they span at least one whole hour, so a
                    // first period starting at 00:30 gets no leading gap.
                    var endCounter = dayWorkPeriods.Count() - 1;
                    for (int i = 0; i < endCounter; i++)
                    {
                        result.Add(new TimeInterval {
                            isWorkingTime = false,
                            start = dayWorkPeriods[i].End,
                            end = dayWorkPeriods[i + 1].Start,
                            duration = (int)(dayWorkPeriods[i + 1].Start - dayWorkPeriods[i].End).TotalHours
                        });
                    }
                }
                // Проставляем нерабочее время от начала суток до начала рабочего дня.
                if ((int)(dayWorkPeriods[0].Start - TimeSpan.Zero).TotalHours > 0)
                    result.Add(new TimeInterval {
                        isWorkingTime = false,
                        start = new TimeSpan(0, 0, 0),
                        end = dayWorkPeriods[0].Start,
                        duration = (int)(dayWorkPeriods[0].Start - new TimeSpan(0, 0, 0)).TotalHours
                    });
                // Проставляем нерабочее время между окончанием текущего рабочего дня и окончанием суток.
                if ((int)(new TimeSpan(23, 59, 59) - dayWorkPeriods.Last().End).TotalHours > 0)
                    result.Add(new TimeInterval {
                        isWorkingTime = false,
                        start = dayWorkPeriods.Last().End,
                        end = new TimeSpan(23, 59, 59),
                        duration = (int)((new TimeSpan(23, 59, 59)) - dayWorkPeriods.Last().End).TotalHours
                    });
            }

            return result;
        }

        /// <summary>
        /// Same lookup as GetCalendarId, but static, taking the connection explicitly and without
        /// no-lock hints; GetAdditionalTime uses this one.
        /// </summary>
        private static Guid GetCalendarIdForContact(UserConnection userConnection, Guid contactId)
        {
            var selectQuery = (Select)new Select(userConnection)
                .From("Contact")
                .Column("CalendarId")
                .Where("Id").IsEqual(Column.Parameter(contactId));
            Guid result = selectQuery.ExecuteScalar<Guid>();
            return result;
        }

        /// <summary>
        /// Creates and saves a remarks activity that asks the document owner to work through
        /// comments. The author is the current user's contact. The start is now in local time, with
        /// a fixed 8 working hours and a due time 8 calendar hours later, and the comment becomes
        /// the description. Returns the Activity object built for the new id, not the saved entity.
        /// </summary>
        public IActivity CreateToWorkActivity(string comment)
        {
            var activity = new Activity(Guid.NewGuid(),
                _document, new Contact(_document.Owner.Id), "", "", null);

            var activitySchema = _userConnection.EntitySchemaManager.GetInstanceByName("Activity");
            Entity newActivity = activitySchema.CreateEntity(_userConnection.AppConnection.SystemUserConnection);
            newActivity.UseAdminRights = false;
            newActivity.SetDefColumnValues();
            newActivity.SetColumnValue("Id", activity.Id);
            newActivity.SetColumnValue("DocumentId", _document.Id);
            newActivity.SetColumnValue("StatusId", Constants.ActivityStatus.NotStarted);
            newActivity.SetColumnValue("TypeId", Constants.ActivityType.Task);
            newActivity.SetColumnValue("ActivityCategoryId", Constants.ActivityCategory.Remarks);
            newActivity.SetColumnValue("OwnerId", _document.Owner.Id);
            // The cast requires the current user object to be a SysAdminUnit; otherwise it throws
            // before anything is saved.
            newActivity.SetColumnValue("AuthorId", ((SysAdminUnit)_userConnection.CurrentUser).ContactId);
            newActivity.SetColumnValue("StartDate", DateTime.Now);
            newActivity.SetColumnValue("DurationInWorkHours", 8);
            newActivity.SetColumnValue("DueDate", DateTime.Now.AddHours(8));
            newActivity.SetColumnValue("ShowInScheduler", true);
            newActivity.SetColumnValue("RemindToOwner", true);
            newActivity.SetColumnValue("Title", GetLocalizedCreateToWorkActivityTitle() + _document.Number);
            newActivity.SetColumnValue("TemplateName", _document.TemplateId);
            if (_document.Account != null)
                newActivity.SetColumnValue("AccountId", _document.Account.Id);
            // A failure while setting the description is ignored, so the activity is still saved,
            // only without the comment.
            try
            { newActivity.SetColumnValue("Description", comment); }
            catch (Exception) { }
            newActivity.Save(false, false);

            return activity;
        }

        /// <summary>
        /// Cancels every activity still linked to the element: status and result become Canceled
        /// and the ApprovalElementId link is cleared, so a repeated call finds none of these again.
        /// The query runs on the system user connection with UseAdminRights off, and each entity is
        /// saved separately.
        /// </summary>
        public void CancelActivities(IApprovalElement element)
        {
            var esq = new EntitySchemaQuery(_userConnection.EntitySchemaManager.GetInstanceByName("Activity"));
            esq.Filters.Add(esq.CreateFilterWithParameters(FilterComparisonType.Equal, "ApprovalElement", element.Id));
            esq.AddAllSchemaColumns(false);
            esq.UseAdminRights = false;
            var activities = esq.GetEntityCollection(_userConnection.AppConnection.SystemUserConnection);
            foreach (Entity item in activities)
            {
                item.SetColumnValue("StatusId", Constants.ActivityStatus.Canceled);
                item.SetColumnValue("ResultId", Constants.ActivityResult.Canceled);
                item.SetColumnValue("ApprovalElementId", null);
                item.Save(false, false);
            }
        }

        /// <summary>
        /// Closes one activity with a direct update query instead of loading and saving the entity.
        /// It writes the given status, a result picked from the element type and the approve flag,
        /// a cleared element link and the completion time in UTC. An id that matches no row changes
        /// nothing.
        /// </summary>
        public void CompleteActivity(Guid activityId, Guid activityStatus, ElementType elementType, bool isApprove)
        {
            Guid activityResult;
            if (isApprove)
                activityResult = GetPositiveApprovalResult(elementType);
            else
                activityResult = GetNegativeApprovalResult(elementType);

            Update update = (Update)new Update(_userConnection, "Activity")
                .Set("StatusId", Column.Parameter(activityStatus))
                .Set("ResultId", Column.Parameter(activityResult))
                .Set("ApprovalElementId", Column.Const(null))
                .Set("CompletionTime", Column.Parameter(DateTime.UtcNow))
                .Where("Id").IsEqual(Column.Parameter(activityId));
            update.Execute();
        }

        /// <summary>
        /// Result for an accepted activity: Execution maps to Completed, Reading to Familiarized,
        /// Signing to Signed, and Approval or any other type to Approved.
        /// </summary>
        private static Guid GetPositiveApprovalResult(ElementType elementType)
        {
            switch (elementType)
            {
                case ElementType.Execution:
                    {
                        return Constants.ActivityResult.Completed;
                    }
                case ElementType.Reading:
                    {
                        return Constants.ActivityResult.Familiarized;
                    }
                case ElementType.Signing:
                    {
                        return Constants.ActivityResult.Signed;
                    }
                default:
                    {
                        return Constants.ActivityResult.Approved;
                    }
            }
        }

        /// <summary>
        /// Result for a rejected activity, mirroring the positive mapping: Execution gives
        /// Canceled, Reading NotFamiliarized, Signing NotSigned, and anything else NotApproved.
        /// </summary>
        private static Guid GetNegativeApprovalResult(ElementType elementType)
        {
            switch (elementType)
            {
                case ElementType.Execution:
                    {
                        return Constants.ActivityResult.Canceled;
                    }
                case ElementType.Reading:
                    {
                        return Constants.ActivityResult.NotFamiliarized;
                    }
                case ElementType.Signing:
                    {
                        return Constants.ActivityResult.NotSigned;
                    }
                default:
                    {
                        return Constants.ActivityResult.NotApproved;
                    }
            }
        }

        // Проверка дня заданного типа OffDay с учетом времени
        private static bool CheckFullOffDay(DateTime date, ICalendar targetCalendar)
        {
            // A date is a full off day only when the calendar's off-day list has an entry for that
            // date with type Rest; the time of day is ignored on both sides. An off-day entry of
            // type Working is not a full off day and is handled by GetFactualTimeIntervals
            // instead.
            if (targetCalendar.OffDays != null && targetCalendar.OffDays.Count > 0)
            {
                return targetCalendar.OffDays.Any(offDay => offDay.Date.Date == date.Date && offDay.Type == TypeOfDay.Rest);
            }
            return false;
        }
        // Проверка частичного дня на наличие неактивных интервалов (день с типом OffDay без потери рабочих часов)
        private static List<TimeInterval> GetFactualTimeIntervals(DateTime date, ICalendar targetCalendar)
        {
            // Returns one of three shapes for a date. If the first Working-type off day for the
            // date has work periods, they come back as working intervals in stored order. If that
            // off day has null WorkPeriods, the result is one non-working interval from 00:00 to
            // 23:59:59. If there is no such off day, or its period list is empty, the result is
            // null, and callers then use the weekday template.
            List<TimeInterval> result = new List<TimeInterval>();
            if (targetCalendar.OffDays != null && targetCalendar.OffDays.Count > 0)
            {
                var checkFirst = targetCalendar.OffDays.FirstOrDefault(offDay => offDay.Date.Date == date.Date && offDay.Type == TypeOfDay.Working);
                if (checkFirst != null && checkFirst.WorkPeriods != null && checkFirst.WorkPeriods.Count > 0)
                {
                    foreach (var wp in checkFirst.WorkPeriods)
                    {
                        // Duration here is the Hours component of the span, so 09:00-13:30 gives
                        // 4.
                        result.Add(new TimeInterval { start = wp.Start, end = wp.End, duration = (wp.End - wp.Start).Hours, isWorkingTime = true });
                    }
                    return result;
                }
                else if (checkFirst != null && checkFirst.WorkPeriods == null)
                {
                    result.Add(new TimeInterval { start = new TimeSpan(0, 0, 0), end = new TimeSpan(23, 59, 59), duration = 24, isWorkingTime = false });
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// One slice of a day: start and end as times of day, whether it is working time, and a
        /// whole-hour duration. Of the code here, only the template branch of the day-counting
        /// phase reads the duration.
        /// </summary>
        public class TimeInterval
        {
            public bool isWorkingTime { get; set; }
            public TimeSpan start { get; set; }
            public TimeSpan end { get; set; }

            public int duration { get; set; }
        }
    }
}
