namespace GenericPopulator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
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
