namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A view query of the product that a view can use.</summary>
    public class AvailableViewQueryItem
    {
        public AvailableViewQueryItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>The query's action id.</summary>
        public int Id { get; private set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
