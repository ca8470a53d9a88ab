/*
 * Keeps a company → department → rank taxonomy in memory and saves it as indented JSON under the
 * user's application-data folder. Load must run first: it reads the file, sets a malformed one
 * aside, seeds from RankData.Seed when there are no companies, merges in seed additions when the
 * stored seed version is older, and saves only if something changed. Every public method takes the
 * single _lock, and the _NoLock helpers assume the caller already holds it. UI mutations and
 * LearnFrom edit the shared _data in place and rewrite the whole file after each accepted change,
 * while readers get copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RepTracker.Models;

namespace RepTracker.Services
{
    /// <summary>Editable company → department → rank taxonomy, stored in taxonomy.json. Seeded
    /// from RankData.Seed when empty (and topped up whenever the seed version changes); the user
    /// edits/extends it with the + New buttons and the Manage editor.</summary>
    public sealed class TaxonomyStore
    {
        /// <summary>
        /// Stamped into the file, so raising it makes the next Load merge the seed into existing
        /// data. A stored value above this one is also rewritten to it, without merging.
        /// </summary>
        public const int SeedVersion = 1;

        public sealed class TaxDept
        {
            public string Name { get; set; } = "";
            public List<string> Ranks { get; set; } = new List<string>();
        }

        public sealed class TaxCompany
        {
            public string Name { get; set; } = "";
            public List<TaxDept> Departments { get; set; } = new List<TaxDept>();
        }

        private sealed class Data
        {
            public int SeedVersion { get; set; }
            public List<TaxCompany> Companies { get; set; } = new List<TaxCompany>();
        }

        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// All name lookups ignore case, so "crusader" and "Crusader" count as the same company,
        /// department or rank.
        /// </summary>
        private static readonly StringComparer CI = StringComparer.OrdinalIgnoreCase;

        private readonly string _file;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        /// <summary>
        /// Starts empty, so a missing or unreadable file leaves Load with zero companies and it
        /// seeds. Load and ResetToDefaults replace it as a whole.
        /// </summary>
        private Data _data = new Data();

        public TaxonomyStore(Action<string> log = null)
        {
            _log = log;
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay", "RepTracker");
            _file = Path.Combine(dir, "taxonomy.json");
        }

        public void Load()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_file))
                    {
                        Data? d = null;
                        try { d = JsonSerializer.Deserialize<Data>(File.ReadAllText(_file), Opts); }
                        catch (JsonException ex)
                        {
                            // A malformed file is kept as taxonomy.json.bad, so the seed saved
                            // below does not overwrite it.
                            File.Move(_file, _file + ".bad", true);
                            _log?.Invoke("[RepTracker] Malformed taxonomy kept as taxonomy.json.bad: " + ex.Message);
                        }
                        // A null result, from a file holding the JSON literal null or one just
                        // moved aside, keeps the current data, which on a first Load is empty, so
                        // the seeding branch below runs.
                        if (d != null) _data = d;
                    }
                    bool changed = false;
                    // Zero companies covers a missing file, a malformed one, and a user who
                    // deleted every org; each gets the full seed.
                    if (_data.Companies.Count == 0)
                    {
                        SeedAll_NoLock();
                        changed = true;
                    }
                    else if (_data.SeedVersion < SeedVersion)
                    {
                        // The starter data changed — merge it in, leaving the
                        // organizations the user added or renamed untouched.
                        MergeSeed_NoLock();
                        changed = true;
                    }
                    // Seeding and merging do not set the version themselves, so this stamps both
                    // cases.
                    if (_data.SeedVersion != SeedVersion)
                    {
                        _data.SeedVersion = SeedVersion;
                        changed = true;
                    }
                    if (changed) Save_NoLock();
                    _log?.Invoke(
                        $"[RepTracker] Taxonomy loaded: {_data.Companies.Count} orgs.");
                }
                catch (Exception ex) { _log?.Invoke("[RepTracker] Failed to load taxonomy: " + ex.Message); }
            }
        }

        /// <summary>
        /// Rank lists are copied with ToList so later edits to the store never change
        /// RankData.Seed.
        /// </summary>
        private void SeedAll_NoLock()
        {
            _data.Companies = RankData.Seed.Select(c => new TaxCompany
            {
                Name = c.Name,
                Departments = c.Departments.Select(d => new TaxDept
                {
                    Name = d.Name,
                    Ranks = d.Ranks.ToList(),
                }).ToList(),
            }).ToList();
        }

        /// <summary>Adds any orgs/departments/ranks from the bundled Seed that are missing —
        /// building on the current data instead of seeding over it.</summary>
        private void MergeSeed_NoLock()
        {
            // A stored company or department whose name no longer matches its seed name, for
            // example after a rename, counts as missing, so the seed entry is added beside it;
            // seed departments the user removed come back the same way.
            foreach (RankData.SeedCompany sc in RankData.Seed)
            {
                TaxCompany c = _data.Companies.FirstOrDefault(x => CI.Equals(x.Name, sc.Name));
                if (c == null)
                {
                    c = new TaxCompany { Name = sc.Name };
                    _data.Companies.Add(c);
                }
                foreach (RankData.SeedDept sd in sc.Departments)
                {
                    TaxDept d = c.Departments.FirstOrDefault(x => CI.Equals(x.Name, sd.Name));
                    if (d == null)
                    {
                        c.Departments.Add(new TaxDept { Name = sd.Name, Ranks = sd.Ranks.ToList() });
                        continue;
                    }
                    // Missing seed ranks go to the end of the existing ladder, so the user's order
                    // and extra ranks stay; stored [Novice, Veteran] plus seed [Novice, Corporal]
                    // gives [Novice, Veteran, Corporal].
                    foreach (string r in sd.Ranks)
                        if (!d.Ranks.Any(x => CI.Equals(x, r))) d.Ranks.Add(r);
                }
            }
        }

        /// <summary>
        /// Callers must hold _lock. Failures are only logged, so the in-memory change stays in
        /// effect and the file lags behind until the next successful save.
        /// </summary>
        private void Save_NoLock()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonSerializer.Serialize(_data, Opts));
            }
            catch (Exception ex) { _log?.Invoke("[RepTracker] Failed to save taxonomy: " + ex.Message); }
        }

        public List<string> CompanyNames()
        {
            // Returns a new list sorted case-insensitively, while departments and ranks keep their
            // stored order.
            lock (_lock) return _data.Companies.Select(c => c.Name).OrderBy(n => n, CI).ToList();
        }

        public List<string> DepartmentsFor(string company)
        {
            // An unknown, blank or null company yields an empty list rather than null.
            lock (_lock) return FindCompany_NoLock(company)?.Departments.Select(d => d.Name).ToList()
                                ?? new List<string>();
        }

        public List<string> RanksFor(string company, string department)
        {
            lock (_lock)
            {
                // The department name is trimmed before comparing, the same way FindCompany_NoLock
                // treats the company.
                TaxDept d = FindCompany_NoLock(company)?.Departments
                    .FirstOrDefault(x => CI.Equals(x.Name, (department ?? "").Trim()));
                if (d != null && d.Ranks.Count > 0) return d.Ranks.ToList();
            }
            // Department not modeled or has no ranks — fall back to the org's default ladder.
            return RankData.KeywordLadder(company, department).ToList();
        }

        /// <summary>Deep copy of the whole taxonomy (for the Manage editor).</summary>
        public List<TaxCompany> Snapshot()
        {
            // Builds new company, department and rank-list objects so the Manage editor can change
            // them freely; edits reach the store only through the mutation methods.
            lock (_lock)
                return _data.Companies.OrderBy(c => c.Name, CI).Select(c => new TaxCompany
                {
                    Name = c.Name,
                    Departments = c.Departments.Select(d => new TaxDept
                    {
                        Name = d.Name,
                        Ranks = d.Ranks.ToList(),
                    }).ToList(),
                }).ToList();
        }

        private TaxCompany FindCompany_NoLock(string name)
        {
            // The trim and null guard let callers pass raw UI text, and blank names never match.
            string n = (name ?? "").Trim();
            return string.IsNullOrEmpty(n) ? null
                : _data.Companies.FirstOrDefault(c => CI.Equals(c.Name, n));
        }

        /// <summary>Learns any new company/department/rank from real saved entries.</summary>
        public void LearnFrom(IEnumerable<RepEntry> entries)
        {
            // Entries are applied one by one under the lock, and the file is written once at the
            // end, only if some entry added something.
            if (entries == null) return;
            lock (_lock)
            {
                bool dirty = false;
                foreach (RepEntry e in entries)
                {
                    string co = (e.Company ?? "").Trim();
                    string dep = (e.Department ?? "").Trim();
                    string rk = (e.Rank ?? "").Trim();
                    // An entry needs a company to be learned; department and rank are optional.
                    if (co.Length == 0) continue;
                    dirty |= Ensure_NoLock(co, dep, rk);
                }
                if (dirty) Save_NoLock();
            }
        }

        /// <summary>
        /// Adds whichever of company, department and rank is missing, matching case-insensitively
        /// and keeping the first spelling seen, and reports whether anything was added. Inputs must
        /// already be trimmed.
        /// </summary>
        private bool Ensure_NoLock(string company, string dept, string rank)
        {
            bool dirty = false;
            TaxCompany c = _data.Companies.FirstOrDefault(x => CI.Equals(x.Name, company));
            if (c == null)
            {
                c = new TaxCompany { Name = company };
                _data.Companies.Add(c);
                dirty = true;
            }
            // A rank without a department has nowhere to go, so it is dropped while the company is
            // still kept.
            if (dept.Length == 0) return dirty;
            TaxDept d = c.Departments.FirstOrDefault(x => CI.Equals(x.Name, dept));
            if (d == null)
            {
                d = new TaxDept { Name = dept };
                c.Departments.Add(d);
                dirty = true;
            }
            if (rank.Length > 0 && !d.Ranks.Any(x => CI.Equals(x, rank)))
            {
                d.Ranks.Add(rank);
                dirty = true;
            }
            return dirty;
        }

        // ---------- mutations (from the UI) ----------

        public void AddCompany(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            lock (_lock)
            {
                // A case-insensitive duplicate is ignored without saving.
                if (_data.Companies.Any(c => CI.Equals(c.Name, name))) return;
                _data.Companies.Add(new TaxCompany { Name = name });
                Save_NoLock();
            }
        }

        public void RenameCompany(string oldName, string newName)
        {
            newName = (newName ?? "").Trim();
            if (newName.Length == 0) return;
            lock (_lock)
            {
                TaxCompany c = FindCompany_NoLock(oldName);
                // The collision check skips c itself, so a case-only rename such as "crusader" to
                // "Crusader" is allowed, while a name another company holds makes the call do
                // nothing.
                if (c == null || _data.Companies.Any(x => x != c && CI.Equals(x.Name, newName))) return;
                c.Name = newName;
                Save_NoLock();
            }
        }

        public void RemoveCompany(string name)
        {
            lock (_lock)
            {
                TaxCompany c = FindCompany_NoLock(name);
                if (c == null) return;
                _data.Companies.Remove(c);
                Save_NoLock();
            }
        }

        public void AddDepartment(string company, string dept)
        {
            dept = (dept ?? "").Trim();
            if (dept.Length == 0) return;
            lock (_lock)
            {
                TaxCompany c = FindCompany_NoLock(company);
                // Does nothing if the company is unknown or already has a department by that name.
                if (c == null || c.Departments.Any(d => CI.Equals(d.Name, dept))) return;
                c.Departments.Add(new TaxDept { Name = dept });
                Save_NoLock();
            }
        }

        public void RenameDepartment(string company, string oldName, string newName)
        {
            newName = (newName ?? "").Trim();
            if (newName.Length == 0) return;
            lock (_lock)
            {
                TaxCompany c = FindCompany_NoLock(company);
                TaxDept d = c?.Departments.FirstOrDefault(x => CI.Equals(x.Name, oldName));
                // Same rule as RenameCompany: a sibling department's name blocks the rename, but
                // changing only the case of its own name is allowed.
                if (c == null || d == null || c.Departments.Any(x => x != d && CI.Equals(x.Name, newName))) return;
                d.Name = newName;
                Save_NoLock();
            }
        }

        public void RemoveDepartment(string company, string dept)
        {
            lock (_lock)
            {
                TaxCompany c = FindCompany_NoLock(company);
                TaxDept d = c?.Departments.FirstOrDefault(x => CI.Equals(x.Name, dept));
                if (c == null || d == null) return;
                c.Departments.Remove(d);
                Save_NoLock();
            }
        }

        public void SetRanks(string company, string dept, IEnumerable<string> ranks)
        {
            lock (_lock)
            {
                TaxDept d = FindCompany_NoLock(company)?.Departments.FirstOrDefault(x => CI.Equals(x.Name, dept));
                if (d == null) return;
                var list = new List<string>();
                // Keeps the given order after trimming, dropping blanks and case-insensitive
                // repeats with the first spelling kept; [" Novice", "novice", "", "Corporal"]
                // becomes [Novice, Corporal]. A null sequence clears the ranks.
                foreach (string r in ranks ?? Enumerable.Empty<string>())
                {
                    string t = (r ?? "").Trim();
                    if (t.Length > 0 && !list.Any(x => CI.Equals(x, t))) list.Add(t);
                }
                d.Ranks = list;
                Save_NoLock();
            }
        }

        public void ResetToDefaults()
        {
            lock (_lock)
            {
                // Discards every user-added or renamed entry; the version is stamped directly, so
                // the next Load neither merges nor resaves.
                _data = new Data { SeedVersion = SeedVersion };
                SeedAll_NoLock();
                Save_NoLock();
            }
        }
    }
}
