namespace GenericPopulator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading;
    using GenericPopulator.Attributes;
    using Xunit;

    public class ListHelperTests
    {
        public class Person
        {
            public long Id { get; set; }

            [DatabaseProperty(ColumnName = "full_name")]
            public string Name { get; set; }

            public long Age { get; set; } = -1;

            public string Note { get; set; } = "none";
        }

        [Fact]
        public void CreateListFillsOneItemPerRow()
        {
            new Thread(() => SqlServer.Program.Main(new[] { "14330" })) { IsBackground = true }.Start();
            using (var connection = new SqlConnection("Server=127.0.0.1,14330;User ID=sa;Password=test"))
            {
                connection.Open();
                new SqlCommand("CREATE TABLE People (Id BIGINT, full_name NVARCHAR(50), Age BIGINT); INSERT INTO People VALUES (1, 'Ann', NULL), (2, NULL, 40)", connection).ExecuteNonQuery();
                using (var reader = new SqlCommand("SELECT * FROM People ORDER BY Id", connection).ExecuteReader())
                {
                    var people = new ListHelper<Person>().CreateList(reader);
                    Assert.Equal(new[] { (1L, "Ann", -1L, "none"), (2L, "", 40L, "none") }, people.Select(p => (p.Id, p.Name, p.Age, p.Note)));
                }
            }
        }

        [Fact]
        public void SortListOrdersByPropertyEitherWay()
        {
            var people = new List<Person> { new Person { Id = 2, Name = "Bob" }, new Person { Id = 3, Name = "Ann" }, new Person { Id = 1, Name = "Cid" } };
            var helper = new ListHelper<Person>();
            Assert.Equal(new long[] { 1, 2, 3 }, helper.SortList(people, "Id", true).Select(p => p.Id));
            Assert.Equal(new[] { "Cid", "Bob", "Ann" }, helper.SortList(people, "Name", false).Select(p => p.Name));
            Assert.Throws<ArgumentOutOfRangeException>(() => helper.SortList(people, "Height", true));
        }
    }
}
