/// <summary>
/// Members take implicit values 0 to 3, so NONE is the default value; reordering or inserting
/// members changes the numbers of later ones.
/// </summary>
public enum FacebookDefaultAudience {
  /// <summary>
  /// Indicates no default audience.
  /// </summary>
  NONE,
  /// <summary>
  /// Indicates only the user will be able to view content created by the app.
  /// </summary>
  ONLY_ME,
  /// <summary>
  /// Indicates only the user and the user's friends will be able to view content created by the app.
  /// </summary>
  FRIENDS,
  /// <summary>
  /// Indicates any Facebook user will be able to view content created by the app.
  /// </summary>
  EVERYONE
}
