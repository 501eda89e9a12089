/// <summary>
/// Enum defined login type methods.
/// </summary>
public enum FacebookLoginType {
  /// <summary>
  /// For indicate the uninitialized state of this enum.
  /// </summary>
  NONE,
  /// <summary>
  /// Specifies login through the system account.
  /// </summary>
  SYSTEM_ACCOUNT,
  /// <summary>
  /// Specifies login through the Facebook native app.
  /// </summary>
  NATIVE_APP,
  /// <summary>
  /// Specifies login through Safari.
  /// </summary>
  SAFARI,
  /// <summary>
  /// Specifies a webview based login.
  /// </summary>
  WEB_VIEW,
  /// <summary>
  /// Specifies a test user login.
  /// </summary>
  TEST_USER
}
