/*
 * Answers organisation-structure questions from the SysAdminUnit, SysUserInRole and SmrRole
 * tables. GetHeadsOfUser chains the helpers: an SmrRole row gives a Document column name, and that
 * column links the document to a user unit through its ContactId. The user's roles then lead to
 * manager units beneath them, and GetContactsInGroup turns each chosen manager unit into contact
 * ids. GetChildAdminUnits separately walks the unit tree downward from a given unit. Every query
 * runs on the shared UserConnection.
 */
using BPMSoft.Common;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using BPMSoft.Core.Factories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Talneren.Approval.Bpm
{
    public class AdministrationService
    {
        private UserConnection _userConnection;

        public AdministrationService(UserConnection userConnection)
        {
            _userConnection = userConnection;
        }

        /// <summary>
        /// Возвращает персон, входящих в группу.
        /// </summary>
        /// <param name="groupId"> Id группы в SysAdminUnit. </param>
        public ICollection<Guid> GetContactsInGroup(Guid groupId)
        {
            var contactIds = new List<Guid>();

            // The inner select collects the SysUserId of every unit linked to groupId in
            // SysUserInRole. The outer select returns the distinct ContactId of those SysAdminUnit
            // rows, so a contact appears once per call even when several of its units are members.
            var contactsSelect = new Select(_userConnection)
                    .Distinct()
                        .Column("ContactId")
                    .From("SysAdminUnit")
                    .Where("Id").In(new Select(_userConnection)
                        .Column("SysUserId")
                        .From("SysUserInRole")
                        .Where("SysRoleId").IsEqual(Column.Parameter(groupId)))
                     as Select;
            using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (IDataReader reader = contactsSelect.ExecuteReader(dbExecutor))
                {
                    // An unknown group or a group with no members skips the loop and returns an
                    // empty list.
                    while (reader.Read())
                    {
                        Guid contactId = reader.GetGuid(reader.GetOrdinal("ContactId"));
                        contactIds.Add(contactId);
                    }
                    reader.Close();
                }
            }
            
            return contactIds;
        }

        /// <summary>
        /// Resolves the heads of the person a document assigns to roleId. The role's column name
        /// picks that person on the document, their user unit gives their roles, and the manager
        /// units under those roles are expanded into contacts.
        /// </summary>
        public List<Guid> GetHeadsOfUser(Guid roleId, Guid documentId)
        {
            var result = new List<Guid>();

            var columnName = GetColumnName(roleId);
            var sysAdminUnitId = GetSysAdminUnitId(columnName, documentId);
            // No Id comes back when the document has no such person or that contact has no user
            // unit; the exception then carries the role name in Source.
            if (string.IsNullOrEmpty(sysAdminUnitId))
                throw new Exception("UserIsNotExsist") { Source = GetRoleName(roleId) };
            var orgRoles = GetManagesGroup(sysAdminUnitId);

            // With several manager units, those directly under Constants.AllEmployeesGroup are
            // skipped. A single unit is used even if it sits under that group, and no units give
            // an empty result. Example: manager units under a department and under the
            // all-employees group yield only the department's managers.
            if(orgRoles.Count > 1)
            {
                foreach (var orgRole in orgRoles)
                {
                    if (orgRole.ParentRole != Constants.AllEmployeesGroup)
                    {
                        var contactsIds = GetContactsInGroup(orgRole.Id);
                        // Contacts from separate units are appended without merging, so one
                        // contact heading two units is listed twice.
                        foreach (var contactId in contactsIds)
                            result.Add(contactId);
                    }
                }
            }
            else if(orgRoles.Count == 1)
            {
                var contactsIds = GetContactsInGroup(orgRoles[0].Id);
                foreach (var contactId in contactsIds)
                    result.Add(contactId);
            }

            return result;
        }
        /// <summary>
        /// Returns the Manager-type units whose parent role is any role the given user unit belongs
        /// to, each with its Id and that parent.
        /// </summary>
        public List<OrgRole> GetManagesGroup(string sysAdminUnitId)
        {
            var result = new List<OrgRole>();

            // Guid.Parse throws FormatException when sysAdminUnitId is not Guid text;
            // GetHeadsOfUser passes the text read by GetSysAdminUnitId.
            var subSelect = new Select(_userConnection)
                    .Column("SysRoleId")
                    .From("SysUserInRole")
                    .Where("SysUserId").IsEqual(Column.Parameter(Guid.Parse(sysAdminUnitId)))
                as Select;

            Select select =
                    new Select(_userConnection)
                        .Column("Id")
                        .Column("ParentRoleId")
                    .From("SysAdminUnit")
                    .Where("ParentRoleId").In(subSelect)
                    .And("SysAdminUnitTypeValue").IsEqual(Column.Parameter((int)SysAdminUnitType.Manager))
                as Select;

            using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (IDataReader reader = select.ExecuteReader(dbExecutor))
                {
                    while (reader.Read())
                    {
                            result.Add(new OrgRole
                            {
                                Id = reader.GetGuid(0),
                                ParentRole = reader.GetGuid(1)
                            });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the user unit whose ContactId equals the document's columnName + "Id" column; for
        /// example, ColumnName "Owner" joins on Document.OwnerId. The filter on Document.Id keeps
        /// only rows that joined. ExecuteScalar returns the first unit Id as text, or no value when
        /// nothing matches, which GetHeadsOfUser checks with IsNullOrEmpty.
        /// </summary>
        public string GetSysAdminUnitId(string columnName, Guid documentId)
        {
            var subSelect = new Select(_userConnection)
                    .Column("SysAdminUnit", "Id")
                    .From("SysAdminUnit")
                        .Join(JoinType.LeftOuter, "Document")
                        .On("Document", columnName + "Id").IsEqual("SysAdminUnit", "ContactId")
                    .Where("Document", "Id")
                        .IsEqual(Column.Parameter(documentId))
                    as Select;

            return subSelect.ExecuteScalar<string>();
        }

        /// <summary>
        /// Reads the Document column name stored on the SmrRole row; GetSysAdminUnitId appends "Id"
        /// to it.
        /// </summary>
        public string GetColumnName(Guid roleId)
        {
            var subSelect = new Select(_userConnection)
                    .Column("ColumnName")
                    .From("SmrRole")
                    .Where("Id")
                        .IsEqual(Column.Parameter(roleId))
                    as Select;

            return subSelect.ExecuteScalar<string>();
        }

        /// <summary>
        /// GetHeadsOfUser uses this name to label the exception it throws when no user unit is
        /// found.
        /// </summary>
        public string GetRoleName(Guid roleId)
        {
            var subSelect = new Select(_userConnection)
                    .Column("Name")
                    .From("SmrRole")
                    .Where("Id")
                        .IsEqual(Column.Parameter(roleId))
                    as Select;

            return subSelect.ExecuteScalar<string>();
        }
        /// <summary>
        /// A Manager-type unit as read by GetManagesGroup: Id is the unit itself and ParentRole is
        /// its ParentRoleId, which GetHeadsOfUser compares with the all-employees group.
        /// </summary>
        public class OrgRole
        {
            public Guid Id { get; set; }
            public Guid ParentRole { get; set; }
        }

        /// <summary>
        /// Returns parentRoleId, then the Id of each descendant unit of the organisation,
        /// department, manager, team and functional-role types. A hierarchical query finds them,
        /// starting from units whose ParentRoleId equals parentRoleId. The string must be Guid
        /// text, since new Guid is called on it before the query runs.
        /// </summary>
        public object[] GetChildAdminUnits(string parentRoleId)
        {
            CustomQuery cq = new CustomQuery(_userConnection);
            QueryParameterCollection cqParameters = new QueryParameterCollection();

            // Each type value is registered twice under the same name: in cqParameters, used by
            // the executed CustomQuery, and as a named Column.Parameter inside the Select that
            // generates the SQL text.
            SysAdminUnitType typeOrg = SysAdminUnitType.Organisation;
            cqParameters.Add(new QueryParameter
            {
                Name = "AdminUnitType_Organisation",
                Value = typeOrg,
                ValueTypeName = "Integer"
            });

            SysAdminUnitType typeDep = SysAdminUnitType.Department;
            cqParameters.Add(new QueryParameter
            {
                Name = "AdminUnitType_Department",
                Value = typeDep,
                ValueTypeName = "Integer"
            });

            SysAdminUnitType typeManager = SysAdminUnitType.Manager;
            cqParameters.Add(new QueryParameter
            {
                Name = "AdminUnitType_Manager",
                Value = typeManager,
                ValueTypeName = "Integer"
            });

            SysAdminUnitType typeTeam = SysAdminUnitType.Team;
            cqParameters.Add(new QueryParameter
            {
                Name = "AdminUnitType_Team",
                Value = typeTeam,
                ValueTypeName = "Integer"
            });

            int typeFunctionalRole = 6;
            cqParameters.Add(new QueryParameter
            {
                Name = "AdminUnitType_FunctionalRole",
                Value = typeFunctionalRole,
                ValueTypeName = "Integer"
            });

            cqParameters.Add(new QueryParameter
            {
                Name = "FolderId",
                Value = parentRoleId,
                ValueTypeName = "Guid"
            });

            Query query = new Select(_userConnection)
                .Column("Id").As("Id")
                .Column("Name").As("Name")
                .Column("ParentRoleId").As("ParentRoleId")
                .From("SysAdminUnit")
                .Where("SysAdminUnitTypeValue")
                .In(Column.Parameter(typeOrg, "AdminUnitType_Organisation"),
                Column.Parameter(typeDep, "AdminUnitType_Department"),
                Column.Parameter(typeManager, "AdminUnitType_Manager"),
                Column.Parameter(typeTeam, "AdminUnitType_Team"),
                Column.Parameter(typeFunctionalRole, "AdminUnitType_FunctionalRole")) as Query;

            // StartingUnitId and MaxDepth are added as null parameters before
            // InitializeParameters. MaxDepth is then handed to the hierarchy options, and FolderId
            // carries parentRoleId.
            query.Parameters.Add(new QueryParameter("StartingUnitId", null));
            query.Parameters.Add(new QueryParameter("MaxDepth", null));

            query.Parameters.Add(new QueryParameter("FolderId", parentRoleId));

            query.InitializeParameters();

            // Children mode walks downward from starting rows through ParentRoleId-to-Id links.
            // The starting condition below picks rows whose ParentRoleId is parentRoleId, and the
            // unit itself is added to the result separately at index 0.
            HierarchicalSelectOptions options = new HierarchicalSelectOptions
            {
                PrimaryColumnName = "Id",
                ParentColumnName = "ParentRoleId",
                SelectType = HierarchicalSelectType.Children,
                MaxDepthParameter = query.Parameters.GetByName("MaxDepth")
            };

            QueryCondition cnd = options.StartingPrimaryColumnCondition;
            cnd.LeftExpression = new QueryColumnExpression("ParentRoleId");
            cnd.IsEqual(
                Column.Parameter(
                    parentRoleId,
                    "FolderId"));

            query.BuildParametersAsValue = true;
            // DBEngine renders the Select together with the hierarchy options into SQL text. That
            // text is then run through the CustomQuery with cqParameters, not executed as the
            // Select.
            string sqlText = _userConnection.DBEngine.GetQuerySqlText(query as Select, options);

            cq.SqlText = sqlText;
            cq.BuildParametersAsValue = true;
            cq.WithParameters(cqParameters);
            cq.InitializeParameters();

            // Index 0 always holds parentRoleId as a Guid, and descendants follow in reader order.
            // For example, a unit with two matching child units and no deeper ones yields three
            // entries.
            var array = new List<object>();
            array.Add(new Guid(parentRoleId));

            using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (var reader = cq.ExecuteReader(dbExecutor))
                {
                    
                    while (reader.Read())
                    {
                        Guid id = reader.GetColumnValue<Guid>("Id");
                        array.Add(id);
                    }

                }
            }
            return array.ToArray();
        }
    }
}
