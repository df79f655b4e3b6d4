/*
 * Identity user type for the app, adding nothing to IdentityUser.
 */
using Microsoft.AspNetCore.Identity;

namespace ProffesionalTrainingManagementApp.Models
{
    public class AppUser : IdentityUser
    {
    }
}
