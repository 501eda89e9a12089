using System.Collections.Generic;

/// <summary>
/// Built from the "error" object of a native reply. Keys are lower-case, and a missing key leaves
/// the field at its default.
/// </summary>
public class FacebookError {
	/// <summary>
	/// -1 marks a code that was not supplied.
	/// </summary>
	public const int INVALID_ERROR_CODE=-1;
	public const int INVALID_HTTP_STATUS_CODE=-1;
	
	public enum Category
	{
		/// <summary>
		/// As the first member, INVALID is default(Category). It stays the value when the category
		/// is missing or unreadable.
		/// </summary>
		INVALID,

		// get a new access token, and retry
		AUTHENTICATION_RETRY,

		// get a new access token, and retry
		AUTHENTICATION_REOPEN_SESSION,

		// request more permissions
		PERMISSION,

		// bug or downtime on server, retry
		SERVER,

		// request too fast, backoff and retry
		THROTTLING,

		// alert the user
		CANCELED,

		// unknown error, log it and alert the user
		OTHER,

		// bad parameters in request, log it and alert the user
		BAD_REQUEST,

		// couldn't connect or serialize/deserialize, alert the user about connection problem
		CLIENT
	}

	// category indicates broadly how the error should be handled
	public Category category;

	// the request status code (typically http status code)
	public int requestStatusCode=INVALID_HTTP_STATUS_CODE;

	// The error code from Facebook (valid codes are >= 0)
	public int errorCode=INVALID_ERROR_CODE;
	
	// fb_sub_error_code (valid codes are >= 0)
	public int subErrorCode=INVALID_ERROR_CODE;

	// fb_error_type
	public string errorType;

	// fb_error_message (description to the developer)
	public string errorMessage;

	// fb_should_notify_user
	public bool shouldNotifyUser;

	// fb_user_action_message
	public string userActionMessage;
	
    public string exceptionType;
    public string exceptionMessage;


    /// <summary>
    /// Leaves every code at -1, category INVALID and the strings null.
    /// </summary>
    public FacebookError() {
    }

    public FacebookError(Dictionary<string,object> error) {
        object o;
        if(error.TryGetValue("category",out o)) {
            try {
                // An unknown name, or a value that is not a string, is swallowed and leaves
                // INVALID.
                category = (Category)System.Enum.Parse(typeof(Category),(string)o);
            }
            catch(System.Exception) {
            }
        }
        if(error.TryGetValue("requeststatuscode",out o)) {
            // MiniJSON numbers arrive boxed as long, so they must be unboxed as long before
            // narrowing. In the default unchecked context, values beyond int range wrap.
            requestStatusCode=(int)((long)o);                       
        }
        if(error.TryGetValue("errorcode",out o)) {
            errorCode = (int)((long)o);             
        }
        if(error.TryGetValue("suberrorcode",out o)) {
            subErrorCode = (int)((long)o);   
        }
        if(error.TryGetValue("errortype",out o)) {
            errorType=(string)o;                        
        }
        if(error.TryGetValue("errormessage",out o)) {
            errorMessage = (string)o;          
        }
        if(error.TryGetValue("shouldnotifyuser",out o)) {
            shouldNotifyUser = (bool)o;               
        }
        if(error.TryGetValue("useractionmessage",out o)) {
            userActionMessage = (string)o;                         
        }
        if(error.TryGetValue("exceptiontype",out o)) {
            exceptionType = (string)o;
        }
        if(error.TryGetValue("exceptionmessage",out o)) {
            exceptionMessage = (string)o;
        }
    }

    public override string ToString ()
    {
        // Doubled quotes in the verbatim string print as literal quotes. Null strings format as
        // empty text.
        return string.Format(
@"FacebookError( category={0},
    requestStatusCode={1},
    errorCode={2},
    subErrorCode={3},
    errorType=""{4}"",
    errorMessage=""{5}"",
    shouldNotifyUser={6},
    userActionMessage=""{7}"",
    exceptionType=""{8}"",
    exceptionMessage=""{9}"" )",
                             category,
                             requestStatusCode,
                             errorCode,
                             subErrorCode,
                             errorType,
                             errorMessage,
                             shouldNotifyUser,
                             userActionMessage,
                             exceptionType,
                             exceptionMessage);
    }
}
