/*
 * Marks a property with the column name the list builder reads from the reader instead of the
 * property's own name.
 */
namespace GenericPopulator.Attributes
{
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class DatabaseProperty : System.Attribute
    {
        private string _columnName;

        public string ColumnName
        {
            get
            {
                return _columnName;
            }

            set
            {
                _columnName = value;
            }
        }
    }
}
