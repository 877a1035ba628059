/*
 * Prepares the database and starts the servers: it sets the QuestPDF licence tier, creates the
 * schema if it is missing, seeds one admin from two environment variables when the users table is
 * empty, then starts the WebSocket server, the HTTP server and the audit-log rotation, and blocks
 * for good.
 */
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.Services;
using QuestPDF.Infrastructure;

namespace FENREVIA.Framework.Backend.Example;

/// <summary>
/// Starts the framework's servers on the database that the DATABASE_* variables name.
/// </summary>
public static class Program
{
    public static void Main()
    {
        // QuestPDF asks its caller to declare the licence tier that applies to it.
        QuestPDF.Settings.License = LicenseType.Evaluation;

        using (var database = new BaseDatabase())
        {
            database.Database.EnsureCreated();
            // Seeding runs only on an empty users table, so once any user exists the admin
            // variables are ignored.
            if (!database.Users.Any())
            {
                var username = Environment.Get("EXAMPLE_ADMIN_USERNAME");
                var password = Environment.Get("EXAMPLE_ADMIN_PASSWORD");
                // A missing or blank variable only prints a hint; startup goes on without any
                // user.
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                {
                    Console.WriteLine("No user exists: set EXAMPLE_ADMIN_USERNAME and EXAMPLE_ADMIN_PASSWORD to create an admin.");
                }
                else
                {
                    database.Users.Add(new User
                    {
                        Username = username,
                        Name = username,
                        Password = AuthService.EncryptPassword(password),
                        IsAdmin = true
                    });
                    database.SaveChanges();
                    Console.WriteLine($"Admin user \"{username}\" created.");
                }
            }
        }

        new WebSocketServer<BaseDatabase>().Start();
        new HttpServer<BaseDatabase>().Start();
        using var rotation = new AuditLogRotationService(() => new BaseDatabase());
        rotation.Start();

        // Keeps Main from returning, so the using declaration never disposes the rotation service.
        Thread.Sleep(Timeout.Infinite);
    }
}
