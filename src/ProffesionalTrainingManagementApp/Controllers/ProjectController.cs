/*
 * Serves list, create, edit and detail pages for projects to trainers and admins, reading and
 * writing through the injected database context. Each POST saves only when model binding passed
 * validation, and otherwise shows the form again with the posted values. The GET actions for one
 * project answer 404 when no row has that id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ProffesionalTrainingManagementApp.Data;
using ProffesionalTrainingManagementApp.Models;
using System.Threading.Tasks;

namespace ProffesionalTrainingManagementApp.Controllers
{
    /// <summary>
    /// Roles is a comma-separated list, so either role opens every action here; other signed-in
    /// users are sent to the access-denied page, as the tests check.
    /// </summary>
    [Authorize(Roles = "Trainer, Admin")]
    public class ProjectController : Controller
    {
        private readonly ApplicationDbContext _db;

        public ProjectController(ApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<IActionResult> Index()
        {
            return View(await _db.Projects.ToListAsync());
        }

        public IActionResult Create()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(Project project)
        {
            if (ModelState.IsValid)
            {
                _db.Projects.Add(project);
                await _db.SaveChangesAsync();
                return RedirectToAction(nameof(Index));
            }

            return View(project);
        }

        public async Task<IActionResult> Edit(int id)
        {
            // FindAsync looks up by primary key and checks entities this context already tracks
            // before it queries.
            var project = await _db.Projects.FindAsync(id);
            if (project == null)
            {
                return NotFound();
            }

            return View(project);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(Project project)
        {
            if (ModelState.IsValid)
            {
                // Update attaches the bound object whole and marks all its properties modified, so
                // the row with project.Id is overwritten with the posted values.
                _db.Projects.Update(project);
                await _db.SaveChangesAsync();
                return RedirectToAction(nameof(Index));
            }

            return View(project);
        }

        public async Task<IActionResult> Details(int id)
        {
            // Loads the trainings, their sign-up rows and each sign-up's user in one query, so the
            // view can list who joined and who attended without further loads.
            var project = await _db.Projects
                                   .Include(p => p.Trainings)
                                   .ThenInclude(t => t.UserTrainings)
                                   .ThenInclude(ut => ut.AppUser)
                                   .SingleOrDefaultAsync(p => p.Id == id);
            if (project == null)
            {
                return NotFound();
            }

            return View(project);
        }
    }
}
