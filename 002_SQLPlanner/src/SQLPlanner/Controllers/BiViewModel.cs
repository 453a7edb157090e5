/*
 * Carries a dashboard id, a mode string that defaults to "user", and a token string for a view.
 */
namespace SQLPlanner.Controllers;

public class BiViewModel
{
    public int    DashboardId { get; set; }
    public string Mode        { get; set; } = "user";
    public string Token       { get; set; } = "";
}
