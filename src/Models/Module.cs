/*
 * Entry of User.Modules, as the confirm endpoint sends it.
 */
namespace AlveNex.Models
{
    public class Module
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
