// Drives a session as game code does, on the stand-ins, and prints each step's result.
// Arguments: the permissions to create the session with, and a graph path to GET.
using System;
using System.Collections.Generic;

public static class Example {

    /// <summary>
    /// Serializes the result dictionary with MiniJSON and adds the error's ToString, or "none" when
    /// the error is null, so a success and a failure each print as one line.
    /// </summary>
    private static string Describe (Dictionary<string,object> result, FacebookError error) {
        return "result=" + MiniJSON.Json.Serialize (result) + " error=" + (error == null ? "none" : error.ToString ());
    }

    public static void Main (string[] args) {
        // With no arguments the program uses "email" and "me"; a single argument sets only the
        // permissions.
        var permissions = args.Length > 0 ? args[0] : "email";
        var graphPath = args.Length > 1 ? args[1] : "me";

        Console.WriteLine ("IsSupported: " + FacebookSession.IsSupported ());
        // The level is set before Create, in the same order the logging-level test uses before it
        // reads the level back through Test.
        FacebookSession.SetLoggingLevel (FacebookLogLevel.DEBUG);
        Console.WriteLine ("SetLoggingLevel: " + FacebookLogLevel.DEBUG);

        // This handler prints every state the session reports, and the error after it when there
        // is one; the tests expect OPENING and then OPENED from OpenForRead.
        var session = FacebookSession.Create (permissions, FacebookDefaultAudience.FRIENDS, (state, error) =>
            Console.WriteLine ("  status: " + state + (error == null ? "" : " " + error)));
        Console.WriteLine ("Create(" + permissions + "): " + session.GetState ());

        Console.WriteLine ("OpenForRead:");
        session.OpenForRead ();
        Console.WriteLine ("Access token: " + session.GetAccessToken ());
        Console.WriteLine ("Expiration (UTC): " + session.GetExpirationDateUTC ().ToString ("u"));
        Console.WriteLine ("Login type: " + session.GetLoginType ());
        Console.WriteLine ("Permissions: " + session.GetPermissions ());

        Console.WriteLine ("RequestNewReadPermissions(user_friends):");
        // These requests come after OpenForRead because the tests show both calls refused and
        // logged as errors on a session that is not open.
        session.RequestNewReadPermissions ("user_friends");
        Console.WriteLine ("RequestNewPublishPermissions(publish_actions, ONLY_ME):");
        session.RequestNewPublishPermissions ("publish_actions", FacebookDefaultAudience.ONLY_ME);
        Console.WriteLine ("Permissions: " + session.GetPermissions ());

        session.ShowDialog ("feed", new Dictionary<string,string> { { "caption", "Hello" } },
            (result, error) => Console.WriteLine ("ShowDialog(feed): " + Describe (result, error)));
        // The two GETs are identical, so in the tests the second one comes back with
        // isFromCache=true.
        for (var i = 0; i < 2; i++) {
            session.GraphRequest (graphPath, new Dictionary<string,string> (), HttpMethod.GET, (result, error, isFromCache) =>
                Console.WriteLine ("GraphRequest(GET " + graphPath + "): " + Describe (result, error) + " isFromCache=" + isFromCache));
        }

        Console.WriteLine ("Test:");
        // Test prints the plugin's own view of the session on file descriptor 1, not through
        // Console.
        session.Test ();
        Console.WriteLine ("Close(true):");
        session.Close (true);
    }
}
