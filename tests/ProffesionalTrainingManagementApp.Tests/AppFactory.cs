using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using ProffesionalTrainingManagementApp.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ProffesionalTrainingManagementApp.Tests
{
    // The app on a SQLite file of the tests' own, and a client that logs in and posts forms as a browser does.
    public class AppFactory : WebApplicationFactory<Program>
    {
        public const string AdminEmail = "admin@tests.local";
        public const string Password = "Tests123!";

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            File.Delete("tests.db");
            builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=tests.db");
            builder.UseSetting("Admin:Email", AdminEmail);
            builder.UseSetting("Admin:Password", Password);
        }

        public T Query<T>(Func<ApplicationDbContext, T> query)
        {
            using var scope = Services.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
        }

        public async Task<HttpClient> LogIn(string email)
        {
            var client = CreateClient();
            await client.PostForm("/Identity/Account/Login", new() { ["Input.Email"] = email, ["Input.Password"] = Password });
            return client;
        }

        public async Task<(HttpClient, string)> Register()
        {
            var client = CreateClient();
            var email = $"{Guid.NewGuid():N}@tests.local";
            await client.PostForm("/Identity/Account/Register", new() { ["Input.Email"] = email, ["Input.Password"] = Password, ["Input.ConfirmPassword"] = Password });
            return (client, email);
        }
    }

    public static class FormPosting
    {
        // Reads the antiforgery token from the page at url, then posts the fields to action, or back to url.
        public static async Task<string> PostForm(this HttpClient client, string url, Dictionary<string, string> fields, string action = null)
        {
            var page = await client.GetStringAsync(url);
            fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var response = await client.PostAsync(action ?? url, new FormUrlEncodedContent(fields));
            return await response.Content.ReadAsStringAsync();
        }
    }
}
