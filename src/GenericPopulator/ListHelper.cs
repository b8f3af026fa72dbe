/*
 * Turns SqlDataReader rows into a list of T, and sorts such lists by a property chosen by name.
 * CreateList compiles one delegate per reader. The delegate is built from the reader's column
 * names and the property-to-column mapping that GetColumnNames takes from DatabaseProperty
 * attributes, then runs on each row. SortList builds a property-access lambda for LINQ ordering.
 */
namespace GenericPopulator
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    public class ListHelper<T>
    {
        /// <summary>
        /// The delegate is compiled once from the reader's columns before any row is read, so every
        /// row reuses it; a reader with no rows gives an empty list.
        /// </summary>
        public List<T> CreateList(SqlDataReader reader)
        {
            var getReader = this.GetReader(reader);

            var list = new List<T>();
            while (reader.Read()) list.Add(getReader(reader));

            return list;
        }

        public List<T> SortList(List<T> listToSort, string propertyName, bool ascending)
        {
            var properties = typeof(T).GetProperties().Select(p => p.Name).ToList();

            // Names are matched exactly and case-sensitively, and an unknown name throws before
            // any expression is built.
            if (!properties.Contains(propertyName)) throw new ArgumentOutOfRangeException("There is no property named: " + propertyName);

            var parameter = Expression.Parameter(typeof(T), "item");
            // Boxing to object lets one Func<T, object> serve any property type; ordering uses the
            // default comparer of the runtime value, and a new list is returned with the input
            // left unchanged.
            var property = Expression.Convert(Expression.Property(parameter, propertyName), typeof(object));
            var lambda = Expression.Lambda<Func<T, object>>(property, parameter);

            if (ascending) return listToSort.AsQueryable().OrderBy(lambda).ToList();
            else return listToSort.AsQueryable().OrderByDescending(lambda).ToList();
        }

        /// <summary>
        /// T needs a public parameterless constructor or Expression.New throws; the delegate sets
        /// only properties whose mapped column exists in this reader.
        /// </summary>
        private Func<SqlDataReader, T> GetReader(SqlDataReader reader)
        {
            // Make a list of all the columns in the reader
            var columnNames = new List<string>();
            for (var i = 0; i < reader.FieldCount; i++) columnNames.Add(reader.GetName(i));

            var bindings = new List<Expression>();

            // This is the reader's string indexer, evaluated as reader[columnName] for each mapped
            // column.
            var readerPropInfo = typeof(SqlDataReader).GetProperty("Item", new[] { typeof(string) });

            // Create new expression called sqlvar
            var sqlvar = Expression.Variable(typeof(T));

            var readerParam = Expression.Parameter(typeof(SqlDataReader));

            // Create new expression object as: sqlvar = new T();
            var _new = Expression.New(typeof(T));
            var tvar = Expression.Assign(sqlvar, _new);
            bindings.Add(tvar);

            var properties = typeof(T).GetProperties();
            var columnMappings = GetColumnNames(properties);

            foreach (var prop in properties)
            {
                var columnName = columnMappings[prop.Name];

                // A property whose column is absent, or whose attribute left ColumnName null, is
                // skipped and keeps its constructed value.
                if (columnNames.Contains(columnName))
                {
                    var sqlvarProp = Expression.Property(sqlvar, prop);
                    var propVal = Expression.MakeIndex(readerParam, readerPropInfo, new[] { Expression.Constant(columnName) });
                    var dbNull = Expression.Constant(DBNull.Value, typeof(DBNull));
                    var dbNullCheck = Expression.NotEqual(propVal, dbNull);

                    // A database null becomes String.Empty rather than null; the cast from object
                    // needs the value to already be of the property's type, or reading that row
                    // throws.
                    if (prop.PropertyType.Name.ToLower().Equals("string"))
                    {
                        var ifThenElse = Expression.IfThenElse(dbNullCheck, Expression.Assign(sqlvarProp, Expression.Convert(propVal, prop.PropertyType)), Expression.Assign(sqlvarProp, Expression.Constant(String.Empty, typeof(string))));
                        bindings.Add(ifThenElse);
                    }
                    else
                    {
                        // For other types a database null leaves the property at whatever the
                        // constructor set.
                        var ifThen = Expression.IfThen(dbNullCheck, Expression.Assign(sqlvarProp, Expression.Convert(propVal, prop.PropertyType)));
                        bindings.Add(ifThen);
                    }
                }
            }

            // The last expression of a block is its value, so the lambda returns the filled
            // object.
            bindings.Add(sqlvar);

            // Create a block expression
            var block = Expression.Block(sqlvar.Type, new[] { sqlvar }, bindings.ToArray());

            // Create a lambda
            var lambda = Expression.Lambda<Func<SqlDataReader, T>>(block, readerParam);

            // Compile the lambda and get a
            //   delegate that can be invoked
            return lambda.Compile();
        }

        /// <summary>
        /// Maps each property name to its column: the first DatabaseProperty attribute's
        /// ColumnName, including inherited ones, or else the property name.
        /// </summary>
        private Dictionary<string, string> GetColumnNames(PropertyInfo[] properties)
        {
            var nameMappings = new Dictionary<string, string>();

            foreach (var prop in properties)
            {
                var columnName = prop.Name;
                var attributes = prop.GetCustomAttributes(typeof(Attributes.DatabaseProperty), true);

                if (attributes.Length > 0) columnName = ((Attributes.DatabaseProperty)attributes[0]).ColumnName;

                nameMappings.Add(prop.Name, columnName);
            }

            return nameMappings;
        }
    }
}
