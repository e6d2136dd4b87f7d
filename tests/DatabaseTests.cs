/*
 * Integration tests that drive BaseModel and DBHelper against the database named in the
 * configuration. xUnit builds a new DatabaseTests for every test, so the constructor creates
 * TestUsers if needed and empties it before each one, and every test relies on starting from an
 * empty table. Three models map that one table with different keys: TestUser by identity Id with
 * every column, TestUserByName by Name, and TestUserKey by a bigint Id with only Id and Name. Add
 * inserts a row with fixed values in every column and asserts that Save succeeded.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using EasyFramework.Attr;
using EasyFramework.DBAccess;
using EasyFramework.Models;
using Xunit;

namespace EasyFramework.Tests
{
    /// <summary>
    /// 测试用的Model
    /// </summary>
    [Model("TestUsers", "Id")]
    public class TestUser : BaseModel
    {
        [ModelProperty(ColType = "int")]
        public int Id { get; set; }

        [ModelProperty(ColType = "nvarchar")]
        public string Name { get; set; }

        [ModelProperty(ColType = "int")]
        public int Age { get; set; }

        [ModelProperty(ColType = "datetime")]
        public DateTime Birthday { get; set; }

        [ModelProperty(ColType = "decimal")]
        public decimal Salary { get; set; }

        [ModelProperty(ColType = "bit")]
        public bool Active { get; set; }

        [ModelProperty(ColType = "float")]
        public double Score { get; set; }

        [ModelProperty(ColType = "bigint")]
        public long Visits { get; set; }
    }

    /// <summary>
    /// 以字符串列为主键的Model
    /// </summary>
    [Model("TestUsers", "Name")]
    public class TestUserByName : BaseModel
    {
        [ModelProperty(ColType = "nvarchar")]
        public string Name { get; set; }

        [ModelProperty(ColType = "int")]
        public int Age { get; set; }
    }

    /// <summary>
    /// 以bigint为主键、只映射部分列的Model
    /// </summary>
    [Model("TestUsers", "Id")]
    public class TestUserKey : BaseModel
    {
        [ModelProperty(ColType = "bigint")]
        public long Id { get; set; }

        [ModelProperty(ColType = "nvarchar")]
        public string Name { get; set; }
    }

    /// <summary>
    /// 通过EasyFramework.config连接SQL Server（测试中为stubs/SqlServer）
    /// </summary>
    public class DatabaseTests
    {
        private readonly DBHelper db = BaseModel.GetDBHelper();

        public DatabaseTests()
        {
            db.ExecuteNonQuery("IF OBJECT_ID('TestUsers') IS NULL CREATE TABLE TestUsers (Id INT IDENTITY(1,1) PRIMARY KEY, " +
                "Name NVARCHAR(50), Age INT, Birthday DATETIME, Salary DECIMAL(18,2), Active BIT, Score FLOAT, Visits BIGINT)");
            // Emptying keeps counts and orderings exact; identity values are not reset, so tests
            // compare against the Ids they receive rather than fixed numbers.
            db.ExecuteNonQuery("DELETE TestUsers");
        }

        private static TestUser Add(string name, int age)
        {
            // Each column gets a value that would expose a lossy round trip: Visits of 3000000000
            // exceeds int's maximum of 2147483647, Birthday carries a time of day and Salary has
            // two decimal places.
            var user = new TestUser { Name = name, Age = age, Birthday = new DateTime(1990, 5, 17, 8, 30, 0), Salary = 1234.56m, Active = true, Score = 4.5, Visits = 3000000000 };
            Assert.True(user.Save());
            return user;
        }

        [Fact]
        public void SaveInsertsNewAndUpdatesExisting()
        {
            var user = Add("张三", 30);
            Assert.True(user.Id > 0);
            var loaded = BaseModel.LoadById<TestUser>(user.Id);
            loaded.Age = 31;
            Assert.True(loaded.Save());
            Assert.Equal(31, BaseModel.LoadById<TestUser>(user.Id).Age);
            // One row after two Saves shows the second Save updated rather than inserted; the
            // Name-keyed model then updates that same row, changing Age to 32.
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM TestUsers"));
            Assert.True(new TestUserByName { Name = "张三", Age = 32 }.Save());
            Assert.Equal(32, BaseModel.LoadById<TestUser>(user.Id).Age);
            // Moving the key 100 past the only row leaves no row to match, and Save reports false.
            loaded.Id += 100;
            Assert.False(loaded.Save());
        }

        [Fact]
        public void DeleteRemovesRowAndResetsKey()
        {
            var user = Add("李四", 20);
            int id = user.Id;
            Assert.True(user.Delete());
            // Delete resets the key to 0, and a second Delete, with nothing left to remove,
            // returns false.
            Assert.Equal(0, user.Id);
            Assert.Null(BaseModel.LoadById<TestUser>(id));
            Assert.False(user.Delete());
            // A model mapping only Id and Name can still insert, and Delete resets its long key to
            // 0 as it does an int key.
            var key = new TestUserKey { Name = "吴九" };
            Assert.True(key.Save());
            Assert.True(key.Delete());
            Assert.Equal(0, key.Id);
        }

        [Fact]
        public void LoadByIdFillsEveryProperty()
        {
            // The name mixes Chinese and Hangul characters, so it only comes back equal if
            // nvarchar text keeps full Unicode.
            var user = Add("王五한", 40);
            var loaded = BaseModel.LoadById<TestUser>(user.Id);
            Assert.Equal(user.Id, loaded.Id);
            Assert.Equal("王五한", loaded.Name);
            Assert.Equal(40, loaded.Age);
            Assert.Equal(user.Birthday, loaded.Birthday);
            Assert.Equal(1234.56m, loaded.Salary);
            Assert.True(loaded.Active);
            Assert.Equal(4.5, loaded.Score);
            Assert.Equal(3000000000, loaded.Visits);
            // The table holds just this row, so the next Id matches nothing and LoadById gives
            // null.
            Assert.Null(BaseModel.LoadById<TestUser>(user.Id + 1));
        }

        [Fact]
        public void GetObjectsFiltersAndOrders()
        {
            // Ages go in as 30, 20, 50, 40; Age > 25 drops 20, giving 30, 50, 40 with no order
            // column, 30, 40, 50 with direction 0 and 50, 40, 30 with direction 1.
            foreach (int age in new[] { 30, 20, 50, 40 })
            {
                Add("u" + age, age);
            }
            Func<QueryCondition, int[]> ages = q => BaseModel.GetObjects<TestUser>(q).Select(u => u.Age).ToArray();
            Assert.Equal(new[] { 30, 50, 40 }, ages(new QueryCondition("WHERE Age > 25")));
            Assert.Equal(new[] { 30, 40, 50 }, ages(new QueryCondition("WHERE Age > 25", "Age", 0)));
            Assert.Equal(new[] { 50, 40, 30 }, ages(new QueryCondition("WHERE Age > 25", "Age", 1)));
        }

        [Fact]
        public void BothBaseClassesShareTheConfiguredHelper()
        {
            Assert.Same(db, Core.BaseController.GetDBHelper());
            Assert.Equal(7, db.ExecuteScalar<int>("SELECT @Seven", new SqlParameter("@Seven", 7)));
        }

        [Fact]
        public void RawSqlReturnsTypedResults()
        {
            Add("赵六", 20);
            Add("孙七", 20);
            Assert.Equal(2, db.ExecuteNonQuery("UPDATE TestUsers SET Age = @New WHERE Age = @Old", new SqlParameter("@New", 21), new SqlParameter("@Old", 20)));
            // Non-generic ExecuteScalar returns object, and Assert.Equal compares it with the int
            // 2 through Equals, so the count must come back boxed as an int, not a long.
            Assert.Equal(2, db.ExecuteScalar("SELECT COUNT(*) FROM TestUsers WHERE Age = @Age", new SqlParameter("@Age", 21)));
            Assert.Equal("赵六", db.ExecuteScalar<string>("SELECT Name FROM TestUsers WHERE Name = @Name", new SqlParameter("@Name", "赵六")));
            var table = db.GetDataTable("SELECT Name, Salary FROM TestUsers WHERE Age = @Age ORDER BY Id", new SqlParameter("@Age", 21));
            Assert.Equal(new object[] { "赵六", "孙七" }, table.Rows.Cast<System.Data.DataRow>().Select(r => r["Name"]));
            Assert.Equal(typeof(decimal), table.Columns["Salary"].DataType);
            // A two-statement batch yields one table per statement: two rows of Ids, then none
            // because no row has Age 0.
            var set = db.GetDataSet("SELECT Id FROM TestUsers; SELECT Name FROM TestUsers WHERE Age = @Age", new SqlParameter("@Age", 0));
            Assert.Equal(new[] { 2, 0 }, set.Tables.Cast<System.Data.DataTable>().Select(t => t.Rows.Count));
        }

        [Fact]
        public void FailingSqlIsLoggedAndGivesDefaults()
        {
            const string sql = "SELECT * FROM NoSuchTable";
            // Clearing first keeps only events from these five calls; each must return its default
            // (0, null, 0, an empty table, a set with no tables) and log exactly one Error
            // carrying the SqlException.
            TestLog.Appender.Clear();
            Assert.Equal(0, db.ExecuteNonQuery(sql));
            Assert.Null(db.ExecuteScalar(sql));
            Assert.Equal(0, db.ExecuteScalar<int>(sql));
            Assert.Equal(0, db.GetDataTable(sql).Rows.Count);
            Assert.Empty(db.GetDataSet(sql).Tables);
            var errors = TestLog.Appender.PopAllEvents().Where(e => e.Level == log4net.Core.Level.Error).ToList();
            Assert.Equal(5, errors.Count);
            Assert.All(errors, e => Assert.IsType<SqlException>(e.ExceptionObject));
        }

        [Fact]
        public void ControllersBaseControllerKeepsItsFirstHelper()
        {
            // Controllers.BaseController, not Core.BaseController: once it holds a working helper,
            // asking again with a different connection string still returns that same instance.
            var helper = LegacyController.Helper();
            Assert.Equal(1, helper.ExecuteScalar<int>("SELECT COUNT(*) FROM TestUsers WHERE Id = @Id", new SqlParameter("@Id", Add("周八", 50).Id)));
            Assert.Same(helper, LegacyController.Helper("Data Source=nowhere"));
        }

        private class LegacyController : Controllers.BaseController
        {
            public static DBHelper Helper()
            {
                return GetDBHelper();
            }

            public static DBHelper Helper(string connection)
            {
                return GetDBHelper(connection);
            }
        }
    }
}
