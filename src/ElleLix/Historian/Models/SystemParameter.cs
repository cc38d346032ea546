namespace ElleLix.Historian.Models
{
    /// <summary>
    /// A system parameter of the historian, by name.
    /// </summary>
    public class SystemParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
