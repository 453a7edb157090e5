/*
 * Serves a customer list page and JSON endpoints over the Customer_Info_Holding_Server table,
 * along with form actions that create, update and delete rows. Each database call opens its own
 * SqlConnection from the configured connection string and disposes it through await using. The
 * only state kept between calls is that string and the logger. Form posts report their outcome
 * through two TempData keys and then redirect to Index. The JSON actions return a success flag
 * with either data or the exception message. LoadCustomersAsync fills both the Index view and the
 * page that is re-rendered when Create's validation fails.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Authorize at class level requires an authenticated user for every action, including the
    /// read-only GET endpoints; the writing actions also carry AdminOnly.
    /// </summary>
    [Authorize]
    public class CustomerController : Controller
    {
        /// <summary>
        /// Only the connection string is stored. Each action builds and disposes its own
        /// connection, so no open connection outlives a call.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<CustomerController> _logger;

        public CustomerController(IConfiguration configuration, ILogger<CustomerController> logger)
        {
            // If the connection string is missing, construction fails with
            // InvalidOperationException, so no action ever runs without it.
            _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        // ?? GET: /Customer ??????????????????????????????????????????????????
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            var model = new CustomerViewModel();
            // If loading fails, the page still renders, with the error text and StatusIsError set
            // on the model instead of an error page.
            try
            {
                model.Customers = await LoadCustomersAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load customers.");
                model.StatusMessage = "Error loading customer records: " + ex.Message;
                model.StatusIsError = true;
            }
            return View(model);
        }

        // ?? POST: /Customer/Create ??????????????????????????????????????????
        [HttpPost]
        [ValidateAntiForgeryToken]
        [SQLPlanner.Helpers.AdminOnly]
        public async Task<IActionResult> Create(
            string name,
            string city,
            string country)
        {
            var model = new CustomerViewModel();

            // A blank name re-renders Index directly instead of redirecting. The message therefore
            // travels in the model rather than in TempData, and the list is reloaded so the page
            // is complete.
            if (string.IsNullOrWhiteSpace(name))
            {
                model.StatusMessage = "Customer Name is required.";
                model.StatusIsError = true;
                model.Customers = await LoadCustomersAsync();
                return View("Index", model);
            }

            try
            {
                await using var conn = new SqlConnection(_connectionString);
                // The server fills Cust_ID with NEWID() and CreateDate with GETDATE(), so only
                // name, city and country are sent as parameters.
                await using var cmd = new SqlCommand(
                    @"INSERT INTO Customer_Info_Holding_Server
                        (Cust_ID, Cust_Name, City, Country, CreateDate)
                      VALUES
                        (NEWID(), @Cust_Name, @City, @Country, GETDATE())", conn);

                cmd.Parameters.AddWithValue("@Cust_Name", name.Trim());
                // A null city is stored as NULL, but whitespace only trims to an empty string: a
                // city of "  " is saved as "" rather than NULL. Country follows the same rule.
                cmd.Parameters.AddWithValue("@City",    city?.Trim()    ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Country", country?.Trim() ?? (object)DBNull.Value);

                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();

                // TempData lasts across the redirect below, which carries the outcome and its
                // error flag to the next Index request.
                TempData["CustomerStatusMessage"] = "Customer added successfully.";
                TempData["CustomerStatusIsError"]  = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to insert customer.");
                TempData["CustomerStatusMessage"] = "Error adding customer: " + ex.Message;
                TempData["CustomerStatusIsError"]  = true;
            }

            return RedirectToAction("Index");
        }

        // ?? POST: /Customer/Update ??????????????????????????????????????????
        [HttpPost]
        [ValidateAntiForgeryToken]
        [SQLPlanner.Helpers.AdminOnly]
        public async Task<IActionResult> Update(
            Guid custId,
            string name,
            string city,
            string country)
        {
            // A blank name stops here with an error message and a redirect, before any connection
            // is opened.
            if (string.IsNullOrWhiteSpace(name))
            {
                TempData["CustomerStatusMessage"] = "Customer Name is required.";
                TempData["CustomerStatusIsError"]  = true;
                return RedirectToAction("Index");
            }

            try
            {
                await using var conn = new SqlConnection(_connectionString);
                await using var cmd = new SqlCommand(
                    @"UPDATE Customer_Info_Holding_Server
                      SET Cust_Name = @Cust_Name,
                          City      = @City,
                          Country   = @Country
                      WHERE Cust_ID = @Cust_ID", conn);

                cmd.Parameters.AddWithValue("@Cust_ID",   custId);
                cmd.Parameters.AddWithValue("@Cust_Name", name.Trim());
                cmd.Parameters.AddWithValue("@City",      city?.Trim()    ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Country",   country?.Trim() ?? (object)DBNull.Value);

                await conn.OpenAsync();
                // The affected-row count is not used, so a custId that matches no row still ends
                // with the success message.
                await cmd.ExecuteNonQueryAsync();

                TempData["CustomerStatusMessage"] = "Customer updated successfully.";
                TempData["CustomerStatusIsError"]  = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update customer.");
                TempData["CustomerStatusMessage"] = "Error updating customer: " + ex.Message;
                TempData["CustomerStatusIsError"]  = true;
            }

            return RedirectToAction("Index");
        }

        // ?? POST: /Customer/Delete ??????????????????????????????????????????
        [HttpPost]
        [ValidateAntiForgeryToken]
        [SQLPlanner.Helpers.AdminOnly]
        public async Task<IActionResult> Delete(Guid custId)
        {
            try
            {
                await using var conn = new SqlConnection(_connectionString);
                await using var cmd = new SqlCommand(
                    "DELETE FROM Customer_Info_Holding_Server WHERE Cust_ID = @Cust_ID", conn);
                cmd.Parameters.AddWithValue("@Cust_ID", custId);

                await conn.OpenAsync();
                // As in Update, the row count is ignored, so deleting an id that no longer exists
                // still reports success.
                await cmd.ExecuteNonQueryAsync();

                TempData["CustomerStatusMessage"] = "Customer deleted successfully.";
                TempData["CustomerStatusIsError"]  = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete customer.");
                TempData["CustomerStatusMessage"] = "Error deleting customer: " + ex.Message;
                TempData["CustomerStatusIsError"]  = true;
            }

            return RedirectToAction("Index");
        }

        // ?? GET /Customer/GetListJson ???????????????????????????????????????
        [HttpGet]
        public async Task<IActionResult> GetListJson()
        {
            try
            {
                await using var conn = new SqlConnection(_connectionString);
                // The list is read from a view whose name column is CustName, not the table's
                // Cust_Name, and is sorted alphabetically by it.
                await using var cmd = new SqlCommand(
                    "SELECT Cust_ID, CustName FROM [vw_get_cust_details] WITH (NOLOCK) ORDER BY CustName", conn);
                await conn.OpenAsync();
                await using var reader = await cmd.ExecuteReaderAsync();
                var list = new System.Collections.Generic.List<object>();
                while (await reader.ReadAsync())
                {
                    // Each entry becomes an object with string id and name fields. The GUID is
                    // rendered in its default text form.
                    list.Add(new
                    {
                        id   = reader["Cust_ID"]?.ToString() ?? "",
                        name = reader["CustName"]?.ToString() ?? ""
                    });
                }
                // Errors also come back as normal JSON with success false, so callers must check
                // the flag instead of relying on the status code.
                return Json(new { success = true, customers = list });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetListJson failed.");
                return Json(new { success = false, message = ex.Message });
            }
        }

        // ?? POST /Customer/QuickCreateJson ??????????????????????????????????

        [HttpPost]
        [ValidateAntiForgeryToken]
        [SQLPlanner.Helpers.AdminOnly]
        public async Task<IActionResult> QuickCreateJson([FromBody] QuickCustomerDto? dto)
        {
            // dto is null when the body is missing or cannot be bound. That case, or a blank name,
            // returns success false with no write.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Name))
                return Json(new { success = false, message = "Customer name is required." });

            try
            {
                // The id is created here rather than with NEWID() so it can be returned to the
                // caller without reading the row back.
                var newId = Guid.NewGuid();
                await using var conn = new SqlConnection(_connectionString);
                await using var cmd = new SqlCommand(
                    @"INSERT INTO Customer_Info_Holding_Server
                        (Cust_ID, Cust_Name, City, Country, CreateDate)
                      VALUES
                        (@Cust_ID, @Cust_Name, @City, @Country, GETDATE())", conn);
                cmd.Parameters.AddWithValue("@Cust_ID",   newId);
                cmd.Parameters.AddWithValue("@Cust_Name", dto.Name.Trim());
                cmd.Parameters.AddWithValue("@City",    dto.City?.Trim()    ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Country", dto.Country?.Trim() ?? (object)DBNull.Value);
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
                // Build a display label: "Name" or "Name | City | Country"
                var parts = new System.Collections.Generic.List<string> { dto.Name.Trim() };
                // For example, Name " Acme ", City "Paris" and Country "  " give the label "Acme |
                // Paris". The blank country is left out of the label even though it is stored as
                // an empty string.
                if (!string.IsNullOrWhiteSpace(dto.City))    parts.Add(dto.City.Trim());
                if (!string.IsNullOrWhiteSpace(dto.Country)) parts.Add(dto.Country.Trim());
                var label = string.Join(" | ", parts);

                return Json(new { success = true, id = newId.ToString(), label });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "QuickCreateJson failed.");
                return Json(new { success = false, message = ex.Message });
            }
        }

        // ?? Helper ??????????????????????????????????????????????????????????
        private async Task<List<CustomerItem>> LoadCustomersAsync()
        {
            var list = new List<CustomerItem>();
            await using var conn = new SqlConnection(_connectionString);
            // Rows come back newest first by CreateDate, which is the order the Index page shows.
            await using var cmd = new SqlCommand(
                @"SELECT Cust_ID, Cust_Name, City, Country, CreateDate
                  FROM Customer_Info_Holding_Server WITH (NOLOCK)
                  ORDER BY CreateDate DESC", conn);
            await conn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new CustomerItem
                {
                    Cust_ID    = reader.GetGuid(reader.GetOrdinal("Cust_ID")),
                    Cust_Name  = reader["Cust_Name"]?.ToString() ?? "",
                    City       = reader["City"]?.ToString()      ?? "",
                    Country    = reader["Country"]?.ToString()   ?? "",
                    CreateDate = reader["CreateDate"] == DBNull.Value
                                    ? null
                                    : Convert.ToDateTime(reader["CreateDate"])
                });
            }
            return list;
        }

        // ?? Inner DTO ???????????????????????????????????????????????????????
        public class QuickCustomerDto
        {
            /// <summary>
            /// This type is bound from QuickCreateJson's JSON body. A body with no name gives an
            /// empty string, which fails the blank-name check. City and Country may stay null, and
            /// a null value is stored as NULL.
            /// </summary>
            public string Name    { get; set; } = string.Empty;
            public string? City   { get; set; }
            public string? Country { get; set; }
        }
    }
}
