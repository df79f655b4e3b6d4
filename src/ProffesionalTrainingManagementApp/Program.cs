/*
 * Sets up the web app with SQLite-backed Identity, roles and MVC. Before serving, it creates the
 * database if it is absent and seeds the Admin role and an admin account from configuration.
 * Requests without a controller go to the Training list.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ProffesionalTrainingManagementApp.Data;
using ProffesionalTrainingManagementApp.Models;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddDefaultIdentity<AppUser>()
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<ApplicationDbContext>();
builder.Services.AddControllersWithViews();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema from the model only when the database does not exist yet; an
    // existing database is left as it is.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
    var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    if (!await roleManager.RoleExistsAsync("Admin"))
    {
        await roleManager.CreateAsync(new IdentityRole("Admin"));
    }

    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
    var email = app.Configuration["Admin:Email"];
    // The admin is created only on the first start; later starts find the email and change
    // nothing.
    if (await userManager.FindByEmailAsync(email) == null)
    {
        var admin = new AppUser { UserName = email, Email = email };
        await userManager.CreateAsync(admin, app.Configuration["Admin:Password"]);
        await userManager.AddToRoleAsync(admin, "Admin");
    }
}

app.MapStaticAssets();
// Authentication must run before authorization so that the role checks see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Training}/{action=Index}/{id?}");
// Maps the Razor Pages, which include the Identity UI under /Identity/Account used by the tests.
app.MapRazorPages();

app.Run();
