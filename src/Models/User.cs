/*
 * Current user read by GetCurrentUser; App.User keeps it, and its Id becomes each new counting's
 * UserId.
 */
using System.Collections.Generic;

namespace AlveNex.Models
{
    public class User
    {
        public int Id { get; set; }
        public int ResellerId { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public List<Module> Modules { get; set; }
        public string Username { get; set; }
    }
}
