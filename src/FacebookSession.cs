/*
 * Wraps a native Facebook plugin for Unity, with at most one live session at a time held in the
 * static _instance. Create builds a GameObject carrying this component, gives it an id from the
 * shared _nextId counter, and passes the GameObject name and that id to native init. State queries
 * and permission requests go straight to native functions and parse the returned strings into
 * enums. ShowDialog and GraphRequest store their completion delegates in _handlers under a fresh
 * cookie. The native side later reports back through the three On... methods with JSON carrying
 * that cookie, which selects and removes the delegate. The define here keeps LogError and
 * LogWarning calls compiled in.
 */
#define ENABLE_ERROR_LOGS

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// One component is kept in _instance, on a GameObject that survives scene loads.
/// </summary>
public class FacebookSession : MonoBehaviour {

    /// <summary>
    /// Used both as the GameObject's name in Create and as the gameObjectName argument to native
    /// init, so the two always agree.
    /// </summary>
    private const string GAMEOBJECT_NAME = "FacebookSession";

    private static FacebookSession _instance;

    /// <summary>
    /// Entries are added by ShowDialog and GraphRequest and removed when the matching completion
    /// message is handled; the dictionary stays null until Create's native init succeeds.
    /// </summary>
    private Dictionary<int, System.Delegate> _handlers;


    #region native interface

    /// <summary>
    /// "__Internal" binds to functions linked into the app binary itself, so these resolve only in
    /// a native build, not in the editor.
    /// </summary>
    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginIsSupported ();

    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginInit (string permissions, string defaultAudience, string gameObjectName, int cookie);

    [DllImport("__Internal")]
    private static extern void _FacebookUnityPluginSetLoggingLevel (int level);

    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginOpenForRead ();

    [DllImport("__Internal")]
    private static extern void _FacebookUnityPluginClose (bool clearToken);

    [DllImport("__Internal")]
    private static extern string _FacebookUnityPluginGetState ();

    [DllImport("__Internal")]
    private static extern string _FacebookUnityPluginGetAccessToken ();

    /// <summary>
    /// Seconds since the Unix epoch; GetExpirationDateUTC turns this into a DateTime.
    /// </summary>
    [DllImport("__Internal")]
    private static extern long _FacebookUnityPluginGetExpirationDate ();

    [DllImport("__Internal")]
    private static extern string _FacebookUnityPluginGetLoginType ();

    [DllImport("__Internal")]
    private static extern string _FacebookUnityPluginGetPermissions ();

    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginRequestNewReadPermissions (string permissions);

    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginRequestNewPublishPermissions (string permissions, string defaultAudience);

    /// <summary>
    /// A cookie of 0 is passed when no completion handler was registered.
    /// </summary>
    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginShowDialog (string action, string paramsJSON, int cookie);

    [DllImport("__Internal")]
    private static extern bool _FacebookUnityPluginGraphRequest (string graphPath, string paramsJSON, string httpMethod, int cookie);

    [DllImport("__Internal")]
    private static extern void _FacebookUnityPluginTest ();

    #endregion native interface

#region public interface

    public enum State {
        CREATED,
        CREATED_TOKEN_LOADED,
        OPENING,
        OPENED,
        OPENED_TOKEN_UPDATED,
        CLOSED_LOGIN_FAILED,
        CLOSED
    }

    public delegate void StatusChangedHandler (State status, FacebookError error);

    public delegate void DialogCompleteHandler (Dictionary<string,object> result, FacebookError error);

    public delegate void GraphRequestCompleteHandler (Dictionary<string,object> result, FacebookError error, bool isFromCache);

    private StatusChangedHandler _statusChangedHandler;

    private int _id;
    /// <summary>
    /// Shared by session ids and request cookies, so no two of them get the same value; starting at
    /// 1 leaves 0 meaning "no handler".
    /// </summary>
    private static int _nextId = 1; 

    public static bool IsSupported () {
        return _IsSupported ();

    }

    /// <summary>
    /// At most one session that is not closed exists at a time. A closed one is torn down and
    /// replaced; otherwise, or when the native init fails, this logs and returns null.
    /// </summary>
    public static FacebookSession Create (string permissions, FacebookDefaultAudience defaultAudience, StatusChangedHandler statusChangedHandler) {
        // GetState makes a native call here, so a session whose state is OPENING or OPENED stays
        // in place and the request is refused further down.
        if (_instance != null && IsClosed (_instance.GetState ())) {
            // if we have an instance and it's closed, close it and create a new session before erroing out
            _instance._statusChangedHandler = null;
            _instance._handlers = null;
            UnityEngine.Object.Destroy (_instance.gameObject);
            _instance = null;
        }

        if (_instance == null) {
            var gameObj = new GameObject (GAMEOBJECT_NAME);
            var fbSession = gameObj.AddComponent<FacebookSession> ();

            // Keeps the session and its pending callbacks alive across scene changes.
            UnityEngine.Object.DontDestroyOnLoad (gameObj);

            fbSession._statusChangedHandler = statusChangedHandler;
            // The id is used up even if init fails, so the next attempt gets a new one.
            fbSession._id = _nextId++;

            // The id goes to native init as its cookie; OnFacebookSessionStateChanged compares
            // incoming cookies against it.
            if (!fbSession._Init (permissions, defaultAudience.ToString ())) {

                if (Application.isEditor) {
                    LogWarning ("FacebookSession.Create: Cannot create in editor mode, requires native bindings!");
                }
                else {
                    LogError ("FacebookSession.Create: Failed!");                    
                }
                // destroy the gameobject
                UnityEngine.Object.Destroy (gameObj);
                return null;
            }

            fbSession._handlers = new Dictionary<int,Delegate> ();

            _instance = fbSession;

            return _instance;
        }

        // Reached when an instance exists and is not closed, for example OPENING or OPENED.
        LogError ("FacebookSession.Init: We already have a FacebookSession which is not closed. Call ignored.");
        return null;
    }

    public static FacebookSession instance {
        get { return _instance; }
    }

    public static void SetLoggingLevel (FacebookLogLevel level) {
        _SetLoggingLevel (level);
    }

    public void OpenForRead () {
        if (!_OpenForRead ()) {
            LogError ("FacebookSession.OpenForRead: Error");            
        }
    }

    public void Close (bool clearToken) {
        _Close (clearToken);
    }

    public State GetState () {
        // Enum.Parse is case-sensitive and throws if the native string names no State member.
        return (State)Enum.Parse (typeof(State), _GetState ());
    }

    public static bool IsOpened (State state) {
        return state == State.OPENED || state == State.OPENED_TOKEN_UPDATED;
    }

    public static bool IsClosed (State state) {
        return state == State.CLOSED || state == State.CLOSED_LOGIN_FAILED;
    }

    /// <summary>
    /// Returns false without a native call when no instance exists.
    /// </summary>
    public static bool HasOpenInstance () {
        return instance != null && IsOpened (instance.GetState ());
    }

    public string GetAccessToken () {
        return _GetAccessToken ();
    }

    public DateTime GetExpirationDateUTC () {
        // Example: a native value of 86400 gives 1970-01-02 00:00:00 UTC.
        return new System.DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds (_GetExpirationDate ());
    }

    public string GetPermissions () {
        return _GetPermissions ();
    }

    public FacebookLoginType GetLoginType () {
        // Throws like GetState if the native string is not a FacebookLoginType member name.
        return (FacebookLoginType)Enum.Parse (typeof(FacebookLoginType), _GetLoginType ());
    }
    
    public void RequestNewReadPermissions (string permissions) {
        if (!_RequestNewReadPermissions (permissions)) {
            LogError ("FacebookSession.RequestNewReadPermissions: Error");            
        }
    }

    public void RequestNewPublishPermissions (string permissions, FacebookDefaultAudience defaultAudience) {
        if (!_RequestNewPublishPermissions (permissions, defaultAudience.ToString ())) {
            LogError ("FacebookSession.RequestNewPublishPermissions: Error");            
        }
    }

    public void ShowDialog (string action, Dictionary<string,string> parameters, DialogCompleteHandler dialogCompleteHandler) {
        var cookie = 0;

        if (dialogCompleteHandler != null) {
            // Each request takes the next value from the same counter as session ids, so cookies
            // are unique and Add does not meet a duplicate key.
            cookie = _nextId++;
            _handlers.Add (cookie, dialogCompleteHandler);
        }

        // The parameters cross to the native side as one JSON string.
        var paramsJSON = MiniJSON.Json.Serialize (parameters);

        if (!_ShowDialog (action, paramsJSON, cookie)) {
            LogError ("FacebookSession.ShowDialog: Error");
        }
    }

    public void GraphRequest (string graphPath, Dictionary<string,string> parameters, HttpMethod httpMethod, GraphRequestCompleteHandler graphRequestCompleteHandler) {
        var cookie = 0;

        if (graphRequestCompleteHandler != null) {
            cookie = _nextId++;
            _handlers.Add (cookie, graphRequestCompleteHandler);
        }

        var paramsJSON = MiniJSON.Json.Serialize (parameters);

        if (!_GraphRequest (graphPath,
                            paramsJSON,
                            httpMethod.ToString (),
                            cookie)) {
            LogError ("FacebookSession.GraphRequest: Error");
        }
    }

    public string GetAndroidKeyHash () {
        return _GetAndroidKeyHash ();
    }

    public void Test () {
        _Test ();
    }

#endregion public interface

    // called from the native side
    private void OnFacebookSessionStateChanged(string json) {
        // With no status handler the message is not even parsed.
        if(_statusChangedHandler!=null)
        {
            // A message whose cookie names another session is dropped.
            var state=State.CREATED;
            FacebookError error=null;
            try
            {
                var dict=MiniJSON.Json.Deserialize(json) as Dictionary<string,object>;
        
                // Integers come out of the JSON parser boxed as long, hence the double cast; a
                // missing key, a null dict or a non-integer throws and lands in the catch below.
                var cookie=(int)((long)dict["cookie"]);
                if(cookie==_id)
                {
                    object o=dict["state"];
                    // An unknown state name throws and is logged as invalid JSON, so the handler
                    // is not called.
                    state=(State)Enum.Parse(typeof(State),o as string);
                    
                    if(dict.TryGetValue("error",out o))
                    {
                        var d=o as Dictionary<string,object>;
                        if(d!=null)
                        {
                            error=new FacebookError(d);
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            catch(Exception e) 
            {
                LogError("FacebookSession.OnFacebookSessionStateChanged: Invalid json: "+e.Message);
                return;
            }

            // Called outside the try, so an exception thrown by the handler is not reported as
            // invalid JSON.
            _statusChangedHandler(state,error);
        }
    }

    private void OnFacebookSessionDialogComplete(string json) {
        Dictionary<string,object> dict=null;
        int cookie=0;

        try
        {
            dict=MiniJSON.Json.Deserialize(json) as Dictionary<string,object>;
            // If the JSON is not an object, dict is null and indexing it throws, which the catch
            // turns into a logged error.
            cookie=(int)((long)dict["cookie"]);
        }
        catch(Exception e) 
        {
            LogError("FacebookSession.OnFacebookSessionDialogComplete: Invalid json: "+ e);
            return;
        }

        Delegate del;
        // Cookie 0 is never stored, so completions for requests made without a handler fall
        // through here.
        if(_handlers.TryGetValue(cookie,out del))
        {
            // If the cookie belongs to a graph request, the type check fails and the entry is left
            // for OnFacebookSessionGraphRequestComplete.
            var dialogCompleteHandler=del as DialogCompleteHandler;
            if(dialogCompleteHandler!=null)
            {
                // Removed before the handler runs, so each handler fires at most once even if the
                // native side repeats the message.
                _handlers.Remove(cookie);
                object o;
                FacebookError error=null;
                if(dict.TryGetValue("error",out o))
                {
                    var d=o as Dictionary<string,object>;
                    if(d!=null)
                    {
                        // Unlike in OnFacebookSessionStateChanged, this runs outside a try, so a
                        // bad field type in the error object throws to the caller.
                        error=new FacebookError(d);
                    }
                }
                Dictionary<string,object> result=null;
                if(dict.TryGetValue("result",out o))
                {
                    // A missing or non-object "result" leaves result null, and the handler must
                    // cope with that.
                    result=o as Dictionary<string,object>;
                }
                dialogCompleteHandler(result,error);
            }
        }
    }

    private void OnFacebookSessionGraphRequestComplete(string json) {
        Dictionary<string,object> dict=null;
        int cookie=0;

        try
        {
            dict=MiniJSON.Json.Deserialize(json) as Dictionary<string,object>;
            cookie=(int)((long)dict["cookie"]);
        }
        catch(Exception e) 
        {
            LogError("FacebookSession.OnFacebookSessionGraphRequestComplete: Invalid json: "+ e);
            return;
        }

        Delegate del;
        if(_handlers.TryGetValue(cookie,out del))
        {
            var graphRequestCompleteHandler=del as GraphRequestCompleteHandler;
            if(graphRequestCompleteHandler!=null)
            {
                _handlers.Remove(cookie);
                object o;
                bool isFromCache=false;
                // Defaults to false when absent; if present it must be a JSON boolean, since the
                // cast runs outside the try above.
                if(dict.TryGetValue("isfromcache",out o))
                {
                    isFromCache=(bool)o;
                }

                FacebookError error=null;
                if(dict.TryGetValue("error",out o))
                {
                    var d=o as Dictionary<string,object>;
                    if(d!=null)
                    {
                        error=new FacebookError(d);
                    }
                }
                Dictionary<string,object> result=null;
                if(dict.TryGetValue("result",out o))
                {
                    result=o as Dictionary<string,object>;
                }
                // result may be null when only an error came back, and error is null on success.
                graphRequestCompleteHandler(result,error,isFromCache);
            }
        }
    }

    private static bool _IsSupported () {
        return _FacebookUnityPluginIsSupported ();        
    }

    private bool _Init (string permissions, string defaultAudience) {
        return _FacebookUnityPluginInit (permissions, defaultAudience, GAMEOBJECT_NAME, _id);        
    }

    private static void _SetLoggingLevel (FacebookLogLevel level) {
        _FacebookUnityPluginSetLoggingLevel ((int)level);
    }

    private bool _OpenForRead () {
        return _FacebookUnityPluginOpenForRead ();
    }

    private void _Close (bool clearToken) {
        _FacebookUnityPluginClose (clearToken);
    }

    private string _GetState () {
        return _FacebookUnityPluginGetState ();
    }

    private string _GetAccessToken () {
        return _FacebookUnityPluginGetAccessToken ();
    }

    private long _GetExpirationDate () {
        return _FacebookUnityPluginGetExpirationDate ();
    }

    private string _GetLoginType () {
        return _FacebookUnityPluginGetLoginType ();        
    }

    private string _GetPermissions () {
        return _FacebookUnityPluginGetPermissions ();        
    }

    private bool _RequestNewReadPermissions (string permissions) {
        return _FacebookUnityPluginRequestNewReadPermissions (permissions);
    }

    private bool _RequestNewPublishPermissions (string permissions, string defaultAudience) {
        return _FacebookUnityPluginRequestNewPublishPermissions (permissions, defaultAudience);
    }

    private bool _ShowDialog (string action, string paramsJSON, int cookie) {
        return _FacebookUnityPluginShowDialog (action, paramsJSON, cookie);
    }

    private bool _GraphRequest (string graphPath, string paramsJSON, string httpMethod, int cookie) {
        return _FacebookUnityPluginGraphRequest (graphPath, paramsJSON, httpMethod, cookie);
    }

    private string _GetAndroidKeyHash () {
        // Returns an empty string on this binding; no native call is made.
        return String.Empty;
    }

    private void _Test () {
        _FacebookUnityPluginTest ();
    }

    //
    // For easy disabling of debug logs in different situations
    //
    [System.Diagnostics.Conditional ("ENABLE_ERROR_LOGS")]
    public static void LogError(string msg, UnityEngine.Object context = null) {
        // This body, and every call to LogError, is compiled in only because ENABLE_ERROR_LOGS is
        // defined at the top; without that symbol the calls and their message arguments disappear.
        Debug.LogError(msg, context);
    }

    /// <summary>
    /// Shares the ENABLE_ERROR_LOGS switch with LogError, so warnings and errors are turned on or
    /// off together.
    /// </summary>
    [System.Diagnostics.Conditional ("ENABLE_ERROR_LOGS")]
    public static void LogWarning(string msg, UnityEngine.Object context = null) {
        Debug.LogWarning(msg, context);
    }

    /// <summary>
    /// Depends on ENABLE_DEBUG_LOGS, which this file does not define, so calls to Log are dropped
    /// unless the symbol is set in the build.
    /// </summary>
    [System.Diagnostics.Conditional ("ENABLE_DEBUG_LOGS")]
    public  static void Log(string msg, UnityEngine.Object context = null) {
        Debug.Log(msg, context);
    }

}
