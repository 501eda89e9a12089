/*
 * Runs FacebookSession against the native plugin library bound to the "__Internal" import and
 * watches three outputs. These are the state reports the handler collects in _heard, the log lines
 * written to Console.Error, and the plugin's own printout on file descriptor 1. Every test goes
 * through Create, which first closes any live instance, so each test starts from a new session
 * even though only one instance exists per process. Some tests read private fields by reflection,
 * or call the GameObject's SendMessage directly to hand the session replies they build themselves.
 * xUnit makes a new class instance for each test, so _heard starts out empty every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

// The plugin and the session are one per process, so these tests share one class and run in turn.
public class FacebookSessionTests {

    /// <summary>
    /// Each entry is the state alone, or the state and the error's category, so a sequence of
    /// reports can be compared as a string array.
    /// </summary>
    private readonly List<string> _heard = new List<string> ();

    private void Record (FacebookSession.State state, FacebookError error) {
        _heard.Add (error == null ? state.ToString () : state + " " + error.category);
    }

    /// <summary>
    /// The earlier instance has to be closed first: while a session is not closed, a second Create
    /// logs an error and returns null.
    /// </summary>
    private FacebookSession Create (string permissions = "email") {
        if (FacebookSession.instance != null) {
            FacebookSession.instance.Close (true);
        }
        return FacebookSession.Create (permissions, FacebookDefaultAudience.FRIENDS, Record);
    }

    /// <summary>
    /// The log calls write to Console.Error, so it is swapped for a StringWriter; the finally block
    /// puts the real stream back even when the action throws.
    /// </summary>
    private static string Logged (Action action) {
        var log = new StringWriter ();
        var was = Console.Error;
        Console.SetError (log);
        try {
            action ();
        }
        finally {
            Console.SetError (was);
        }
        return log.ToString ();
    }

    /// <summary>
    /// This export from the plugin library lets a test make the plugin report no support, so that
    /// Create takes its failure path.
    /// </summary>
    [DllImport ("__Internal")] private static extern void FacebookUnityPluginStandInSetSupported (bool value);

    /// <summary>
    /// The native side writes to descriptor 1 directly, so Console.SetOut can't capture it; the
    /// descriptor itself is redirected with libc calls.
    /// </summary>
    [DllImport ("libc")] private static extern int dup (int fd);
    [DllImport ("libc")] private static extern int dup2 (int fd, int fd2);
    [DllImport ("libc")] private static extern int close (int fd);

    // What the native side prints on file descriptor 1 during the action.
    private static string NativeOutput (Action action) {
        var path = Path.GetTempFileName ();
        var saved = dup (1);
        using (var file = File.OpenHandle (path, FileMode.Create, FileAccess.Write)) {
            // After dup2, descriptor 1 refers to the temp file on its own, so the handle can be
            // disposed as soon as the redirect is made.
            dup2 ((int)file.DangerousGetHandle (), 1);
        }
        try {
            action ();
        }
        finally {
            // The output goes back to the saved copy in a finally block, so a failing action can't
            // leave later output going into a deleted file.
            dup2 (saved, 1);
            close (saved);
        }
        var text = File.ReadAllText (path);
        File.Delete (path);
        return text;
    }

    /// <summary>
    /// This looks up a private instance or static field by name; a wrong name makes GetField return
    /// null and the call throw here.
    /// </summary>
    private static object Private (object target, string field) {
        var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        return typeof (FacebookSession).GetField (field, flags).GetValue (target);
    }

    [Fact]
    public void IsSupported () {
        Assert.True (FacebookSession.IsSupported ());
    }

    [Fact]
    public void CreateMakesAKeptSessionAndHandsItsSettingsToThePlugin () {
        var session = Create ("email,user_likes");

        Assert.Same (session, FacebookSession.instance);
        Assert.Equal ("FacebookSession", session.gameObject.name);
        Assert.Equal (FacebookSession.State.CREATED, session.GetState ());
        Assert.Equal ("", session.GetAccessToken ());
        Assert.Equal (FacebookLoginType.NONE, session.GetLoginType ());
        // Test prints the plugin's copy of the settings, so this shows that Create handed the
        // permissions and the audience down.
        Assert.Contains ("permissions=email,user_likes defaultAudience=FRIENDS", NativeOutput (session.Test));
    }

    [Fact]
    public void CreateOnAnUnsupportedDeviceLogsAndReturnsNull () {
        FacebookSession session = null;
        // The setting is restored in finally so that a failing assert can't leave later tests on
        // an unsupported plugin.
        FacebookUnityPluginStandInSetSupported (false);
        try {
            Assert.Contains ("Error: FacebookSession.Create: Failed!", Logged (() => session = Create ()));
        }
        finally {
            FacebookUnityPluginStandInSetSupported (true);
        }
        Assert.Null (session);
        Assert.Null (FacebookSession.instance);
    }

    [Fact]
    public void SetLoggingLevelHandsTheLevelsNumberToThePlugin () {
        FacebookSession.SetLoggingLevel (FacebookLogLevel.WARN);

        // The plugin prints the level's number, not its name.
        Assert.Contains ("loggingLevel=5", NativeOutput (Create ().Test));
    }

    [Fact]
    public void OpenForReadReportsEachStateAndLogsARefusal () {
        var session = Create ();
        session.OpenForRead ();

        Assert.Equal (new[] { "OPENING", "OPENED" }, _heard);
        // Opening a session that is already open is refused and logged as an error.
        Assert.Contains ("Error: FacebookSession.OpenForRead: Error", Logged (session.OpenForRead));
    }

    [Fact]
    public void AnOpenSessionReadsItsTokenAndState () {
        var session = Create ("email");
        session.OpenForRead ();

        Assert.Equal (FacebookSession.State.OPENED, session.GetState ());
        Assert.True (FacebookSession.IsOpened (session.GetState ()));
        Assert.False (FacebookSession.IsClosed (session.GetState ()));
        Assert.True (FacebookSession.HasOpenInstance ());
        Assert.NotEmpty (session.GetAccessToken ());
        Assert.Equal (DateTimeKind.Utc, session.GetExpirationDateUTC ().Kind);
        // The expiry is about sixty days ahead; the lower bound allows for the time that passes
        // between issuing the token and this check.
        Assert.InRange ((session.GetExpirationDateUTC () - DateTime.UtcNow).TotalDays, 59.9, 60);
        Assert.Equal (FacebookLoginType.TEST_USER, session.GetLoginType ());
        Assert.Equal ("email", session.GetPermissions ());
    }

    [Fact]
    public void RequestNewReadPermissionsAddsThemWhileOpenAndLogsARefusal () {
        var session = Create ("email");

        // Before OpenForRead the request is refused and logged; once the session is open, the new
        // permission is appended after a comma and the handler hears OPENED_TOKEN_UPDATED.
        Assert.Contains ("Error: FacebookSession.RequestNewReadPermissions: Error",
                         Logged (() => session.RequestNewReadPermissions ("user_likes")));
        session.OpenForRead ();
        session.RequestNewReadPermissions ("user_likes");
        Assert.Equal ("email,user_likes", session.GetPermissions ());
        Assert.Equal ("OPENED_TOKEN_UPDATED", _heard.Last ());
    }

    [Fact]
    public void RequestNewPublishPermissionsAddsThemWithTheAudienceAndLogsARefusal () {
        var session = Create ("email");

        Assert.Contains ("Error: FacebookSession.RequestNewPublishPermissions: Error",
                         Logged (() => session.RequestNewPublishPermissions ("publish_actions", FacebookDefaultAudience.EVERYONE)));
        session.OpenForRead ();
        session.RequestNewPublishPermissions ("publish_actions", FacebookDefaultAudience.EVERYONE);
        Assert.Contains ("permissions=email,publish_actions defaultAudience=EVERYONE", NativeOutput (session.Test));
        Assert.Equal ("OPENED_TOKEN_UPDATED", _heard.Last ());
    }

    [Fact]
    public void ShowDialogHandsTheHandlerTheResultOrAnError () {
        var session = Create ();
        // The quotes inside the link must survive the trip to the plugin and back as JSON and come
        // back unchanged.
        var parameters = new Dictionary<string,string> { { "link", "http://localhost/\"page\"" } };
        Dictionary<string,object> result = null;
        FacebookError error = null;
        FacebookSession.DialogCompleteHandler handler = (r, e) => { result = r; error = e; };

        session.ShowDialog ("feed", parameters, handler);
        // A session that is not open gives the handler a null result and an
        // AUTHENTICATION_REOPEN_SESSION error.
        Assert.Null (result);
        Assert.Equal (FacebookError.Category.AUTHENTICATION_REOPEN_SESSION, error.category);

        session.OpenForRead ();
        session.ShowDialog ("feed", parameters, handler);
        Assert.Null (error);
        Assert.Equal ("feed", result["action"]);
        Assert.Equal ("http://localhost/\"page\"", ((Dictionary<string,object>)result["params"])["link"]);
    }

    [Fact]
    public void GraphRequestHandsTheHandlerTheResultOrAnErrorAndWhetherItWasCached () {
        var session = Create ();
        var replies = new List<(Dictionary<string,object> result, FacebookError error, bool isFromCache)> ();
        FacebookSession.GraphRequestCompleteHandler handler = (r, e, c) => replies.Add ((r, e, c));
        var parameters = new Dictionary<string,string> { { "limit", "5" } };

        session.OpenForRead ();
        // A repeat of the same path, parameters and method is answered from the cache; a POST is
        // not, and neither is a request made after Close, which fails.
        session.GraphRequest ("me/friends", parameters, HttpMethod.GET, handler);
        session.GraphRequest ("me/friends", parameters, HttpMethod.GET, handler);
        session.GraphRequest ("me/feed", parameters, HttpMethod.POST, handler);
        session.Close (true);
        session.GraphRequest ("me/friends", parameters, HttpMethod.GET, handler);

        // The four replies, in order, are the first GET, its repeat, the POST, and the GET after
        // Close.
        Assert.Equal (new[] { false, true, false, false }, replies.Select (r => r.isFromCache));
        Assert.Equal ("me/friends", replies[0].result["path"]);
        Assert.Equal ("GET", replies[0].result["method"]);
        Assert.Equal ("5", ((Dictionary<string,object>)replies[0].result["params"])["limit"]);
        Assert.Equal ("POST", replies[2].result["method"]);
        Assert.Null (replies[3].result);
        Assert.Equal (FacebookError.Category.AUTHENTICATION_REOPEN_SESSION, replies[3].error.category);
    }

    [Fact]
    public void CloseReportsClosedAndANewSessionStartsFromAKeptToken () {
        var session = Create ();
        session.OpenForRead ();
        var token = session.GetAccessToken ();
        // Close(false) keeps the token, so the next session starts in CREATED_TOKEN_LOADED and
        // opens with the same token.
        session.Close (false);

        Assert.Equal ("CLOSED", _heard.Last ());
        Assert.True (FacebookSession.IsClosed (session.GetState ()));
        // This calls Create directly because the helper would first call Close(true) on the
        // instance that is already closed.
        var next = FacebookSession.Create ("email", FacebookDefaultAudience.FRIENDS, Record);
        Assert.Equal (FacebookSession.State.CREATED_TOKEN_LOADED, next.GetState ());
        next.OpenForRead ();
        Assert.Equal (token, next.GetAccessToken ());
    }

    [Fact]
    public void TestPrintsThePluginsSession () {
        var session = Create ("email");
        session.OpenForRead ();

        var line = NativeOutput (session.Test);
        Assert.Contains ("state=OPENED token=" + session.GetAccessToken () + " expiration=", line);
        Assert.Contains ("loginType=TEST_USER permissions=email defaultAudience=FRIENDS", line);
    }

    [Fact]
    public void ASecondCreateWhileOpenLogsAndReturnsNullAndAClosedOneIsReplaced () {
        var first = Create ();
        first.OpenForRead ();
        FacebookSession second = null;

        // The refusal leaves FacebookSession.instance on the open session, and the new session
        // returned is null.
        Assert.Contains ("Error: FacebookSession.Init: We already have a FacebookSession which is not closed. Call ignored.",
                         Logged (() => second = FacebookSession.Create ("email", FacebookDefaultAudience.FRIENDS, Record)));
        Assert.Null (second);
        Assert.Same (first, FacebookSession.instance);

        first.Close (true);
        var third = FacebookSession.Create ("email", FacebookDefaultAudience.FRIENDS, Record);
        Assert.NotSame (first, third);
        Assert.Same (third, FacebookSession.instance);
        third.OpenForRead ();
        // the closed session's object left the scene, so the plugin's messages reach the new one
        Assert.Equal (new[] { "OPENING", "OPENED", "CLOSED", "OPENING", "OPENED" }, _heard);
    }

    [Fact]
    public void AStateMessageForAnotherSessionIsDropped () {
        // Cookie -5 belongs to no session, so the message is dropped before it reaches any
        // handler.
        Create ().gameObject.SendMessage ("OnFacebookSessionStateChanged", @"{""cookie"":-5,""state"":""OPENED""}");

        Assert.Empty (_heard);
    }

    [Fact]
    public void AStateMessageWithAnErrorHandsTheHandlerAFacebookError () {
        var session = Create ();
        // The cookie must equal the session's private _id for the message to be accepted, so it is
        // read by reflection and not assumed.
        session.gameObject.SendMessage ("OnFacebookSessionStateChanged",
            @"{""cookie"":" + Private (session, "_id") + @",""state"":""CLOSED_LOGIN_FAILED"",""error"":{""category"":""CANCELED""}}");

        Assert.Equal (new[] { "CLOSED_LOGIN_FAILED CANCELED" }, _heard);
    }

    [Fact]
    public void BadJsonIsLoggedAndReachesNoHandler () {
        var session = Create ();
        var methods = new[] { "OnFacebookSessionStateChanged", "OnFacebookSessionDialogComplete", "OnFacebookSessionGraphRequestComplete" };

        // Each of the three receivers logs "Invalid json" under its own name and stops without
        // calling a handler.
        var log = Logged (() => { foreach (var method in methods) session.gameObject.SendMessage (method, "{not json"); });
        foreach (var method in methods) {
            Assert.Contains ("Error: FacebookSession." + method + ": Invalid json", log);
        }
        Assert.Empty (_heard);
    }

    [Fact]
    public void ADialogReplyToAGraphRequestsCookieIsDropped () {
        var session = Create ();
        var replies = 0;
        // a graph request still waiting for its reply, as the plugin's stand-in answers at once
        ((Dictionary<int,Delegate>)Private (session, "_handlers")).Add (7, (FacebookSession.GraphRequestCompleteHandler)((r, e, c) => replies++));

        session.gameObject.SendMessage ("OnFacebookSessionDialogComplete", @"{""cookie"":7,""result"":{}}");
        Assert.Equal (0, replies);
        session.gameObject.SendMessage ("OnFacebookSessionGraphRequestComplete", @"{""cookie"":7,""result"":{}}");
        Assert.Equal (1, replies);
    }
}
