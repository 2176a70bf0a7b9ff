// Stand-in for the CAD system's database API: a named record of a symbol table.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A named record. A name must be valid as SymbolUtilityServices checks it.
    /// </summary>
    public abstract class SymbolTableRecord : DBObject
    {
        private string name = string.Empty;

        public string Name
        {
            get => name;
            set
            {
                if (!SymbolUtilityServices.IsValidName(value))
                {
                    throw new Runtime.Exception("eInvalidInput");
                }
                name = value;
            }
        }

        /// <summary>
        /// Names a record the database itself makes or reads, such as "*Model_Space".
        /// </summary>
        internal void SetNameUnchecked(string value)
        {
            name = value;
        }
    }
}
