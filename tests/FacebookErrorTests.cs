/*
 * Checks that FacebookError fills its fields from a dictionary parsed by MiniJSON, in the shape
 * the plugin sends errors. FromJson casts the parsed root to Dictionary<string,object>, so the
 * JSON in each test must be an object. The tests fix the lower-case key names, the values left
 * when keys are missing, and the exact layout of ToString.
 */
using System.Collections.Generic;
using Xunit;

public class FacebookErrorTests {

    private static FacebookError FromJson (string json) {
        return new FacebookError ((Dictionary<string,object>)MiniJSON.Json.Deserialize (json));
    }

    [Fact]
    public void ReadsEachLowerCaseKeyIntoItsField () {
        // Every key is lower case while the fields are camel case, so this one object checks the
        // mapping of all ten keys.
        var error = FromJson (@"{""category"":""THROTTLING"",""requeststatuscode"":429,""errorcode"":4,
            ""suberrorcode"":7,""errortype"":""OAuthException"",""errormessage"":""slow down"",
            ""shouldnotifyuser"":true,""useractionmessage"":""wait"",""exceptiontype"":""IOException"",
            ""exceptionmessage"":""reset""}");

        Assert.Equal (FacebookError.Category.THROTTLING, error.category);
        Assert.Equal (429, error.requestStatusCode);
        Assert.Equal (4, error.errorCode);
        Assert.Equal (7, error.subErrorCode);
        Assert.Equal ("OAuthException", error.errorType);
        Assert.Equal ("slow down", error.errorMessage);
        Assert.True (error.shouldNotifyUser);
        Assert.Equal ("wait", error.userActionMessage);
        Assert.Equal ("IOException", error.exceptionType);
        Assert.Equal ("reset", error.exceptionMessage);
    }

    [Fact]
    public void MissingKeysLeaveDefaultsAndAnUnknownCategoryLeavesInvalid () {
        // An unknown category name leaves Category.INVALID and does not throw, and each missing
        // code keeps its INVALID constant.
        var error = FromJson (@"{""category"":""NO_SUCH_CATEGORY"",""errormessage"":""x""}");

        Assert.Equal (FacebookError.Category.INVALID, error.category);
        Assert.Equal (FacebookError.INVALID_HTTP_STATUS_CODE, error.requestStatusCode);
        Assert.Equal (FacebookError.INVALID_ERROR_CODE, error.errorCode);
        Assert.Equal (FacebookError.INVALID_ERROR_CODE, error.subErrorCode);
        Assert.Null (error.errorType);
        Assert.False (error.shouldNotifyUser);
    }

    [Fact]
    public void ToStringNamesEachField () {
        var error = FromJson (@"{""category"":""CLIENT"",""errorcode"":12,""errormessage"":""offline""}");

        // Here the missing strings print as empty quotes, although errorType reads as null in the
        // test above, and the missing codes print as -1.
        Assert.Equal (
@"FacebookError( category=CLIENT,
    requestStatusCode=-1,
    errorCode=12,
    subErrorCode=-1,
    errorType="""",
    errorMessage=""offline"",
    shouldNotifyUser=False,
    userActionMessage="""",
    exceptionType="""",
    exceptionMessage="""" )", error.ToString ());
    }
}
