namespace Zalrafen.Kernel
{
    /// <summary>
    /// A value selection item that is a plain name and value pair (no bindings, expressions or exposings).
    /// </summary>
    public class SimpleValueSelectionItem : IValueSelectionItem
    {
        private readonly string name;
        private readonly object value;

        public SimpleValueSelectionItem(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        public bool Get(JsonSerializerContext context, out string name, out object value)
        {
            name = this.name;
            value = this.value;
            return true;
        }
    }
}
