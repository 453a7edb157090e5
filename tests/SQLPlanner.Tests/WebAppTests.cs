/*
 * Starts the web app in-process over the repository database and checks its pages over HTTP: the
 * login page and its static assets, the seeded administrator's sign-in, the BI viewer reached by a
 * share token or by a signed-in user, and a refused password. Each test creates its own client,
 * and a sign-in lasts only for that client's later requests.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>The web app started in-process over the repository database the scripts made.</summary>
    [Collection("repository")]
    public class WebAppTests
    {
        private readonly WebApp _app;

        public WebAppTests(RepositoryDatabase db) { _app = new WebApp(db); }

        [Fact]
        public async Task Root_ServesTheLoginPage_WithItsStylesAndScripts()
        {
            var client = _app.Client();
            var page = await client.GetAsync("/");
            var html = await page.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("name=\"UserName\"", html);
            Assert.Contains("name=\"Password\"", html);
            // Collects every root-relative .css and .js reference on the page, and each one must
            // then load successfully, so a missing static file fails the test.
            var assets = Regex.Matches(html, "(?:href|src)=\"(/[^\"]+\\.(?:css|js))\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains(assets, a => a.Contains("bootstrap"));
            foreach (var asset in assets)
                Assert.True((await client.GetAsync(asset)).IsSuccessStatusCode, asset);
        }

        [Fact]
        public async Task SeededAdministrator_SignsIn_AndIsSentToTheDashboard()
        {
            var response = await WebApp.SignIn(_app.Client(), "admin", "Admin#2026");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/Dashboard/Index", response.Headers.Location!.OriginalString);
        }

        [Fact]
        public async Task BiViewer_RendersAShareLinkWithoutSignIn_AndAReportForItsSignedInUser()
        {
            var client = _app.Client();
            // A share token lets the viewer render without a sign-in, passing the mode, token and
            // share API endpoint to the page through data attributes.
            var share = await client.GetAsync("/Bi/Viewer?t=ab12cd");
            var html = await share.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, share.StatusCode);
            Assert.Contains("data-mode=\"share\" data-token=\"ab12cd\"", html);
            Assert.Contains("data-api=\"/Bi/ShareApi\"", html);
            Assert.Contains("class=\"v-pass", html);   // the passcode prompt
            // the report itself needs a signed-in user
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Bi/Viewer?id=7")).StatusCode);

            // The sign-in is kept by this same client, so the next request for the same report is
            // served.
            await WebApp.SignIn(client, "admin", "Admin#2026");
            var user = await client.GetAsync("/Bi/Viewer?id=7");
            html = await user.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, user.StatusCode);
            Assert.Contains("data-mode=\"user\" data-token=\"\" data-id=\"7\"", html);
            Assert.Contains("data-api=\"/Bi/Api\"", html);
            var scripts = Regex.Matches(html, "src=\"(/[^\"]+\\.js)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("/js/bi-look.js", scripts);
            foreach (var script in scripts)
                Assert.True((await client.GetAsync(script)).IsSuccessStatusCode, script);
        }

        [Fact]
        public async Task WrongPassword_IsRefused()
        {
            var response = await WebApp.SignIn(_app.Client(), "admin", "not-the-password");

            // A refused password returns OK with the login page and its error text, not a
            // redirect.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Invalid User name or Password.", await response.Content.ReadAsStringAsync());
        }
    }
}
