using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>The web app started in-process over the repository database, with what its tests share: clients, sign-in, antiforgery tokens, views rendered with a test's model.</summary>
    public sealed class WebApp : WebApplicationFactory<Program>
    {
        private readonly RepositoryDatabase _db;

        public WebApp(RepositoryDatabase db) { _db = db; }

        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureAppConfiguration((_, c) =>
            c.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SQLPlanner_Compact_DB"] = _db.ConnectionString }));

        /// <summary>A client that does not follow redirects.</summary>
        public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        /// <summary>A client signed in as the seeded administrator; with a page, it sends that page's antiforgery token on script posts.</summary>
        public async Task<HttpClient> SignedIn(string? page = null)
        {
            var client = Client();
            await SignIn(client, "admin", "Admin#2026");
            if (page != null) await SendsTokenOf(client, page);
            return client;
        }

        /// <summary>Posts the login form with the login page's antiforgery token.</summary>
        public static async Task<HttpResponseMessage> SignIn(HttpClient client, string user, string password) =>
            await client.PostAsync("/Account/Login", Form(await (await client.GetAsync("/")).Content.ReadAsStringAsync(), ("UserName", user), ("Password", password)));

        /// <summary>Opens the page; the client then sends its antiforgery token in the RequestVerificationToken header.</summary>
        public static async Task SendsTokenOf(HttpClient client, string page)
        {
            var response = await client.GetAsync(page);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            client.DefaultRequestHeaders.Add("RequestVerificationToken", Token(await response.Content.ReadAsStringAsync()));
        }

        public static string Token(string html) =>
            Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

        /// <summary>The fields as a posted form, with the page's antiforgery token.</summary>
        public static FormUrlEncodedContent Form(string page, params (string Name, string Value)[] fields) =>
            new(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(new("__RequestVerificationToken", Token(page))));

        /// <summary>Renders the view of the action for the administrator, with the model and view data the test builds.</summary>
        public async Task<string> Render(string controller, string action, object? model, params (string Key, object Value)[] data)
        {
            using var scope = Services.CreateScope();
            var http = new DefaultHttpContext
            {
                RequestServices = scope.ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "admin"), new Claim(ClaimTypes.Role, "Admin") }, "test")),
            };
            http.SetEndpoint(new Endpoint(null, null, null));
            var route = new RouteData { Values = { ["controller"] = controller, ["action"] = action } };
            var actionContext = new ActionContext(http, route, new ActionDescriptor { RouteValues = { ["controller"] = controller, ["action"] = action } });
            var view = scope.ServiceProvider.GetRequiredService<ICompositeViewEngine>().FindView(actionContext, action, isMainPage: true).EnsureSuccessful(null).View;
            var viewData = new ViewDataDictionary(scope.ServiceProvider.GetRequiredService<IModelMetadataProvider>(), new ModelStateDictionary()) { Model = model };
            foreach (var (key, value) in data) viewData[key] = value;
            var tempData = new TempDataDictionary(http, scope.ServiceProvider.GetRequiredService<ITempDataProvider>());
            await using var html = new StringWriter();

            await view.RenderAsync(new ViewContext(actionContext, view, viewData, tempData, html, new HtmlHelperOptions()));
            return html.ToString();
        }
    }
}
