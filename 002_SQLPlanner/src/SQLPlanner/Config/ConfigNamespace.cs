// TrialLicenseService imports SQLPlanner.Config but uses no type from it (its settings come
// from IConfiguration); this declaration is what makes the namespace exist.
namespace SQLPlanner.Config;
