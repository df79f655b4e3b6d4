/*
 * Runs the app in memory against a fresh SQLite file and drives it over HTTP like a browser,
 * checking access rules, project and training management, sign-ups and attendance. AppFactory sets
 * the connection string and admin credentials before Program runs, so the seeding step creates the
 * test admin. Each test holds HttpClients whose cookies keep a login, posts forms with the page's
 * antiforgery token, and reads the database through a fresh scope to find generated ids. All tests
 * share one factory and database, so rows persist between them, and names and emails are unique
 * across the suite.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using ProffesionalTrainingManagementApp.Data;
using ProffesionalTrainingManagementApp.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace ProffesionalTrainingManagementApp.Tests
{
    public class AppFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Deleting the file first makes EnsureCreated build a new database, so rows from
            // earlier runs can't break the Single lookups or the registrations.
            File.Delete("tests.db");
            // These settings override the app's own configuration, so Program reads them when it
            // builds.
            builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=tests.db");
            builder.UseSetting("Admin:Email", AppTests.AdminEmail);
            builder.UseSetting("Admin:Password", AppTests.Password);
        }
    }

    public class AppTests : IClassFixture<AppFactory>
    {
        public const string AdminEmail = "admin@tests.local";
        public const string Password = "Tests123!";
        private readonly AppFactory _app;

        public AppTests(AppFactory app)
        {
            _app = app;
        }

        // Posts the fields, with the antiforgery token of the page at url, to action or url.
        private static async Task<string> PostForm(HttpClient client, string url, Dictionary<string, string> fields, string action = null)
        {
            // The GET also sets the antiforgery cookie on this client; the token scraped from the
            // hidden input must match it for ValidateAntiForgeryToken to accept the post.
            var page = await client.GetStringAsync(url);
            fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            // The client follows redirects, so the returned HTML is the final page, such as the
            // project list after Create; any non-2xx final status throws.
            var response = (await client.PostAsync(action ?? url, new FormUrlEncodedContent(fields))).EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // Logs in, or with page "Register" signs up.
        private async Task<HttpClient> LogIn(string email, string page = "Login")
        {
            var client = _app.CreateClient();
            // Login ignores the extra ConfirmPassword field, so one dictionary serves both pages;
            // the tests rely on registration leaving the client signed in.
            await PostForm(client, $"/Identity/Account/{page}", new() { ["Input.Email"] = email, ["Input.Password"] = Password, ["Input.ConfirmPassword"] = Password });
            return client;
        }

        private T Query<T>(Func<ApplicationDbContext, T> query)
        {
            // A new scope gives a new context, so each query sees rows the app committed and not a
            // stale tracked copy; the scope is disposed on return.
            using var scope = _app.Services.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
        }

        private async Task<Training> CreateTraining(HttpClient admin, string name, string date = "2099-01-01")
        {
            // A GUID name makes the project unique, so Single finds exactly this one even in the
            // shared database.
            var project = Guid.NewGuid().ToString();
            await PostForm(admin, "/Project/Create", new() { ["Name"] = project });
            var projectId = Query(db => db.Projects.Single(p => p.Name == project).Id);
            await PostForm(admin, "/Training/Create", new() { ["Name"] = name, ["Date"] = date, ["ProjectId"] = $"{projectId}" });
            // Single throws if two trainings share the name, so every caller passes a name unique
            // across the suite.
            return Query(db => db.Trainings.Single(t => t.Name == name));
        }

        [Fact]
        public async Task AnonymousIsSentToLogin_UsersLogIn_PlainUserIsRefusedTrainerPages()
        {
            var anonymous = await _app.CreateClient().GetAsync("/Training");
            // RequestMessage is the last request after redirects, so its path shows where the
            // challenge sent the client.
            Assert.Equal("/Identity/Account/Login", anonymous.RequestMessage.RequestUri.AbsolutePath);

            var user = await LogIn("new@tests.local", "Register");
            foreach (var url in new[] { "/Training/Create", "/Project" })
            {
                Assert.Equal("/Identity/Account/AccessDenied", (await user.GetAsync(url)).RequestMessage.RequestUri.AbsolutePath);
            }

            // Logging in again as the user just registered shows the credentials were stored; the
            // list page shows the signed-in email.
            Assert.Contains("new@tests.local", await (await LogIn("new@tests.local")).GetStringAsync("/Training"));
        }

        [Fact]
        public async Task AdminManagesProjectsAndTrainings()
        {
            var admin = await LogIn(AdminEmail);
            // An empty Name fails [Required], so the form comes back with the message instead of a
            // redirect.
            Assert.Contains("The Name field is required.", await PostForm(admin, "/Project/Create", new() { ["Name"] = "" }));
            Assert.Contains("The Name field is required.", await PostForm(admin, "/Training/Create", new() { ["Name"] = "" }));
            var edited = await CreateTraining(admin, "Old training");
            var deleted = await CreateTraining(admin, "Deleted training");
            // Only Name is posted; the id comes from the route.
            Assert.Contains("New project", await PostForm(admin, $"/Project/Edit/{edited.ProjectId}", new() { ["Name"] = "New project" }));

            await PostForm(admin, $"/Training/Edit/{edited.Id}", new() { ["Name"] = "Edited training", ["Date"] = "2099-01-01", ["ProjectId"] = $"{edited.ProjectId}" });
            // Delete ends on the training list, whose HTML is used to check both the edit and the
            // removal.
            var trainings = await PostForm(admin, $"/Training/Delete/{deleted.Id}", new());
            Assert.Contains("Edited training", trainings);
            Assert.DoesNotContain("Old training", trainings);
            Assert.DoesNotContain("Deleted training", trainings);
        }

        [Fact]
        public async Task UserSignsUpAndOff()
        {
            var admin = await LogIn(AdminEmail);
            var future = await CreateTraining(admin, "Future training");
            var past = await CreateTraining(admin, "Past training", "2020-01-01");
            var user = await LogIn("signer@tests.local", "Register");

            // A plain GET to Signup must fail, because sign-up only accepts a post.
            Assert.False((await user.GetAsync($"/Training/Signup/{future.Id}")).IsSuccessStatusCode);
            await PostForm(user, "/Training", new(), $"/Training/Signup/{future.Id}");
            // Signing up a second time for the same training must still succeed.
            await PostForm(user, "/Training", new(), $"/Training/Signup/{future.Id}");
            // returnUrl sends the redirect to the user's own list, which must include the past
            // training as well.
            var mine = await PostForm(user, "/Training", new(), $"/Training/Signup/{past.Id}?returnUrl=/Training/MyTrainings");
            Assert.Contains("Successfully signed up", mine);
            Assert.Contains("Future training", mine);
            Assert.Contains("Past training", mine);

            var upcoming = await user.GetStringAsync("/Training/UpcomingTrainings");
            Assert.Contains("Future training", upcoming);
            Assert.DoesNotContain("Past training", upcoming);

            mine = await PostForm(user, "/Training", new(), $"/Training/SignOff/{future.Id}?returnUrl=/Training/MyTrainings");
            Assert.Contains("Successfully signed off", mine);
            Assert.DoesNotContain("Future training", mine);
        }

        [Fact]
        public async Task AdminMarksAttendance()
        {
            var admin = await LogIn(AdminEmail);
            var training = await CreateTraining(admin, "Attended training");
            foreach (var email in new[] { "one@tests.local", "two@tests.local" })
            {
                await PostForm(await LogIn(email, "Register"), "/Training", new(), $"/Training/Signup/{training.Id}");
            }

            // Keys are built as AppUserId-TrainingId, the format the attendance form uses in its
            // field names.
            var keys = Query(db => db.UserTrainings.Where(ut => ut.TrainingId == training.Id).Select(ut => ut.AppUserId + "-" + ut.TrainingId).ToList());
            // Only the first key has an IsAttended entry, just as a browser posts nothing for an
            // unchecked box, so the second user should end up unchecked.
            var page = await PostForm(admin, $"/Project/Details/{training.ProjectId}", new()
            {
                ["projectId"] = $"{training.ProjectId}",
                ["UserTrainingKeys[0]"] = keys[0],
                ["UserTrainingKeys[1]"] = keys[1],
                [$"IsAttended[{keys[0]}]"] = "true"
            }, "/Training/SetAttendance");
            // The checks read the rendered checkbox markup on the project details page the post
            // leads to.
            Assert.Contains($"IsAttended[{keys[0]}]\" value=\"true\" checked", page);
            Assert.DoesNotContain($"IsAttended[{keys[1]}]\" value=\"true\" checked", page);
        }
    }
}
