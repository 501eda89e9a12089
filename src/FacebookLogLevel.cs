/// <summary>
/// Values run 2 to 7 in rising severity with no member at 0, so default(FacebookLogLevel) matches
/// no named level.
/// </summary>
public enum FacebookLogLevel {
  /// <summary>
  /// Verbose log level
  /// </summary>
  VERBOSE = 2,
  /// <summary>
  /// Debug log level
  /// </summary>
  DEBUG = 3,
  /// <summary>
  /// Info log level
  /// </summary>
  INFO = 4,
  /// <summary>
  /// Warning log level
  /// </summary>
  WARN = 5,
  /// <summary>
  /// Error log level
  /// </summary>
  ERROR = 6,
  /// <summary>
  /// Assert log level
  /// </summary>
  ASSERT = 7
}
