/*
 * Tests AdministrationService's reads over the SysAdminUnit hierarchy: group members, heads of a
 * role's user, and descendant units. Each test builds units and users in a fresh database. AddUser
 * creates a user unit linked to a contact and joins it to the given roles.
 */
namespace Talneren.Approval.Bpm.Tests
{
	using System;
	using System.Linq;
	using BPMSoft.Core;

	public sealed class AdministrationServiceTests : IDisposable
	{
		readonly TestDatabase _db = new TestDatabase();

		public void Dispose() => _db.Dispose();

		Guid AddUser(Guid contactId, params Guid[] roles)
		{
			var user = _db.AddUnit("user", SysAdminUnitType.User, contactId: contactId);
			foreach (var role in roles) {
				_db.AddToRole(user, role);
			}
			return user;
		}

		[Fact]
		public void GroupMembersAreTheContactsOfItsUsers()
		{
			var group = _db.AddUnit("Lawyers", SysAdminUnitType.Team);
			var boris = _db.AddContact("Boris");
			var vera = _db.AddContact("Vera");
			AddUser(boris, group);
			AddUser(vera, group);
			// This user is in no group, so it must be left out.
			AddUser(_db.AddContact("Gleb"));

			var members = new AdministrationService(_db.Connect(boris)).GetContactsInGroup(group);

			// Order is not part of the result, so both sides are sorted.
			Assert.Equal(new[] { boris, vera }.OrderBy(i => i), members.OrderBy(i => i));
		}

		[Fact]
		public void HeadsOfARolesUserComeFromTheManagerGroupsOfHisUnits()
		{
			var anna = _db.AddContact("Anna");
			var vera = _db.AddContact("Vera");
			var sales = _db.AddUnit("Sales", SysAdminUnitType.Department);
			var everyone = Constants.AllEmployeesGroup;
			// The all-employees group must exist under its fixed id from Constants.
			_db.Execute("INSERT INTO SysAdminUnit (Id, Name, SysAdminUnitTypeValue) VALUES (@p0, 'All employees', 0)", everyone);
			AddUser(anna, sales, everyone);
			AddUser(vera, _db.AddUnit("Sales heads", SysAdminUnitType.Manager, sales));
			// A manager unit under the all-employees group is not expected among the heads; only
			// the department's manager unit counts.
			AddUser(_db.AddContact("Director"), _db.AddUnit("Directors", SysAdminUnitType.Manager, everyone));
			var role = Guid.NewGuid();
			// The role's ColumnName points at the document's Owner column, which gives the user
			// whose heads are sought.
			_db.Execute("INSERT INTO SmrRole (Id, Name, ColumnName) VALUES (@p0, 'Author', 'Owner')", role);
			var service = new AdministrationService(_db.Connect(anna));

			Assert.Equal(new[] { vera }, service.GetHeadsOfUser(role, _db.AddDocument(anna)));

			var noOwner = _db.AddDocument(Guid.Empty);
			_db.Execute("UPDATE Document SET OwnerId = NULL WHERE Id = @p0", noOwner);
			// A document without an owner fails with the message UserIsNotExsist and the role's
			// name as Source.
			var error = Assert.Throws<Exception>(() => service.GetHeadsOfUser(role, noOwner));
			Assert.Equal("UserIsNotExsist", error.Message);
			Assert.Equal("Author", error.Source);
		}

		[Fact]
		public void ChildUnitsAreAllSubordinateUnitsToAnyDepth()
		{
			var company = _db.AddUnit("Company", SysAdminUnitType.Organisation);
			var sales = _db.AddUnit("Sales", SysAdminUnitType.Department, company);
			var north = _db.AddUnit("North", SysAdminUnitType.Department, sales);
			var heads = _db.AddUnit("North heads", SysAdminUnitType.Manager, north);
			_db.AddUnit("user", SysAdminUnitType.User, north, _db.AddContact("Boris"));
			_db.AddUnit("Other", SysAdminUnitType.Organisation);

			// The id is passed as an upper-case string. The result starts with the root unit, then
			// every descendant; the user unit and the unrelated organisation are left out.
			var units = new AdministrationService(_db.Connect(Guid.Empty)).GetChildAdminUnits(company.ToString().ToUpperInvariant());

			Assert.Equal(company, units[0]);
			Assert.Equal(new[] { sales, north, heads }.OrderBy(i => i), units.Skip(1).Cast<Guid>().OrderBy(i => i));
		}
	}
}
