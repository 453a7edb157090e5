// The compiled Audit Archive view imports SQLPlanner.Security but uses no type from it; this
// declaration is what makes the namespace exist.
namespace SQLPlanner.Security;
