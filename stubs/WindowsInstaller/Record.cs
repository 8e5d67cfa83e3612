// Stand-in for Windows Installer's Record (WiX DTF, Microsoft.Deployment.WindowsInstaller).
namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// A record of numbered fields, 1 to FieldCount (field 0 is the format field).
    /// </summary>
    public class Record
    {
        private readonly object[] fields;

        /// <summary>
        /// Makes a record with the given number of fields.
        /// </summary>
        public Record(int fieldCount)
        {
            this.fields = new object[fieldCount + 1];
        }

        /// <summary>
        /// Number of fields.
        /// </summary>
        public int FieldCount
        {
            get { return this.fields.Length - 1; }
        }

        /// <summary>
        /// The value of a field.
        /// </summary>
        public object this[int field]
        {
            get { return this.fields[field]; }
            set { this.fields[field] = value; }
        }
    }
}
