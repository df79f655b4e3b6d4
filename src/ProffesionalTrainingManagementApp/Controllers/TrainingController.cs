/*
 * Handles the training pages: listing all, upcoming or the current user's own trainings, creating,
 * editing and deleting trainings, signing users on and off, and recording attendance. Every action
 * reads and writes through the shared ApplicationDbContext, and the current user is taken from
 * UserManager or the NameIdentifier claim. The list actions build a TrainingViewModel whose
 * IsSignedUp dictionary maps each shown training id to whether the current user has a UserTraining
 * row for it. Create, edit and delete forms get their project drop-down from ViewBag.Projects,
 * which each such action fills before returning a view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using ProffesionalTrainingManagementApp.Data;
using ProffesionalTrainingManagementApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ProffesionalTrainingManagementApp.Controllers
{
    /// <summary>
    /// The class-level attribute requires a signed-in user for every action, and the role
    /// attributes below further limit changes to trainings and attendance to Trainer or Admin.
    /// </summary>
    [Authorize]
    public class TrainingController : Controller
    {
        private readonly ApplicationDbContext _db;
        private readonly UserManager<AppUser> _userManager;

        public TrainingController(ApplicationDbContext db, UserManager<AppUser> userManager)
        {
            _db = db;
            _userManager = userManager;
        }

        // GET: Trainings

        public async Task<IActionResult> Index()
        {
            // Index reads user.Id with no null check, so it depends on the class-level
            // authorization having already rejected anonymous requests.
            var user = await _userManager.GetUserAsync(User);
            // This query runs synchronously and yields the ids of every training the user has
            // joined, used below only for membership tests.
            var signedUpTrainings = _db.UserTrainings
                                .Where(ut => ut.AppUserId == user.Id)
                                .Select(ut => ut.TrainingId)
                                .ToList();
            var trainings = await _db.Trainings
                                          .Include(t => t.Project)
                                          .ToListAsync();

            // Every listed training gets an entry, true or false, so the view can index IsSignedUp
            // by any shown training id without a missing key; for example, if the user joined 3 of
            // 5 trainings, the result is three true and two false entries.
            var isSignedUpDictionary = new Dictionary<int, bool>();
            foreach (var training in trainings)
            {
                isSignedUpDictionary[training.Id] = signedUpTrainings.Contains(training.Id);
            }

            var viewModel = new TrainingViewModel
            {
                Trainings = trainings,
                IsSignedUp = isSignedUpDictionary
            };

            return View(viewModel);
        }

        // GET: Trainings/Create
        [Authorize(Roles = "Trainer, Admin")]
        [HttpGet]
        public IActionResult Create()
        {
            // Each project becomes an option whose value is its id as text, which model binding
            // turns back into Training.ProjectId on post.
            ViewBag.Projects = _db.Projects.Select(p => new SelectListItem
            {
                Value = p.Id.ToString(),
                Text = p.Name
            }).ToList();

            return View();
        }


        // POST: Trainings/Create
        [Authorize(Roles = "Trainer, Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(Training training)
        {
            // On success the browser is redirected to Index, so a refresh does not resubmit the
            // form.
            if (ModelState.IsValid)
            {
                _db.Trainings.Add(training);
                await _db.SaveChangesAsync();
                return RedirectToAction(nameof(Index));
            }

            // Populate the ViewBag with project data if the model state is invalid and we need to return to the view
            ViewBag.Projects = _db.Projects.Select(p => new SelectListItem
            {
                Value = p.Id.ToString(),
                Text = p.Name
            }).ToList();


            return View(training);
        }




        // GET: Trainings/Edit/5
        [Authorize(Roles = "Trainer, Admin")]
        public async Task<IActionResult> Edit(int? id)
        {
            // The drop-down is filled before the id checks, so even requests that end in NotFound
            // run this query.
            ViewBag.Projects = _db.Projects.Select(p => new SelectListItem
            {
                Value = p.Id.ToString(),
                Text = p.Name
            }).ToList();

            // Both a missing id and 0 count as not found, since a stored training is not expected
            // to have id 0.
            if (id == null || id == 0)
            {
                return NotFound();
            }

            var training = await _db.Trainings.FindAsync(id);
            if (training == null)
            {
                return NotFound();
            }

            return View(training);
        }

        // POST: Trainings/Edit/5
        [Authorize(Roles = "Trainer, Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(Training training)
        {
            if (ModelState.IsValid)
            {
                // Update marks every column of the posted entity as modified, so any field the
                // form does not post is saved with its bound default value.
                _db.Trainings.Update(training);
                await _db.SaveChangesAsync();
                return RedirectToAction(nameof(Index));
            }


            // Populate the ViewBag with project data if the model state is invalid and we need to return to the view
            ViewBag.Projects = _db.Projects.Select(p => new SelectListItem
            {
                Value = p.Id.ToString(),
                Text = p.Name
            }).ToList();

            return View(training);
        }

        // GET: Trainings/Delete/5
        [Authorize(Roles = "Trainer, Admin")]
        public async Task<IActionResult> Delete(int? id)
        {
            // The delete confirmation page gets the same project list as the edit page, letting it
            // display the training's project name.
            ViewBag.Projects = _db.Projects.Select(p => new SelectListItem
            {
                Value = p.Id.ToString(),
                Text = p.Name
            }).ToList();

            // The same missing-or-zero rule as Edit applies before the lookup.
            if (id == null || id == 0)
            {
                return NotFound();
            }

            var training = await _db.Trainings.FindAsync(id);
            if (training == null)
            {
                return NotFound();
            }

            return View(training);
        }

        // POST: Trainings/Delete/5
        [Authorize(Roles = "Trainer, Admin")]
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeletePOST(int? id)
        {
            // ActionName maps this method to the Delete route, so the GET and POST share a URL
            // despite different C# names.
            var training = await _db.Trainings.FindAsync(id);
            if (training == null)
            {
                return NotFound();
            }


            ViewBag.Projects = _db.Projects.Select(p => new SelectListItem
            {
                Value = p.Id.ToString(),
                Text = p.Name
            }).ToList();

            _db.Trainings.Remove(training);
            await _db.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }

        // Trainings/Signup
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Signup(int id, string returnUrl)
        {
            // The training is checked first, so an unknown id gives NotFound before the user is
            // even looked up.
            var training = await _db.Trainings.FindAsync(id);
            if (training == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                // Challenge sends an unauthenticated caller to sign in rather than reporting the
                // training as missing.
                return Challenge();
            }

            var userTraining = new UserTraining
            {
                AppUserId = user.Id,
                TrainingId = id
            };

            // FindAsync takes the key values as AppUserId then TrainingId, matching the composite
            // key of UserTraining; if a row already exists nothing is added, so signing up twice
            // is harmless.
            if (await _db.UserTrainings.FindAsync(user.Id, id) == null)
            {
                _db.UserTrainings.Add(userTraining);
            }
            await _db.SaveChangesAsync();
            // The success message is set whether the row was new or already existed.
            TempData["Message"] = "Successfully signed up for the training!";

            // Only a local URL is followed, so returnUrl cannot send the browser to another site;
            // anything else falls back to Index.
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }

            return RedirectToAction(nameof(Index));
        }



        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SignOff(int id, string returnUrl)
        {
            // Loading the training with its UserTrainings lets the user's row be found in memory
            // instead of by a separate query.
            var training = await _db.Trainings
                                         .Include(t => t.UserTrainings)
                                         .ThenInclude(ut => ut.AppUser)
                                         .SingleOrDefaultAsync(t => t.Id == id);

            if (training == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                // Unlike Signup, a missing user here gives NotFound rather than a sign-in
                // challenge.
                return NotFound();
            }
            if (training.UserTrainings != null)
            {
                // Find the user training relationship
                var userTraining = training.UserTrainings.FirstOrDefault(ut => ut.AppUserId == user.Id);

                // If the user was never signed up nothing is removed, yet the same success message
                // and redirect follow.
                if (userTraining != null)
                {
                    // Remove the user training relationship
                    _db.UserTrainings.Remove(userTraining);
                    await _db.SaveChangesAsync();
                }
            }


            TempData["Message"] = "Successfully signed off from the training!";

            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }


            return RedirectToAction(nameof(Index));
        }

        public async Task<IActionResult> MyTrainings()
        {
            // The user id comes straight from the NameIdentifier claim, which avoids loading the
            // AppUser entity.
            var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);

            var userTrainings = await _db.UserTrainings
                                         .Include(ut => ut.Training)
                                         .ThenInclude(t => t.Project)
                                         .Where(ut => ut.AppUserId == userId)
                                         .Select(ut => ut.Training)
                                         .ToListAsync();

            // Every training listed here is one the user joined, so all entries are true;
            // ToDictionary throws on a repeated id, so this depends on one UserTraining row per
            // user and training.
            var isSignedUp = userTrainings.ToDictionary(training => training.Id, training => true);

            var model = new TrainingViewModel
            {
                Trainings = userTrainings,
                IsSignedUp = isSignedUp
            };

            return View(model);
        }

        public async Task<IActionResult> UpcomingTrainings()
        {
            var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);

            // Load all upcoming trainings
            var upcomingTrainings = await _db.Trainings
                                             .Include(t => t.Project)
                                             .Where(t => t.Date >= DateTime.Now)
                                             .ToListAsync();

            // Load IDs of trainings the user is signed up for
            var signedUpTrainings = await _db.UserTrainings
                                             .Where(ut => ut.AppUserId == userId)
                                             .Select(ut => ut.TrainingId)
                                             .ToListAsync();

            // Create a dictionary to indicate whether the user is signed up for each training
            var isSignedUp = new Dictionary<int, bool>();
            // As in Index, each upcoming training gets an explicit true or false entry.
            foreach (var training in upcomingTrainings)
            {
                isSignedUp[training.Id] = signedUpTrainings.Contains(training.Id);
            }

            var model = new TrainingViewModel
            {
                Trainings = upcomingTrainings,
                IsSignedUp = isSignedUp
            };

            return View(model);
        }

        [Authorize(Roles = "Trainer, Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SetAttendance(int projectId, ICollection<string> UserTrainingKeys, IDictionary<string, bool> IsAttended)
        {
            // Every attendance row of every training in the project is loaded, including rows the
            // form did not post.
            var userTrainings = _db.UserTrainings
                                   .Where(ut => ut.Training.ProjectId == projectId)
                                   .ToList();

            foreach (var userTraining in userTrainings)
            {
                // Keys combine user id and training id with a hyphen, so user "abc" in training 7
                // yields "abc-7", and this must match the format the form posts.
                string key = $"{userTraining.AppUserId}-{userTraining.TrainingId}";
                if (UserTrainingKeys.Contains(key))
                {
                    // A listed row counts as attended only if IsAttended holds true under its key;
                    // a key that is missing or false gives false.
                    userTraining.IsAttended = IsAttended.ContainsKey(key) && IsAttended[key];
                }
                else
                {
                    // Any project row whose key was not posted is reset to not attended.
                    userTraining.IsAttended = false;
                }
            }

            _db.UserTrainings.UpdateRange(userTrainings);
            await _db.SaveChangesAsync();

            // The caller goes back to the project's details page rather than to a training page.
            return RedirectToAction("Details", "Project", new { id = projectId });
        }






    }
}
