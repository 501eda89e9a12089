/// <summary>
/// Enum of the three HTTP verbs GET, POST and DELETE.
/// </summary>
public enum HttpMethod {
  GET,
  POST,
  DELETE,
}
