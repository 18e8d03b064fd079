/*
 * Pairs a unique name with the name shown for it.
 */
namespace MediaController.Utils
{
    public class NameLookup
    {
        public string UniqueName { get; set; }
        public string DisplayName { get; set; }
    }
}
